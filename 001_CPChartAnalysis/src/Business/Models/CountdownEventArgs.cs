using System;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 倒计时事件参数
    /// </summary>
    public class CountdownEventArgs : EventArgs
    {
        /// <summary>
        /// 剩余时间（秒）
        /// </summary>
        public int RemainingSeconds { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 是否已到开奖时间
        /// </summary>
        public bool IsDrawTime { get; set; }

        /// <summary>
        /// 创建倒计时事件参数实例
        /// </summary>
        /// <param name="remainingSeconds">剩余秒数</param>
        /// <param name="message">消息</param>
        /// <param name="isDrawTime">是否已到开奖时间</param>
        public CountdownEventArgs(int remainingSeconds, string message = "", bool isDrawTime = false)
        {
            // Message defaults to an empty string rather than null when omitted.
            RemainingSeconds = remainingSeconds;
            Message = message;
            IsDrawTime = isDrawTime;
        }
    }

    /// <summary>
    /// 到达开奖时间事件参数
    /// </summary>
    public class DrawTimeReachedEventArgs : EventArgs
    {
        /// <summary>
        /// 开奖时间
        /// </summary>
        public DateTime DrawTime { get; set; }

        /// <summary>
        /// 彩种
        /// </summary>
        public string LotteryType { get; set; }

        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber { get; set; }

        /// <summary>
        /// 创建到达开奖时间事件参数实例
        /// </summary>
        /// <param name="drawTime">开奖时间</param>
        /// <param name="lotteryType">彩种</param>
        /// <param name="issueNumber">期号</param>
        public DrawTimeReachedEventArgs(DateTime drawTime, string lotteryType = "", string issueNumber = "")
        {
            // Missing type and issue default to empty strings rather than null.
            DrawTime = drawTime;
            LotteryType = lotteryType;
            IssueNumber = issueNumber;
        }
    }
}
