/*
 * Tracks how many issues out of a known total have been collected, along with a status and
 * message, and formats them as text such as "msg (3/10 - 30%)".
 */
namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 采集进度
    /// </summary>
    public class CollectionProgress
    {
        /// <summary>
        /// 当前完成期数
        /// </summary>
        public int Current { get; set; }

        /// <summary>
        /// 总期数
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// 进度百分比 (0-100)
        /// </summary>
        public int Percentage
        {
            get
            {
                // Guards a zero total, which would otherwise divide by zero; for example, new
                // CollectionProgress(0, 0) reports 0%.
                if (Total == 0) return 0;
                // Divides as doubles and then truncates toward zero: 1 of 3 gives 33.33 and
                // reports 33, 2 of 3 gives 66, and 7 of 7 gives 100.
                return (int)((double)Current / Total * 100);
            }
        }

        /// <summary>
        /// 当前采集状态
        /// </summary>
        public CollectionStatus Status { get; set; }

        /// <summary>
        /// 状态信息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// The parameterless form starts Idle with Current and Total both 0.
        /// </summary>
        public CollectionProgress()
        {
            Status = CollectionStatus.Idle;
        }

        /// <summary>
        /// Passing counts marks the progress Running; any other state has to be set later through
        /// Status.
        /// </summary>
        public CollectionProgress(int current, int total, string message = "")
        {
            Current = current;
            Total = total;
            Message = message;
            Status = CollectionStatus.Running;
        }

        /// <summary>
        /// Reads Percentage at call time, so the text reflects the current Current and Total.
        /// </summary>
        public override string ToString()
        {
            return $"{Message} ({Current}/{Total} - {Percentage}%)";
        }
    }
}
