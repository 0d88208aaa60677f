namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 补全进度
    /// </summary>
    public class FillProgress
    {
        /// <summary>
        /// 当前处理的彩种
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 当前进度
        /// </summary>
        public int Current { get; set; }

        /// <summary>
        /// 总数
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 进度百分比
        /// </summary>
        public int Percentage
        {
            // A zero Total returns 0 instead of dividing by zero; the cast truncates, so 2 of 3
            // shows 66, not 67.
            get
            {
                if (Total == 0) return 0;
                return (int)((double)Current / Total * 100);
            }
        }

        /// <summary>
        /// 转换为字符串
        /// </summary>
        /// <returns>格式化的进度字符串</returns>
        public override string ToString()
        {
            return $"{Message} ({Current}/{Total} - {Percentage}%)";
        }
    }
}
