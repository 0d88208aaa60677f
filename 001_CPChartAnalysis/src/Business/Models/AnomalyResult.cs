namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 统计异常结果（版本2 - 增强版）
    /// </summary>
    public class AnomalyResult
    {
        public int Frequency { get; set; }
        public double ZScore { get; set; }
        public AnomalyStatus Status { get; set; }
        public string Zodiac { get; set; } = string.Empty;
        /// <summary>
        /// Two decimals in the current culture, so 1.234 shows as "1.23".
        /// </summary>
        public string FormattedZScore => ZScore.ToString("F2");
        /// <summary>
        /// A result names a zodiac; one without it carries nothing to show.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(Zodiac);
    }
}
