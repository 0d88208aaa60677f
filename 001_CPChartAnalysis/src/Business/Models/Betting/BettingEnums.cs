/*
 * Betting-related enums whose members carry Chinese display labels through DescriptionAttribute,
 * kept separate from the member names used in code.
 */
using System.ComponentModel;

namespace CP_ChartAnalysis.Business.Models.Betting
{
    /// <summary>
    /// 彩种：成员名即彩种 ID（与 AppConfig.LotteryTypes 一致），用作文件名和 LotteryIssue.LotteryType
    /// </summary>
    public enum LotteryType
    {
        /// <summary>
        /// Member names are the lottery IDs, so renaming one changes every ID built from it.
        /// </summary>
        [Description("澳彩5分钟")] Valrelia5Min,
        [Description("澳彩1分钟")] Valrelia1Min,
        [Description("港彩")] HK,
        [Description("老澳门")] OldValrelia,
        [Description("新澳门")] NewValrelia
    }

    public enum StrategyType
    {
        [Description("保守型")] Conservative,
        [Description("平衡型")] Balanced,
        [Description("激进型")] Aggressive
    }

    public enum RiskLevel
    {
        [Description("低风险")] Low,
        [Description("中风险")] Medium,
        [Description("高风险")] High
    }

    public enum BettingType
    {
        [Description("单式")] Single,
        [Description("复式")] Multiple
    }

    public enum BettingPlanStatus
    {
        /// <summary>
        /// Pending is the only status defined.
        /// </summary>
        [Description("待执行")] Pending
    }
}
