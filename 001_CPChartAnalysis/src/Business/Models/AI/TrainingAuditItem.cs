using System;

namespace CP_ChartAnalysis.Business.Models.AI
{
    /// <summary>
    /// 脱敏化的决策审计项 (剥离了明文号码和预测数值)
    /// </summary>
    public class TrainingAuditItem
    {
        /// <summary>
        /// 期号
        /// </summary>
        public string Issue { get; set; } = string.Empty;

        /// <summary>
        /// 彩种类型
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 分数向量 (JSON序列化后的各号码分数自适应加噪值，如 [39, 18, 17, ...])
        /// </summary>
        public string ScoreJson { get; set; } = "[]";

        /// <summary>
        /// TopN选择标记 (哪些UID位置被选中，[0, 1, 1, 0...])
        /// </summary>
        public string TopNJson { get; set; } = "[]";

        /// <summary>
        /// 审计生成时间 (UTC)
        /// </summary>
        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// 开奖结果是否命中 (0=未中 / 1=命中) - 无任何明文号码包含
        /// </summary>
        public byte HitLabel { get; set; }
    }
}
