/*
 * Describes how the trend chart is drawn, covering fonts, colors, cell shape, ball size and
 * effects, and provides preset factories. GetStyle maps a display style to a newly built preset.
 * GetStyleName maps the same style to its display label. Both fall back to the Classic look for
 * any value they do not list. No preset sets BallAlpha or EnableGradient, so every preset draws
 * balls at alpha 1.0 without gradient. Any other property a preset leaves out stays at false or 0.
 */
using System.Drawing;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 走势图样式配置类
    /// </summary>
    public class ChartStyleConfig
    {
        /// <summary>
        /// 样式类型
        /// </summary>
        public ChartDisplayStyle Style { get; set; }

        /// <summary>
        /// 字体名称
        /// </summary>
        public string FontName { get; set; } = "微软雅黑";

        /// <summary>
        /// 字体大小
        /// </summary>
        public float FontSize { get; set; }

        /// <summary>
        /// 是否粗体
        /// </summary>
        public bool FontBold { get; set; }

        /// <summary>
        /// 文字颜色
        /// </summary>
        public Color TextColor { get; set; }

        /// <summary>
        /// 网格文字颜色
        /// </summary>
        public Color GridTextColor { get; set; }

        /// <summary>
        /// 背景颜色
        /// </summary>
        public Color BackgroundColor { get; set; }

        /// <summary>
        /// 网格线颜色
        /// </summary>
        public Color GridLineColor { get; set; }

        /// <summary>
        /// 粗线颜色
        /// </summary>
        public Color GridLineBoldColor { get; set; }

        /// <summary>
        /// 表头背景颜色
        /// </summary>
        public Color HeaderBackColor { get; set; }

        /// <summary>
        /// 表头文字颜色
        /// </summary>
        public Color HeaderTextColor { get; set; }

        /// <summary>
        /// 单元格形状
        /// </summary>
        public CellShapeStyle CellShape { get; set; }

        /// <summary>
        /// 单元格内边距
        /// </summary>
        public int CellPadding { get; set; } = 4;

        /// <summary>
        /// 球体半径
        /// </summary>
        public int BallRadius { get; set; }

        /// <summary>
        /// 球体透明度
        /// </summary>
        public float BallAlpha { get; set; } = 1.0f;

        /// <summary>
        /// 边框宽度
        /// </summary>
        public int BorderWidth { get; set; }

        /// <summary>
        /// 是否启用发光效果
        /// </summary>
        public bool EnableGlow { get; set; }

        /// <summary>
        /// 是否启用动画效果
        /// </summary>
        public bool EnableAnimation { get; set; }

        /// <summary>
        /// 是否启用渐变效果
        /// </summary>
        public bool EnableGradient { get; set; }

        /// <summary>
        /// 发光强度 (0-255)
        /// </summary>
        public int GlowIntensity { get; set; }

        /// <summary>
        /// 是否自适应主题
        /// </summary>
        public bool IsThemeAdaptive { get; set; }

        /// <summary>
        /// 行高
        /// </summary>
        public int RowHeight { get; set; }

        /// <summary>
        /// 列宽
        /// </summary>
        public int ColWidth { get; set; }

        /// <summary>
        /// 获取样式配置
        /// </summary>
        public static ChartStyleConfig GetStyle(ChartDisplayStyle style)
        {
            // Each call builds a new instance, so a caller can change the returned object without
            // affecting later calls or other callers.
            switch (style)
            {
                // A light theme with capsule cells, radius-10 balls and 9 pt regular text.
                // RowHeight, ColWidth and BorderWidth stay 0, and GlowIntensity stays 0 because
                // glow is off.
                case ChartDisplayStyle.Minimalist:
                    return new ChartStyleConfig
                    {
                        Style = style,
                        FontName = "微软雅黑",
                        FontSize = 9f,
                        FontBold = false,
                        TextColor = Color.White,
                        GridTextColor = Color.Black,
                        BackgroundColor = Color.White,
                        GridLineColor = Color.FromArgb(240, 240, 240),
                        GridLineBoldColor = Color.FromArgb(220, 220, 220),
                        CellShape = CellShapeStyle.Capsule,
                        CellPadding = 4,
                        BallRadius = 10,
                        EnableGlow = false,
                        EnableAnimation = false,
                        HeaderBackColor = Color.White,
                        HeaderTextColor = Color.Black,
                        IsThemeAdaptive = true
                    };
                // The only preset with glow and animation turned on, and the only one that sets
                // GlowIntensity (20). It uses dark backgrounds, cyan grid and header text, bold
                // 9.5 pt Segoe UI, padding 5 and radius-9 balls; RowHeight, ColWidth and
                // BorderWidth stay 0.
                case ChartDisplayStyle.Tech:
                    return new ChartStyleConfig
                    {
                        Style = style,
                        FontName = "Segoe UI",
                        FontSize = 9.5f,
                        FontBold = true,
                        TextColor = Color.White,
                        GridTextColor = Color.Cyan,
                        BackgroundColor = Color.FromArgb(20, 20, 30),
                        GridLineColor = Color.FromArgb(40, 40, 60),
                        GridLineBoldColor = Color.FromArgb(60, 60, 80),
                        CellShape = CellShapeStyle.Capsule,
                        CellPadding = 5,
                        BallRadius = 9,
                        EnableGlow = true,
                        GlowIntensity = 20,
                        EnableAnimation = true,
                        HeaderBackColor = Color.FromArgb(30, 30, 30),
                        HeaderTextColor = Color.Cyan,
                        IsThemeAdaptive = true
                    };
                // The only preset that sets RowHeight 26, ColWidth 24 and BorderWidth 2; the other
                // three leave these at 0, so code that sizes from them must handle zero. It draws
                // black lines and a black header with yellow text on white, radius-11 balls,
                // rectangle cells and padding 1.
                case ChartDisplayStyle.HighContrast:
                    return new ChartStyleConfig
                    {
                        Style = style,
                        FontName = "微软雅黑",
                        FontSize = 10f,
                        FontBold = true,
                        RowHeight = 26,
                        ColWidth = 24,
                        BallRadius = 11,
                        BorderWidth = 2,
                        BackgroundColor = Color.White,
                        GridLineColor = Color.Black,
                        GridLineBoldColor = Color.Black,
                        TextColor = Color.White,
                        GridTextColor = Color.Black,
                        CellShape = CellShapeStyle.Rectangle,
                        CellPadding = 1,
                        HeaderBackColor = Color.Black,
                        HeaderTextColor = Color.Yellow,
                        EnableGlow = false,
                        IsThemeAdaptive = true
                    };
                // This branch catches Classic and any other enum value, and sets Style to Classic
                // explicitly, so the returned Style can differ from the argument. BallRadius,
                // RowHeight, ColWidth and BorderWidth are not set here, so they stay 0; the other
                // three presets all give BallRadius a value.
                default: // Classic
                    return new ChartStyleConfig
                    {
                        Style = ChartDisplayStyle.Classic,
                        FontName = "微软雅黑",
                        FontSize = 10f,
                        FontBold = true,
                        TextColor = Color.White,
                        GridTextColor = Color.Black,
                        BackgroundColor = Color.White,
                        GridLineColor = Color.Gray,
                        GridLineBoldColor = Color.DimGray,
                        CellShape = CellShapeStyle.Rectangle,
                        CellPadding = 1,
                        HeaderBackColor = Color.WhiteSmoke,
                        HeaderTextColor = Color.Black,
                        EnableGlow = false,
                        IsThemeAdaptive = true
                    };
            }
        }

        /// <summary>
        /// 获取样式名称
        /// </summary>
        public static string GetStyleName(ChartDisplayStyle style)
        {
            // The labels follow the same cases as GetStyle, so a style and its name always
            // describe the same preset.
            switch (style)
            {
                case ChartDisplayStyle.Minimalist:
                    return "精简风格";
                case ChartDisplayStyle.Tech:
                    return "科技风格";
                case ChartDisplayStyle.Classic:
                    return "经典风格";
                case ChartDisplayStyle.HighContrast:
                    return "高对比风格";
                // Values that are not listed get the Classic label, which matches the Classic
                // preset GetStyle returns for them.
                default:
                    return "经典风格";
            }
        }
    }
}
