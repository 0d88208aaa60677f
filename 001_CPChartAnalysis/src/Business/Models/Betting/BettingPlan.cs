/*
 * Represents a bet plan for one target issue as a list of BettingItem entries checked against a
 * total budget. Validate recomputes ActualAmount before comparing it with the budget, so callers
 * get a current total even if they never called CalculateActualAmount. GetSummary renders the enum
 * fields through their Description attributes.
 */
namespace CP_ChartAnalysis.Business.Models.Betting
{
    /// <summary>
    /// 投注方案类
    /// </summary>
    public class BettingPlan
    {
        /// <summary>
        /// 创建方案时间
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// 投注方案ID（唯一标识）
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 关联彩种
        /// </summary>
        public LotteryType LotteryType { get; set; }

        /// <summary>
        /// 关联的预测-策略名称
        /// </summary>
        public string StrategyName { get; set; }

        /// <summary>
        /// 关联的预测-策略类型
        /// </summary>
        public StrategyType StrategyType { get; set; }

        /// <summary>
        /// 总预算
        /// </summary>
        public decimal TotalBudget { get; set; }

        /// <summary>
        /// 实际投注总额
        /// </summary>
        public decimal ActualAmount { get; set; }

        /// <summary>
        /// 具体的投注明细列表
        /// </summary>
        public List<BettingItem> Items { get; set; }

        /// <summary>
        /// 预测数据(序列化JSON)
        /// 保存用于后续显示的详细预测号码列表
        /// </summary>
        public string PredictionDataJson { get; set; }

        /// <summary>
        /// 投注状态
        /// </summary>
        public BettingPlanStatus Status { get; set; }

        /// <summary>
        /// 方案对应的目标期号
        /// </summary>
        public string TargetIssueNumber { get; set; }

        /// <summary>
        /// 投注实际盈亏
        /// </summary>
        public decimal ActualProfit { get; set; }

        /// <summary>
        /// 备注说明
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BettingPlan()
        {
            // Every new plan gets a fresh GUID, and all string fields start empty rather than
            // null, so the summary and serialised forms never meet null text from a fresh
            // instance.
            Id = Guid.NewGuid().ToString();
            TargetIssueNumber = string.Empty;
            StrategyName = string.Empty;
            PredictionDataJson = string.Empty;
            Notes = string.Empty;
            CreatedTime = DateTime.Now;
            Items = new List<BettingItem>();
            Status = BettingPlanStatus.Pending;
            ActualAmount = 0;
        }

        /// <summary>
        /// 计算实际投注总额
        /// </summary>
        public void CalculateActualAmount()
        {
            // A null Items list counts as zero instead of throwing.
            ActualAmount = Items?.Sum(item => item.Amount) ?? 0;
        }

        /// <summary>
        /// 验证方案合法性
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            errorMessage = string.Empty;

            // The checks run in a fixed order and return the first failure only, so one call
            // reports a single message.
            if (Items == null || Items.Count == 0)
            {
                errorMessage = "投注项目不能为空";
                return false;
            }

            if (TotalBudget <= 0)
            {
                errorMessage = "总预算必须大于0";
                return false;
            }

            // 计算实际金额
            CalculateActualAmount();

            // The budget test comes before the per-item checks. With items of 80 and -10 against a
            // budget of 75, the sum is 70 and passes here, and the -10 item is then rejected in
            // the loop below.
            if (ActualAmount > TotalBudget)
            {
                errorMessage = $"实际金额({ActualAmount:C})超出预算({TotalBudget:C})";
                return false;
            }

            // 检查每个投注项是否有效
            foreach (var item in Items)
            {
                // A plan passes only if every item has at least one number and a positive amount.
                if (item.Numbers == null || item.Numbers.Count == 0)
                {
                    errorMessage = "存在无效的投注项(号码为空)";
                    return false;
                }

                if (item.Amount <= 0)
                {
                    errorMessage = "存在无效的投注项(金额必须大于0)";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 获取方案摘要文本
        /// </summary>
        public string GetSummary()
        {
            string strategyName = this.StrategyType.GetDescription();
            string lotteryName = this.LotteryType.GetDescription();
            // Counts items, not individual numbers, and formats the budget as currency in the
            // current culture.
            return $"【{strategyName}】 {lotteryName} - {Items?.Count ?? 0}注 - 预算:{TotalBudget:C} - {Status.GetDescription()}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
