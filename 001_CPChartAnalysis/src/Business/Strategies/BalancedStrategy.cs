/*
 * Builds the medium-risk bet list from up to five recommended numbers plus one hot number that is
 * not already chosen. Single bets are funded from 70% of the budget, and one multiple bet on the
 * first three chosen numbers is funded from the other 30%. The first three single bets are scaled
 * by confidence; the rest keep the even-split amount. The base class's GeneratePlan runs
 * ValidateParameters first, so the budget is at least 20 and there are at least two recommended
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models.Betting;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 平衡策略
    /// 在风险和收益之间取得平衡,推荐号码为主,热号为辅
    /// </summary>
    public class BalancedStrategy : BettingStrategyBase
    {
        /// <summary>最大投注数量</summary>
        private const int MAX_BETS = 6;

        /// <summary>预测置信度阈值</summary>
        private const double CONFIDENCE_THRESHOLD = 55;

        /// <summary>策略名称</summary>
        public override string StrategyName => "平衡策略";

        /// <summary>策略类型</summary>
        public override StrategyType StrategyType => StrategyType.Balanced;

        /// <summary>风险等级</summary>
        public override RiskLevel RiskLevel => RiskLevel.Medium;

        /// <summary>策略描述</summary>
        public override string Description => "平衡风险和收益,选择中等数量的号码,适合大多数用户";

        /// <summary>生成投注项</summary>
        protected override List<BettingItem> GenerateBettingItems(PredictionService.PredictionResult prediction, decimal budget)
        {
            var items = new List<BettingItem>();

            try
            {
                // 检查预测置信度
                if (prediction.Confidence < CONFIDENCE_THRESHOLD)
                {
                    LogHelper.LogWarning($"[平衡策略] 预测置信度({prediction.Confidence:F1}%)低于建议阈值({CONFIDENCE_THRESHOLD}%)");
                }

                // 选择推荐号码(最多取前5个推荐号)
                var selectedNumbers = new List<int>();
                if (prediction.RecommendedNumbers != null)
                {
                    selectedNumbers.AddRange(prediction.RecommendedNumbers.Take(5));
                }

                // 补充一个未选中的热号
                if (prediction.HotNumbers != null && prediction.HotNumbers.Count > 0)
                {
                    // FirstOrDefault returns 0 when every hot number is already chosen, which is
                    // why the next check tests for a positive value. A hot number equal to 0 is
                    // never added.
                    var hotNumber = prediction.HotNumbers.Where(h => !selectedNumbers.Contains(h)).FirstOrDefault();
                    if (hotNumber > 0)
                    {
                        selectedNumbers.Add(hotNumber);
                    }
                }

                // 如果还是没有号码,返回空列表
                if (selectedNumbers.Count == 0)
                {
                    LogHelper.LogWarning("[平衡策略] 没有可用的号码");
                    return items;
                }

                // 单式投注策略
                var mainBetAmount = budget * 0.7m; // 70%预算用于单式投注
                var reservedAmount = budget * 0.3m; // 30%预算保留

                // At most five single bets are placed. The added hot number sits at index 5 after
                // five recommended numbers, so it gets a single bet only when there are fewer than
                // five recommended numbers.
                var singleBetCount = Math.Min(selectedNumbers.Count, 5); // 最多5个单式
                // Example: a budget of 100 gives 70 for single bets and 30 held back; five single
                // bets get floor(70/5) = 14 each.
                var avgAmount = CalculateBetAmount(mainBetAmount, singleBetCount);

                for (int i = 0; i < singleBetCount; i++)
                {
                    var amount = avgAmount;

                    // 前3个号码按置信度调整金额
                    if (i < 3)
                    {
                        // At confidence 60 the first three become floor(14 × 0.9) = 12. The single
                        // bets then total 12×3 + 14×2 = 64, and with the multiple bet of 30 the
                        // plan spends 94 of 100.
                        amount = AdjustAmountByConfidence(avgAmount, prediction.Confidence);
                    }

                    var item = new BettingItem
                    {
                        Numbers = new List<int> { selectedNumbers[i] },
                        Type = BettingType.Single,
                        Amount = Math.Floor(amount),
                        Confidence = prediction.Confidence
                    };

                    item.Notes = $"平衡策略 - 单式投注(优先级{i + 1})";

                    items.Add(item);
                }

                // 复式投注策略(如果预算允许)
                // 前3个号码做一个复式
                if (reservedAmount >= 5 && selectedNumbers.Count >= 3)
                {
                    // These three numbers can include the hot number when only two recommended
                    // numbers exist.
                    var multipleNumbers = selectedNumbers.Take(3).ToList();
                    var multipleItem = new BettingItem
                    {
                        Numbers = multipleNumbers,
                        Type = BettingType.Multiple,
                        Amount = Math.Floor(reservedAmount),
                        Confidence = prediction.Confidence,
                        Notes = "平衡策略 - 复式投注(前3号)"
                    };
                    items.Add(multipleItem);
                }

                LogHelper.LogInfo($"[平衡策略] 生成{items.Count}个投注项, 总金额:{items.Sum(x => x.Amount):C}");
            }
            catch (Exception ex)
            {
                // An exception is logged and the bets built so far are returned instead of
                // rethrown.
                LogHelper.LogError($"[平衡策略] 生成投注项时发生异常: {ex.Message}");
            }

            return items;
        }

        /// <summary>获取推荐最小预算</summary>
        public override decimal GetRecommendedMinBudget()
        {
            return 20;
        }

        /// <summary>验证参数</summary>
        public override bool ValidateParameters(PredictionService.PredictionResult prediction, decimal budget, out string errorMessage)
        {
            if (!base.ValidateParameters(prediction, budget, out errorMessage))
            {
                return false;
            }

            // Base validation has already rejected a null or empty list, so only the count of two
            // needs checking here.
            if (prediction.RecommendedNumbers.Count < 2)
            {
                errorMessage = "平衡策略建议至少有2个推荐号码";
                return false;
            }

            return true;
        }
    }
}
