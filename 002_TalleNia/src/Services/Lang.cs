/*
 * Holds the interface text as static members: fixed strings are expression-bodied properties that
 * return a literal, and strings with placeholders are methods that interpolate their arguments.
 * The section markers group play names, prediction tool text, general dialog text and the
 * beginning-miss view, and the final switch maps an analysis-library enum value to a label.
 */
namespace TalleNia.Services;

/// <summary>
/// 界面本地化文本（简体中文）：无参文本为属性，带参数的文本为方法
/// </summary>
public static class Lang
{
    // ===== 玩法名称 =====
    public static string Lottery_HK_Z2_Short => "二中二";
    public static string Lottery_HK_Z3_Short => "三中三";
    public static string Lottery_HK_Z4_Short => "四全中";
    public static string Lottery_HK_Z2_Ani_Short => "二肖连";
    public static string Lottery_HK_ComboZodiac_Short => "合肖";
    public static string Lottery_HK_NumPos_Short => "正码定位";
    public static string Lottery_HK_SamePos_Short => "同位";
    public static string Lottery_Code_HK_Fifty => "五十码";
    public static string Lottery_Code_HK_DaLiBao_Any_3 => "大礼包任三";
    public static string Lottery_Code_M_Dalibao_Single_Short => "澳门大礼包单注";
    public static string SelectTemplate_UI_Group_Common => "常规玩法";

    // ===== 预测工具 =====
    public static string Tool_Prediction_Title => "布局预测";
    public static string Tool_Prediction_Subtitle => "按玩法综合智囊评分、遗漏与异常检测生成推荐号码";
    public static string Tool_Prediction_BtnGenerate => "生成预测";
    public static string Tool_Prediction_Placeholder => "选择玩法后点击“生成预测”。\n预测基于最近开奖数据，仅供参考。";
    public static string Tool_Prediction_ResultTitle => "预测结果";
    public static string Tool_Prediction_SingleBet => "单式";
    public static string Tool_Prediction_Combination => "复式组合";
    public static string Tool_Prediction_LayoutSelection => "布局选号";
    public static string Tool_Prediction_UncoveredZodiacsTitle => "开头遗漏";
    public static string Tool_Prediction_ProbabilityMatrixTitle => "概率矩阵";
    public static string Tool_Prediction_Stat_Big => "大";
    public static string Tool_Prediction_Stat_Small => "小";

    /// <summary>
    /// The display name is printed before the play type code inside the parentheses, although the
    /// parameters take the code first.
    /// </summary>
    public static string Tool_Prediction_AnalysisPlay(string playName, string playType, string playTypeDisplay)
        => $"分析玩法：{playName}（{playTypeDisplay} · {playType}）";

    public static string Tool_Prediction_RecommendedCount(int count)
        => $"推荐 {count} 个";

    public static string Tool_Prediction_UncoveredZodiacs(string zodiacs)
        => $"未覆盖生肖：{zodiacs}";

    /// <summary>
    /// A null or empty zodiacsMetadata drops the tail. Otherwise it is appended straight after the
    /// full stop with no separator, so callers supply any spacing.
    /// </summary>
    public static string Tool_Prediction_AnalysisComplete(string playName, string playType, string playTypeDisplay, int count, string zodiacsMetadata)
        => string.IsNullOrEmpty(zodiacsMetadata)
            ? $"{playName}（{playTypeDisplay}）分析完成，共推荐 {count} 个。"
            : $"{playName}（{playTypeDisplay}）分析完成，共推荐 {count} 个。{zodiacsMetadata}";

    public static string Tool_Prediction_MissedPredictionsMetadata(string zodiacs)
        => $"异常生肖：{zodiacs}";

    public static string Tool_Prediction_StatRatio(string ratio)
        => $"比值 {ratio}";

    /// <summary>
    /// The three ranks print in argument order, separated by slashes; for example (3, 1, 7) gives
    /// "评级 3 / 1 / 7".
    /// </summary>
    public static string Tool_Prediction_StatRank(int totalRank, int rule1Rank, int rule2Rank)
        => $"评级 {totalRank} / {rule1Rank} / {rule2Rank}";

    public static string Tool_Prediction_StatLift(string calibration)
        => $"提升 {calibration}";

    // ===== 通用界面 =====
    public static string UI_First => "级";
    /// <summary>
    /// This text is also the key NavigatorHelper maps to TrendPage. Changing it changes which menu
    /// selection navigates there, as long as both sides read this same property.
    /// </summary>
    public static string UI_DialogActionSheet_Option_View => "查看走势";
    public static string UI_DialogAlert_ShowImage_Title => "提示";
    public static string UI_DialogAlert_AlertButton_Acknowledge => "知道了";

    /// <summary>
    /// index is zero-based and the text shows index + 1, so index 0 reads as the first
    /// recommendation.
    /// </summary>
    public static string UI_A11y_BetSelectionToggle(int index, string play, string number)
        => $"第 {index + 1} 个推荐（{play}）：{number}";

    public static string UI_DialogActionSheet_PageTitle(string number)
        => $"号码 {number}";

    public static string UI_DialogAlert_ShowImage_Message(string name)
        => $"暂无 {name} 的图片资料。";

    // ===== 开头遗漏视图 =====
    public static string BeginningMisses_Empty => "暂无异常生肖";

    /// <summary>
    /// The parts are separated by full-width spaces. zScore and status arrive as already formatted
    /// strings.
    /// </summary>
    public static string BeginningMisses_Row(string zodiac, int frequency, string zScore, string status)
        => $"{zodiac}　出现 {frequency} 次　Z 值 {zScore}　{status}";

    /// <summary>
    /// Hot, Cold and Balanced each get their own label. Any other enum value falls to the default
    /// "正常" label.
    /// </summary>
    public static string AnomalyStatusText(CP_ChartAnalysis.Business.Models.AnomalyStatus status) => status switch
    {
        CP_ChartAnalysis.Business.Models.AnomalyStatus.Hot => "偏热",
        CP_ChartAnalysis.Business.Models.AnomalyStatus.Cold => "偏冷",
        CP_ChartAnalysis.Business.Models.AnomalyStatus.Balanced => "均衡",
        _ => "正常"
    };
}
