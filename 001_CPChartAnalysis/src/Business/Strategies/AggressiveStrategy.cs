/*
 * Turns a prediction into single bets for the high-risk strategy. Candidates are gathered in
 * order: every recommended number, then hot numbers not yet present, then at most the first two
 * cold numbers not yet present. Up to ten candidates each get a single bet sized from an even
 * split of the budget, with recommended, hot and remaining numbers sized differently. Money left
 * after those bets can fund one multiple bet on the first three recommended numbers. The base
 * class's GeneratePlan calls this only after ValidateParameters passes, and the shared helpers
 * CalculateBetAmount and AdjustAmountByConfidence do the sizing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 激进策略
    /// 追求更高回报,可能覆盖更多号码,风险稍高
    /// </summary>
    public class AggressiveStrategy : BettingStrategyBase
    {
        /// <summary>最大投注数量</summary>
        private const int MAX_BETS = 10;

        /// <summary>预测置信度阈值</summary>
        private const double CONFIDENCE_THRESHOLD = 40;

        /// <summary>策略名称</summary>
        public override string StrategyName => "激进策略";

        /// <summary>策略类型</summary>
        public override StrategyType StrategyType => StrategyType.Aggressive;

        /// <summary>风险等级</summary>
        public override RiskLevel RiskLevel => RiskLevel.High;

        /// <summary>策略描述</summary>
        public override string Description => "广泛覆盖推荐号码,包括热号和冷号,追求高回报,适合风险承受能力强的用户";

        /// <summary>生成投注项</summary>
        protected override List<BettingItem> GenerateBettingItems(PredictionService.PredictionResult prediction, decimal budget)
        {
            var items = new List<BettingItem>();

            try
            {
                // 检查预测置信度
                if (prediction.Confidence < CONFIDENCE_THRESHOLD)
                {
                    // Low confidence only logs a warning, and generation goes on unchanged.
                    // Confidence affects amounts only through AdjustAmountByConfidence below.
                    LogHelper.LogWarning($"[激进策略] 预测置信度({prediction.Confidence:F1}%)过低,建议谨慎投注");
                }

                // 激进策略选择更多号码(推荐号+热号+部分冷号)
                var candidateNumbers = new List<int>();

                // 1. 加入所有推荐号码
                if (prediction.RecommendedNumbers != null)
                {
                    // AddRange keeps the recommended list as given, including any repeated
                    // numbers; only the hot and cold additions below are checked for duplicates.
                    candidateNumbers.AddRange(prediction.RecommendedNumbers);
                }

                // 2. 加入热号
                if (prediction.HotNumbers != null)
                {
                    foreach (var num in prediction.HotNumbers)
                    {
                        if (!candidateNumbers.Contains(num))
                        {
                            candidateNumbers.Add(num);
                        }
                    }
                }

                // 3. 加入部分冷号(增加爆冷机会)
                if (prediction.ColdNumbers != null && prediction.ColdNumbers.Count > 0)
                {
                    var coldSelection = prediction.ColdNumbers.Take(2).ToList();
                    foreach (var num in coldSelection)
                    {
                        if (!candidateNumbers.Contains(num))
                        {
                            candidateNumbers.Add(num);
                        }
                    }
                }

                if (candidateNumbers.Count == 0)
                {
                    LogHelper.LogWarning("[激进策略] 没有可用的候选号码");
                    return items;
                }

                // 单式投注策略
                var maxSingleBets = Math.Min(candidateNumbers.Count, MAX_BETS);
                // Candidate order decides which numbers get bets once there are more than ten:
                // recommended first, then hot, then cold. Example: a budget of 100 with 8
                // candidates gives floor(100/8) = 12 per bet; with 15 candidates only the first 10
                // get bets, at 10 each.
                var avgAmount = CalculateBetAmount(budget, maxSingleBets);

                for (int i = 0; i < maxSingleBets && i < candidateNumbers.Count; i++)
                {
                    var amount = avgAmount;
                    var notesText = "";

                    // 推荐号码按置信度调整金额
                    if (prediction.RecommendedNumbers?.Contains(candidateNumbers[i]) == true)
                    {
                        // Recommended numbers are scaled down, never up. At confidence 60 the
                        // multiplier is 0.9, so a base of 12 becomes 10; at 67 or more it stays
                        // 12.
                        amount = AdjustAmountByConfidence(avgAmount, prediction.Confidence);
                        notesText = "激进策略 - 推荐号码";
                    }
                    // 热号使用标准金额
                    else if (prediction.HotNumbers?.Contains(candidateNumbers[i]) == true)
                    {
                        notesText = "激进策略 - 热号";
                    }
                    // 冷号使用小额投注
                    else
                    {
                        // Numbers that are neither recommended nor hot are the cold picks. They
                        // get half the base amount but not less than 2, so a base of 12 gives 6
                        // and a base of 3 gives 2.
                        amount = Math.Max(2, avgAmount * 0.5m);
                        notesText = "激进策略 - 冷号(低投入)";
                    }

                    var item = new BettingItem
                    {
                        Numbers = new List<int> { candidateNumbers[i] },
                        Type = BettingType.Single,
                        Amount = Math.Floor(amount),
                        Confidence = prediction.Confidence,
                        Notes = notesText
                    };

                    items.Add(item);
                }

                // 额外复式投注(使用剩余预算)
                var usedAmount = items.Sum(x => x.Amount);
                var remainingBudget = budget - usedAmount;
                
                // MAX_BETS doubles as a money figure here: the multiple bet needs at least 10 left
                // over and three or more candidates, and it is capped at 10. Example: budget 100,
                // confidence 60, five recommended, two hot and one cold number gives 5×10 + 2×12 +
                // 6 = 80 spent and 20 left, so a multiple bet of 10 is added.
                if (remainingBudget >= MAX_BETS && candidateNumbers.Count >= 3)
                {
                    // 使用复式投注增加覆盖
                    var topCandidates = (prediction.RecommendedNumbers ?? new List<int>()).Take(3).ToList();
                    // The three numbers come only from the recommended list, not from the
                    // candidates. Hot or cold numbers therefore never fill a short multiple bet.
                    if (topCandidates.Count == 3)
                    {
                        var multipleItem = new BettingItem
                        {
                            Numbers = topCandidates,
                            Type = BettingType.Multiple,
                            Amount = Math.Min(remainingBudget, MAX_BETS),
                            Confidence = prediction.Confidence,
                            Notes = "激进策略 - 复式投注(前3推荐号)"
                        };
                        items.Add(multipleItem);
                    }
                }

                LogHelper.LogInfo($"[激进策略] 生成{items.Count}个投注项, 总金额:{items.Sum(x => x.Amount):C}");
            }
            catch (Exception ex)
            {
                // An exception is logged and the bets built so far are returned instead of
                // rethrown, so GeneratePlan gets a partial list.
                LogHelper.LogError($"[激进策略] 生成投注项时发生异常: {ex.Message}");
            }

            return items;
        }

        /// <summary>获取推荐最小预算</summary>
        public override decimal GetRecommendedMinBudget()
        {
            return 50;
        }

        /// <summary>验证参数</summary>
        public override bool ValidateParameters(PredictionService.PredictionResult prediction, decimal budget, out string errorMessage)
        {
            if (!base.ValidateParameters(prediction, budget, out errorMessage))
            {
                return false;
            }

            // The base check has already rejected a null or empty recommended list, so Count is
            // safe to read here.
            if (prediction.RecommendedNumbers.Count < 3)
            {
                errorMessage = "激进策略建议至少有3个推荐号码";
                return false;
            }

            return true;
        }
    }
}
