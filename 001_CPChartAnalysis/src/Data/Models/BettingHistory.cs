/*
 * Maps one betting plan to the BettingHistory table: its budget, the amount actually staked and,
 * once known, its profit, result issue and result time. The nullable fields (ActualProfit,
 * ResultTime, UpdatedTime) mean "not yet known". The helper methods derive a percentage, a display
 * label and a profit flag from Status and ActualProfit, and they return null while profit is
 * unset. The constructor assigns nothing, so CreatedTime stays DateTime.MinValue unless the caller
 * sets it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CP_ChartAnalysis.Data.Models
{
    /// <summary>
    /// 下注历史记录模型
    /// </summary>
    [Table("BettingHistory")]
    public class BettingHistory
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// 计划ID
        /// </summary>
        [Required]
        [StringLength(50)]
        public string PlanId { get; set; } = string.Empty;

        /// <summary>
        /// 创建时间
        /// </summary>
        [Required]
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// 彩票类型
        /// </summary>
        [Required]
        [StringLength(20)]
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 策略类型
        /// </summary>
        [Required]
        [StringLength(20)]
        public string StrategyType { get; set; } = string.Empty;

        /// <summary>
        /// 预算金额
        /// </summary>
        [Required]
        public decimal Budget { get; set; }

        /// <summary>
        /// 实际投入金额
        /// </summary>
        [Required]
        public decimal ActualAmount { get; set; }

        /// <summary>
        /// 实际盈亏
        /// </summary>
        public decimal? ActualProfit { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [Required]
        [StringLength(20)]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// 结果期号
        /// </summary>
        [StringLength(50)]
        public string ResultIssue { get; set; } = string.Empty;

        /// <summary>
        /// 中奖号码
        /// </summary>
        [StringLength(200)]
        public string WinningNumbers { get; set; } = string.Empty;

        /// <summary>
        /// 计划详情(JSON)
        /// </summary>
        public string PlanDetails { get; set; } = string.Empty;

        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(500)]
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// 开奖时间
        /// </summary>
        public DateTime? ResultTime { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? UpdatedTime { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BettingHistory()
        {
        }

        /// <summary>
        /// 获取盈亏百分比
        /// </summary>
        /// <returns>盈亏百分比</returns>
        public decimal? GetProfitPercentage()
        {
            // Both a recorded profit and a positive stake are required. A zero stake would make
            // the decimal division throw DivideByZeroException, and a negative stake also yields
            // null.
            if (ActualProfit.HasValue && ActualAmount > 0)
            {
                // Example: a profit of 50 on a stake of 200 gives 0.25 × 100 = 25; a profit of
                // -200 on a stake of 200 gives -100.
                return (ActualProfit.Value / ActualAmount) * 100;
            }
            // Null means the percentage cannot be worked out, which is distinct from a 0% result.
            return null;
        }

        /// <summary>
        /// 获取状态显示
        /// </summary>
        /// <returns>状态显示</returns>
        public string GetStatusDisplay()
        {
            // Only the three exact, case-sensitive strings get Chinese labels. Any other value,
            // including an empty Status, is returned unchanged.
            return Status switch
            {
                "Pending" => "待开奖",
                "Completed" => "已完成",
                "Cancelled" => "已取消",
                _ => Status
            };
        }

        /// <summary>
        /// 是否盈利
        /// </summary>
        /// <returns>是否盈利</returns>
        public bool? IsProfit()
        {
            // Three-state result: null when no profit is recorded. A profit of exactly zero
            // returns false, the same as a loss.
            return ActualProfit.HasValue ? ActualProfit.Value > 0 : null;
        }
    }
}
