/*
 * Plain data holder whose string members start empty rather than null; StartTime stays
 * DateTime.MinValue until set.
 */
using System;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 阶段上下文
    /// 记录当前推荐或录入针对的目标信息
    /// </summary>
    public class PhaseContext
    {
        public string LotteryType { get; set; } = string.Empty;
        public string IssueNumber { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
    }
}
