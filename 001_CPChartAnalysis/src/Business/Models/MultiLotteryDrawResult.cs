using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 多彩种开奖结果 - 2025-12-09新增
    /// 用于智能分席预测的统一开奖结果类型
    /// </summary>
    public class MultiLotteryDrawResult
    {
        /// <summary>
        /// 彩种类型标识 (sh-klc, cqsscpkbjsc等)
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 彩种显示名称
        /// </summary>
        public string LotteryName { get; set; } = string.Empty;

        /// <summary>
        /// 开奖号码（按位置排列）
        /// 快开: [n1, n2, n3, n4, n5, n6, n7, n8, n9, n10]
        /// 赛车: [n1, n2, n3, n4, n5, n6, n7, n8, n9, n10]（第1-10名）
        /// </summary>
        public List<int> DrawNumbers { get; set; } = new List<int>();

        /// <summary>
        /// 开奖号码的生肖表示（与DrawNumbers对应）
        /// </summary>
        public List<string> Zodiacs { get; set; } = new List<string>();

        /// <summary>
        /// 期号/期数（如 "2025-336"）
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 开奖时间
        /// </summary>
        public DateTime DrawTime { get; set; } = DateTime.Now;
    }
}
