/*
 * Shared template for the betting strategies. GeneratePlan runs ValidateParameters, builds a
 * pending BettingPlan and fills it from the derived GenerateBettingItems. It then recalculates the
 * actual amount, stores a text summary of the prediction and runs the plan's own validation. It
 * returns null with a log entry when either validation fails or an exception is thrown while
 * building. Derived classes supply the name, type, risk level, minimum budget and item generation,
 * and size bets with CalculateBetAmount and AdjustAmountByConfidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 投注策略基类
    /// </summary>
    public abstract class BettingStrategyBase : IBettingStrategy
    {
        /// <summary>策略名称</summary>
        public abstract string StrategyName { get; }

        /// <summary>策略类型</summary>
        public abstract StrategyType StrategyType { get; }

        /// <summary>风险等级</summary>
        public abstract RiskLevel RiskLevel { get; }

        /// <summary>策略描述</summary>
        public abstract string Description { get; }

        /// <summary>生成投注计划</summary>
        public virtual BettingPlan? GeneratePlan(
            PredictionService.PredictionResult prediction,
            decimal budget,
            LotteryType lotteryType)
        {
            // 参数验证
            if (!ValidateParameters(prediction, budget, out var errorMessage))
            {
                LogHelper.LogError($"[{StrategyName}] 参数验证失败: {errorMessage}");
                return null;
            }

            try
            {
                // Items are assigned after construction, and CalculateActualAmount and Validate
                // are called only after that. The plan is therefore checked with its final items.
                var plan = new BettingPlan
                {
                    LotteryType = lotteryType,
                    StrategyName = StrategyName,
                    StrategyType = StrategyType,
                    TotalBudget = budget,
                    CreatedTime = DateTime.Now,
                    Status = BettingPlanStatus.Pending
                };

                // 由派生类实现具体的投注项生成逻辑
                plan.Items = GenerateBettingItems(prediction, budget);

                // 重新计算实际投注金额
                plan.CalculateActualAmount();

                // 序列化预测数据
                plan.PredictionDataJson = SerializePredictionData(prediction);

                // 最终验证
                if (!plan.Validate(out var validateError))
                {
                    LogHelper.LogError($"[{StrategyName}] 计划验证失败: {validateError}");
                    return null;
                }

                LogHelper.LogInfo($"[{StrategyName}] 成功生成投注计划: {plan.Items.Count}注, 总金额:{plan.ActualAmount:C}");
                return plan;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[{StrategyName}] 生成投注计划时发生异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>生成投注项(由派生类实现)</summary>
        protected abstract List<BettingItem> GenerateBettingItems(
            PredictionService.PredictionResult prediction,
            decimal budget);

        /// <summary>获取推荐最小预算</summary>
        public abstract decimal GetRecommendedMinBudget();

        /// <summary>验证参数</summary>
        public virtual bool ValidateParameters(PredictionService.PredictionResult prediction, decimal budget, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (prediction == null)
            {
                errorMessage = "预测结果不能为空";
                return false;
            }

            if (budget <= 0)
            {
                errorMessage = "预算必须大于0";
                return false;
            }

            // The minimum comes from the derived class, for example 50 for the aggressive strategy
            // and 20 for the balanced one. The checks run in order, so only the first failure is
            // reported.
            var minBudget = GetRecommendedMinBudget();
            if (budget < minBudget)
            {
                errorMessage = $"预算过低,建议最少{minBudget:C}";
                return false;
            }

            // Derived overrides call this method first and then read RecommendedNumbers.Count,
            // relying on this check to have rejected a null list.
            if (prediction.RecommendedNumbers == null || prediction.RecommendedNumbers.Count == 0)
            {
                errorMessage = "预测结果中没有推荐号码";
                return false;
            }

            return true;
        }

        /// <summary>序列化预测数据</summary>
        protected virtual string SerializePredictionData(PredictionService.PredictionResult prediction)
        {
            if (prediction == null)
                return string.Empty;

            // The stored summary is plain comma-joined text of the confidence, recommended numbers
            // and hot numbers, not structured JSON.
            return $"置信度:{prediction.Confidence:F1}%, " +
                   $"推荐号码:{string.Join(",", prediction.RecommendedNumbers)}, " +
                   $"热号:{string.Join(",", prediction.HotNumbers)}";
        }

        /// <summary>计算投注金额(考虑最小投注金额)</summary>
        protected decimal CalculateBetAmount(decimal totalBudget, int numberOfBets)
        {
            if (numberOfBets <= 0)
                return 0;

            // Example: 25 over 4 bets gives 6.25, floored to 6, while 3 over 4 gives 0.75, which
            // is raised to the minimum of 2. When the budget is under 2n, n bets can therefore
            // total more than the budget.
            var amountPerBet = totalBudget / numberOfBets;
            return Math.Max(Math.Floor(amountPerBet), 2); // 向下取整,最低2元
        }

        /// <summary>根据预测置信度调整投注金额</summary>
        protected decimal AdjustAmountByConfidence(decimal baseAmount, double confidence)
        {
            // 预测置信度越高,投注金额越高(倍数限制在0.5到1之间: 基础金额已按预算均分,放大会超出预算)
            var multiplier = Math.Max(0.5, Math.Min(1.0, confidence / 100.0 * 1.5));
            // Example: confidence 50 gives 0.75 and confidence 80 gives 1, while confidence 20
            // gives 0.5. The result is floored with no minimum of 2, so a base of 2 at confidence
            // 50 becomes 1.
            return Math.Floor(baseAmount * (decimal)multiplier);
        }
    }
}
