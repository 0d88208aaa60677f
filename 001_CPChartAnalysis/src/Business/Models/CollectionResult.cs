using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 采集结果
    /// </summary>
    public class CollectionResult
    {
        /// <summary>
        /// 采集结果数据
        /// </summary>
        public List<DrawData> Data { get; set; } = new();

        /// <summary>
        /// 采集是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 总采集期数
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// 成功采集期数
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// 失败期数
        /// </summary>
        public int FailedCount { get; set; }

        /// <summary>
        /// 成功率 (%)
        /// </summary>
        public double SuccessRate
        {
            get
            {
                // A zero total gives 0 instead of the NaN that 0/0 would produce in double
                // arithmetic.
                if (TotalCount == 0) return 0;
                // For example, 45 of 50 gives 90. The value is not clamped, so a SuccessCount
                // above TotalCount yields more than 100.
                return (double)SuccessCount / TotalCount * 100;
            }
        }

        /// <summary>
        /// 采集耗时
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// 错误信息列表
        /// </summary>
        public List<string> Errors { get; set; } = new();

        public override string ToString()
        {
            // The rate and the duration in seconds are shown with two decimals.
            return $"采集结果: 总数={TotalCount}, 成功={SuccessCount}, 失败={FailedCount}, 成功率={SuccessRate:F2}%, 耗时={Duration.TotalSeconds:F2}秒";
        }
    }
}
