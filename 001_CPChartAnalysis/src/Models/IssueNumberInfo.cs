namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 彩票期号信息
    /// </summary>
    public class IssueNumberInfo
    {
        /// <summary>
        /// 期号显示文本
        /// </summary>
        public string DisplayText { get; set; } = string.Empty;
        
        /// <summary>
        /// 原始期号
        /// </summary>
        public string RawIssueNumber { get; set; } = string.Empty;
        
        /// <summary>
        /// 数值型期号（用于计算）
        /// </summary>
        public int? NumericValue { get; set; }
        
        /// <summary>
        /// 期号类型
        /// </summary>
        public IssueReferenceType ReferenceType { get; set; }
        
        /// <summary>
        /// 下一期期号
        /// </summary>
        public string NextIssueNumber { get; set; } = string.Empty;
    }
}
