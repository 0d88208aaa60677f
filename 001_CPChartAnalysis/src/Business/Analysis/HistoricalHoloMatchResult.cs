using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 历史匹配结果
    /// </summary>
    public sealed class HistoricalHoloMatchResult
    {
        /// <summary>
        /// 匹配的期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 综合相似度分数
        /// </summary>
        public double Score { get; set; }

        /// <summary>
        /// 该历史期号之后的值
        /// </summary>
        public int NextValue { get; set; }
    }
}
