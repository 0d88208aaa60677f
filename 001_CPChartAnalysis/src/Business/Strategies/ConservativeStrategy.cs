/*
 * Builds a low-risk bet list from one prediction. If confidence is under 70, it places a single
 * fixed 2.0 bet on the first recommended number. Otherwise it places single bets on up to three
 * top recommended numbers, each priced by the base CalculateBetAmount for that count.
 * ValidateParameters runs the base rules first and then requires at least one recommended number.
 * Exceptions during generation are logged, and whatever items were built so far are returned.
 */
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 保守投注策略
    /// 特点:
    /// - 高置信度门槛(≥70%)
    /// - 少量投注项(1-3个)
    /// - 低风险、稳健型
    /// </summary>
    public class ConservativeStrategy : BettingStrategyBase
    {
        /// <summary>
        /// Compared directly with prediction.Confidence, so that value is on a 0-100 scale: 69.9
        /// takes the minimal-bet path, while 70.0 goes on to the normal bets.
        /// </summary>
        private const double CONFIDENCE_THRESHOLD = 70.0; // 置信度阈值
        /// <summary>
        /// Caps both how many recommended numbers are taken and the count passed to
        /// CalculateBetAmount.
        /// </summary>
        private const int MAX_BETS = 3; // 最大投注项数量

        public override string StrategyName => "保守策略";
        public override StrategyType StrategyType => StrategyType.Conservative;
        public override RiskLevel RiskLevel => RiskLevel.Low;
        public override string Description => "只选择置信度>70%的高质量号码,集中投注少量组合,降低风险";

        /// <summary>
        /// A fixed suggestion that does not depend on the prediction or the budget.
        /// </summary>
        public override decimal GetRecommendedMinBudget() => 10m; // 保守策略建议最低10元

        protected override List<BettingItem> GenerateBettingItems(
            PredictionService.PredictionResult prediction,
            decimal budget)
        {
            var items = new List<BettingItem>();

            try
            {
                // 保守策略: 只使用置信度>70%的预测
                if (prediction.Confidence < CONFIDENCE_THRESHOLD)
                {
                    // Low confidence does not skip betting: it logs a warning and goes on to the
                    // minimal bet below.
                    LogHelper.LogWarning($"[保守策略] 预测置信度({prediction.Confidence:F1}%)低于阈值({CONFIDENCE_THRESHOLD}%),不建议投注");

                    // 如果置信度不足,只投注第一个推荐号码的小额注
                    var minimalBet = CreateMinimalBet(prediction);
                    items.Add(minimalBet);
                    // Returns at once, so this path ignores the budget and uses the fixed 2.0
                    // amount whatever was passed in.
                    return items;
                }

                // 选择前三个推荐号码
                var topNumbers = prediction.RecommendedNumbers.Take(MAX_BETS).ToList();

                // Empty recommendations produce an empty list here rather than an error.
                if (topNumbers.Count == 0)
                {
                    LogHelper.LogWarning("[保守策略] 没有可用的推荐号码");
                    return items;
                }

                // 计算每注金额
                int betCount = Math.Min(topNumbers.Count, MAX_BETS);
                // The count passed depends on how many numbers exist: with five recommendations it
                // receives 3, and with two it receives 2.
                decimal betAmount = CalculateBetAmount(budget, betCount);

                // 为每个号码创建投注项
                for (int i = 0; i < betCount && i < topNumbers.Count; i++)
                {
                    // Each item covers one number as a Single bet at the same amount and carries
                    // the prediction's overall confidence, not a per-number value.
                    var item = new BettingItem
                    {
                        Numbers = new List<int> { topNumbers[i] },
                        Type = BettingType.Single,
                        Amount = betAmount,
                        Confidence = prediction.Confidence,
                        Notes = $"保守策略 - 第{i + 1}推荐号码"
                    };
                    items.Add(item);
                }

                // Adds up the item amounts and formats the total in the current culture's currency
                // format.
                LogHelper.LogInfo($"[保守策略] 生成{items.Count}个投注项, 总金额:{items.Sum(x => x.Amount):C}");
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers get a possibly partial or
                // empty list instead of an exception.
                LogHelper.LogError($"[保守策略] 生成投注项时发生异常: {ex.Message}");
            }

            return items;
        }

        /// <summary>
        /// 创建最小风险投注 (置信度不足时)
        /// </summary>
        private BettingItem CreateMinimalBet(PredictionService.PredictionResult prediction)
        {
            // 选择第一个推荐号码
            int bestNumber = prediction.RecommendedNumbers.FirstOrDefault();

            // The 2.0 amount is fixed and does not depend on the budget or on
            // GetRecommendedMinBudget.
            return new BettingItem
            {
                Numbers = new List<int> { bestNumber },
                Type = BettingType.Single,
                Amount = 2.0m, // 小额测试投注
                Confidence = prediction.Confidence,
                Notes = "保守策略 - 最小投注(置信度不足)"
            };
        }

        /// <summary>
        /// Base validation runs first and its error message is kept if it fails; the recommendation
        /// count is checked only after it passes.
        /// </summary>
        public override bool ValidateParameters(
            PredictionService.PredictionResult prediction,
            decimal budget,
            out string errorMessage)
        {
            // 调用基类验证
            if (!base.ValidateParameters(prediction, budget, out errorMessage))
            {
                return false;
            }

            // 保守策略额外验证
            if (prediction.RecommendedNumbers.Count < 1)
            {
                errorMessage = "保守策略至少需要1个推荐号码";
                return false;
            }

            return true;
        }
    }
}
