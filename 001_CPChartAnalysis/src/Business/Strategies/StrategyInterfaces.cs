/*
 * Two strategy contracts. Recommendation strategies reduce the issue history to a list of numbers.
 * Betting strategies turn a prediction, a budget and a lottery type into a BettingPlan, and their
 * validation call reports its error text through an out parameter.
 */
using System.Collections.Generic;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 推荐策略接口：从历史开奖中选出号码
    /// </summary>
    public interface IRecommendationStrategy
    {
        string Name { get; }
        string Description { get; }
        List<int> Analyze(List<LotteryIssue> history);
    }

    public enum AttributeType { Tail }

    /// <summary>
    /// 投注策略接口
    /// </summary>
    public interface IBettingStrategy
    {
        string StrategyName { get; }
        StrategyType StrategyType { get; }
        RiskLevel RiskLevel { get; }
        string Description { get; }
        /// <summary>
        /// May return null, so callers must check the plan before using it.
        /// </summary>
        BettingPlan? GeneratePlan(PredictionService.PredictionResult prediction, decimal budget, LotteryType lotteryType);
        decimal GetRecommendedMinBudget();
        bool ValidateParameters(PredictionService.PredictionResult prediction, decimal budget, out string errorMessage);
    }
}
