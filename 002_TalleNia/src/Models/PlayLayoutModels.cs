/*
 * Defines the data passed between layout prediction and its display: rule and target enums, a play
 * definition, a layout of preferred rules, per-zodiac probability rows, the prediction result and
 * an action-sheet description. LayoutRuleCatalog turns rule values and label lists into display
 * text, falling back to the None label whenever nothing specific applies. ColorScheme derives a
 * ball's accent, text and border colors from a single hex color string.
 */
using CP_ChartAnalysis.Business.Models;
using TalleNia.Services;

namespace TalleNia.Models;

/// <summary>
/// 布局规则（规则编号即枚举值；未定义的编号在展示前被丢弃）
/// </summary>
public enum LayoutRuleType
{
    /// <summary>
    /// None has no label of its own; GetMainLabel maps it, and any undefined value, to the
    /// composite-score text.
    /// </summary>
    None = 0,
    /// <summary>未来 N 期出现概率</summary>
    HorizonProbability = 1,
    /// <summary>遗漏回补</summary>
    OmissionRebound = 2,
    /// <summary>近况热度</summary>
    RecentHeat = 3,
    /// <summary>频次异常（Z 值）</summary>
    AnomalyZScore = 4
}

/// <summary>
/// 规则作用的对象：按生肖或按号码
/// </summary>
public enum LayoutRuleDetailType
{
    Zodiac = 0,
    Number = 1
}

/// <summary>
/// 玩法定义：代码、名称与玩法类型（SINGLE / COMBINATION / ANIMAL / PROPERTY / LAYOUT）
/// </summary>
public sealed class PlayDefinition
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string PlayType { get; init; } = "SINGLE";

    /// <summary>推荐数量：ANIMAL 玩法为生肖个数，其它为号码个数</summary>
    public int PickCount { get; init; }
}

public sealed class LayoutPreferredRule
{
    /// <summary>
    /// RuleId is a plain int rather than LayoutRuleType, so it can hold numbers that have no enum
    /// member.
    /// </summary>
    public int RuleId { get; set; }
    public LayoutRuleDetailType? DetailType { get; set; }
}

public sealed class PlayLayout
{
    public string PlayCode { get; set; } = string.Empty;
    public List<LayoutPreferredRule> PreferredRules { get; set; } = new();
}

/// <summary>
/// 概率矩阵的一行：评级在 -5..5 之间（5 为最强），Calibration 为相对全体平均的提升倍数
/// </summary>
public sealed class ProbabilityMatrixItem
{
    public string Zodiac { get; set; } = string.Empty;
    /// <summary>
    /// Nothing in this class clamps the ranks to -5..5; producers must keep them in range.
    /// </summary>
    public int TotalRank { get; set; }
    public int Rule1Rank { get; set; }
    public int Rule2Rank { get; set; }
    public double Ratio { get; set; }
    public double Calibration { get; set; }
    /// <summary>
    /// Ratio is a fraction: 0.125 renders as the zodiac followed by a one-decimal percent such as
    /// 12.5%, formatted by the current culture.
    /// </summary>
    public string FormattedRatio => $"{Zodiac} {Ratio:P1}";
    /// <summary>
    /// Example: a Calibration of 1.234 renders as ×1.23.
    /// </summary>
    public string FormattedCalibration => $"×{Calibration:F2}";
    public List<string> MainRuleLabels { get; set; } = new();
}

/// <summary>
/// 一次布局预测的结果
/// </summary>
public sealed class PlayLayoutPredictionResult
{
    public PlayLayout Layout { get; set; } = new();
    public List<string> RecommendedNumbers { get; set; } = new();
    public List<string> UncoveredZodiacs { get; set; } = new();
    public List<AnomalyResult> Anomalies { get; set; } = new();
    public List<ProbabilityMatrixItem> ProbabilityMatrix { get; set; } = new();
}

/// <summary>
/// 操作菜单弹窗的内容：标题、选项与取消按钮（为空则不显示取消）
/// </summary>
public sealed class ActionSheetInformation
{
    public string Title { get; set; } = string.Empty;
    public string[] Buttons { get; set; } = Array.Empty<string>();
    public string? Cancel { get; set; }
}

/// <summary>
/// 布局规则的显示名称
/// </summary>
public static class LayoutRuleCatalog
{
    public static string GetMainLabel(LayoutRuleType rule) => rule switch
    {
        LayoutRuleType.HorizonProbability => "未来N期概率",
        LayoutRuleType.OmissionRebound => "遗漏回补",
        LayoutRuleType.RecentHeat => "近况热度",
        LayoutRuleType.AnomalyZScore => "频次异常",
        _ => "综合评分"
    };

    /// <summary>
    /// 规则对象的名称；生肖类玩法（合肖、二肖连）下号码规则也按生肖称呼
    /// </summary>
    public static string GetDetailTypeLabelForPlay(LayoutRuleDetailType detailType, string playCode)
    {
        var play = LotteryHelper.GetLotteryByPlayCode(playCode);
        // The zodiac label applies if the rule targets zodiacs or the play found by code has type
        // ANIMAL. An unknown code gives a null play, and then only the detail type decides.
        if (detailType == LayoutRuleDetailType.Zodiac || play?.PlayType == "ANIMAL")
        {
            return "生肖规则";
        }

        return "号码规则";
    }

    public static string GetRuleLabelsText(IEnumerable<string>? labels)
    {
        // Null, empty and whitespace labels are dropped, and an empty result gives the None label.
        // Example: ["A", " ", "B"] gives "A · B".
        var list = labels?.Where(l => !string.IsNullOrWhiteSpace(l)).ToList() ?? new List<string>();
        return list.Count == 0 ? GetMainLabel(LayoutRuleType.None) : string.Join(" · ", list);
    }
}

/// <summary>
/// 号码球配色：以波色颜色为强调色，文字与描边随之
/// </summary>
public sealed class ColorScheme
{
    public Color AccentColor { get; init; } = Colors.Gray;
    public Color ContrastTextColor { get; init; } = Colors.White;
    public Color BorderColor { get; init; } = Colors.DarkGray;

    /// <summary>
    /// colorCode 为波色的颜色值（见 LotteryHelper.GetColor）
    /// </summary>
    public static ColorScheme GetColorScheme(string colorCode)
    {
        // A blank code falls back to mid gray, so FromArgb always receives a hex string.
        var hex = string.IsNullOrWhiteSpace(colorCode) ? "#808080" : colorCode;
        var accent = Color.FromArgb(hex);
        // The border is the accent darkened by 0.15 luminosity, floored at 0. Example: luminosity
        // 0.5 becomes 0.35, while 0.1 becomes 0, which is black for any hue.
        return new ColorScheme
        {
            AccentColor = accent,
            ContrastTextColor = Colors.White,
            BorderColor = accent.WithLuminosity(Math.Max(0f, accent.GetLuminosity() - 0.15f))
        };
    }
}
