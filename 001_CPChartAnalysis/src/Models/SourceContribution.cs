namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 来源贡献明细（用于统计中显示各来源的具体贡献）
    /// </summary>
    public class SourceContribution
    {
        /// <summary>
        /// 来源名称 (formula/xiaochengxu/xmxxsm/wftjwf等)
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 该来源对此号码的权重
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// 该来源的置信度
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 贡献值 (Weight × Confidence)
        /// </summary>
        public double Contribution { get; set; }
    }
}
