using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CP_ChartAnalysis.Data.Models
{
    /// <summary>
    /// 分析结果模型
    /// </summary>
    [Preserve(AllMembers = true)]
    public class AnalysisResult
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// 关联的开奖期号ID
        /// </summary>
        [Required]
        public int LotteryIssueId { get; set; }

        /// <summary>
        /// 推荐号码代码 (如 "01", "17")
        /// </summary>
        [Required]
        [MaxLength(2)]
        public string RecommendedCode { get; set; } = string.Empty;

        /// <summary>
        /// 推荐分数 (综合评分)
        /// </summary>
        [Required]
        public double Score { get; set; }

        /// <summary>
        /// 趋势描述
        /// </summary>
        [MaxLength(500)]
        public string TrendDescription { get; set; } = string.Empty;

        /// <summary>
        /// 分析时间
        /// </summary>
        [Required]
        public DateTime AnalyzedAt { get; set; }

        /// <summary>
        /// 关联的期号实体
        /// </summary>
        [ForeignKey("LotteryIssueId")]
        public virtual LotteryIssue LotteryIssue { get; set; } = new LotteryIssue();

        /// <summary>
        /// 构造函数
        /// </summary>
        public AnalysisResult()
        {
            // Local time rather than UTC, so comparing with PredictionAudit.CreatedUtc needs a
            // conversion.
            AnalyzedAt = DateTime.Now;
        }
    }
}
