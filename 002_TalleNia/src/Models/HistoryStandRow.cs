/*
 * Holds one row of the draw display as seven fixed slots, each with ball fields and a background
 * color. SetBall fills a slot and records its color as that slot's base. SetHighlight later swaps
 * the visible color between a highlight and that recorded base. SetBall must therefore run for a
 * slot before highlighting; otherwise turning a highlight off can only fall back to transparent.
 * Positions are 1-based, 1 through 7, in all three methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;

namespace TalleNia.Models
{
    /// <summary>
    /// 开奖展示台的一行：期号与 7 个球（号码、波色、五行、家野、标注、底色）。
    /// 由 AnalysisHubService.Repair 生成；底色随“高亮号码”变化，故为可观察属性。
    /// </summary>
    public partial class HistoryStandRow : ObservableObject
    {
        /// <summary>
        /// Plain auto-property: changing it later raises no PropertyChanged, unlike the generated
        /// BgColor properties.
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// Slot 1 of 7. Color1 holds the color name, while the painted color comes from BgColor1.
        /// Slots 2 to 7 repeat this shape.
        /// </summary>
        public string Ball1 { get; set; } = string.Empty;
        public string Color1 { get; set; } = string.Empty;
        public string Element1 { get; set; } = string.Empty;
        public string JiaYe1 { get; set; } = string.Empty;
        public string BallMarker1 { get; set; } = string.Empty;

        /// <summary>
        /// The toolkit generates the notifying BgColor1 property from this field. Starting
        /// transparent means an unfilled slot shows no background.
        /// </summary>
        [ObservableProperty]
        private Color bgColor1 = Colors.Transparent;

        public string Ball2 { get; set; } = string.Empty;
        public string Color2 { get; set; } = string.Empty;
        public string Element2 { get; set; } = string.Empty;
        public string JiaYe2 { get; set; } = string.Empty;
        public string BallMarker2 { get; set; } = string.Empty;

        [ObservableProperty]
        private Color bgColor2 = Colors.Transparent;

        public string Ball3 { get; set; } = string.Empty;
        public string Color3 { get; set; } = string.Empty;
        public string Element3 { get; set; } = string.Empty;
        public string JiaYe3 { get; set; } = string.Empty;
        public string BallMarker3 { get; set; } = string.Empty;

        [ObservableProperty]
        private Color bgColor3 = Colors.Transparent;

        public string Ball4 { get; set; } = string.Empty;
        public string Color4 { get; set; } = string.Empty;
        public string Element4 { get; set; } = string.Empty;
        public string JiaYe4 { get; set; } = string.Empty;
        public string BallMarker4 { get; set; } = string.Empty;

        [ObservableProperty]
        private Color bgColor4 = Colors.Transparent;

        public string Ball5 { get; set; } = string.Empty;
        public string Color5 { get; set; } = string.Empty;
        public string Element5 { get; set; } = string.Empty;
        public string JiaYe5 { get; set; } = string.Empty;
        public string BallMarker5 { get; set; } = string.Empty;

        [ObservableProperty]
        private Color bgColor5 = Colors.Transparent;

        public string Ball6 { get; set; } = string.Empty;
        public string Color6 { get; set; } = string.Empty;
        public string Element6 { get; set; } = string.Empty;
        public string JiaYe6 { get; set; } = string.Empty;
        public string BallMarker6 { get; set; } = string.Empty;

        [ObservableProperty]
        private Color bgColor6 = Colors.Transparent;

        public string Ball7 { get; set; } = string.Empty;
        public string Color7 { get; set; } = string.Empty;
        public string Element7 { get; set; } = string.Empty;
        public string JiaYe7 { get; set; } = string.Empty;
        public string BallMarker7 { get; set; } = string.Empty;

        [ObservableProperty]
        private Color bgColor7 = Colors.Transparent;

        /// <summary>各球的波色底色（取消高亮时恢复）</summary>
        private readonly Color[] _baseBgColors = new Color[7];

        /// <summary>第 position（1-7）球的号码</summary>
        public string GetBall(int position) => position switch
        {
            1 => Ball1, 2 => Ball2, 3 => Ball3, 4 => Ball4, 5 => Ball5, 6 => Ball6, 7 => Ball7,
            _ => string.Empty
        };

        /// <summary>写入第 position（1-7）球的全部字段</summary>
        public void SetBall(int position, string ball, string colorName, Color bgColor, string element, string jiaYe, string marker)
        {
            // The base color is recorded before the switch. A position outside 1 to 7 throws here
            // on the array index before any field changes, whereas GetBall returns an empty string
            // for the same input.
            _baseBgColors[position - 1] = bgColor;
            // Each case writes all six values of one slot. Only the BgColorN assignment raises
            // PropertyChanged, so the string fields should be in place before a view binds to
            // them.
            switch (position)
            {
                case 1: Ball1 = ball; Color1 = colorName; Element1 = element; JiaYe1 = jiaYe; BallMarker1 = marker; BgColor1 = bgColor; break;
                case 2: Ball2 = ball; Color2 = colorName; Element2 = element; JiaYe2 = jiaYe; BallMarker2 = marker; BgColor2 = bgColor; break;
                case 3: Ball3 = ball; Color3 = colorName; Element3 = element; JiaYe3 = jiaYe; BallMarker3 = marker; BgColor3 = bgColor; break;
                case 4: Ball4 = ball; Color4 = colorName; Element4 = element; JiaYe4 = jiaYe; BallMarker4 = marker; BgColor4 = bgColor; break;
                case 5: Ball5 = ball; Color5 = colorName; Element5 = element; JiaYe5 = jiaYe; BallMarker5 = marker; BgColor5 = bgColor; break;
                case 6: Ball6 = ball; Color6 = colorName; Element6 = element; JiaYe6 = jiaYe; BallMarker6 = marker; BgColor6 = bgColor; break;
                case 7: Ball7 = ball; Color7 = colorName; Element7 = element; JiaYe7 = jiaYe; BallMarker7 = marker; BgColor7 = bgColor; break;
            }
        }

        /// <summary>高亮或恢复第 position（1-7）球的底色</summary>
        public void SetHighlight(int position, bool highlighted, Color highlightColor)
        {
            // Turning a highlight off restores the color SetBall stored, and the passed color is
            // ignored. A slot never filled has a null entry and falls back to transparent.
            // Example: SetBall(3, …, red, …), then SetHighlight(3, true, yellow) shows yellow, and
            // SetHighlight(3, false, any) shows red again. A position outside 1 to 7 throws on the
            // array index.
            var color = highlighted ? highlightColor : (_baseBgColors[position - 1] ?? Colors.Transparent);
            switch (position)
            {
                case 1: BgColor1 = color; break;
                case 2: BgColor2 = color; break;
                case 3: BgColor3 = color; break;
                case 4: BgColor4 = color; break;
                case 5: BgColor5 = color; break;
                case 6: BgColor6 = color; break;
                case 7: BgColor7 = color; break;
            }
        }
    }
}
