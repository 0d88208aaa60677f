using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Managers
{
    /// <summary>
    /// 数据统计结果
    /// </summary>
    public class DataStatistics
    {
        /// <summary>
        /// 彩种类型
        /// </summary>
        public LotteryType LotteryType { get; set; }

        /// <summary>
        /// 总记录数
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// 最新期号
        /// </summary>
        public string? LatestIssue { get; set; }

        /// <summary>
        /// 最早期号
        /// </summary>
        public string? OldestIssue { get; set; }

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }

        public override string ToString()
        {
            // Renders the timestamp as yyyy-MM-dd HH:mm:ss. A null LastUpdateTime or LatestIssue
            // prints as empty text rather than throwing.
            return $"{LotteryType}: {TotalRecords}条记录, 最新期号: {LatestIssue}, 最后更新: {LastUpdateTime:yyyy-MM-dd HH:mm:ss}";
        }
    }
}
