/*
 * Builds a fixed list of frequency, missing and attribute strategies and runs each one over a
 * single issue history. Every non-empty result goes into the shared recommendation aggregator, and
 * all the pushes happen inside one batch update. Each ExecuteAndPush call creates a fresh set of
 * strategy objects.
 */
using System;
using System.Collections.Generic;
using CP_ChartAnalysis.Business.Strategies;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Services
{
    public class StrategyFactory
    {
        private static readonly Lazy<StrategyFactory> _instance = new Lazy<StrategyFactory>(() => new StrategyFactory());
        
        public static StrategyFactory Instance => _instance.Value;

        private StrategyFactory() { }

        /// <summary>
        /// Generate all recommendation strategies
        /// </summary>
        public List<IRecommendationStrategy> GenerateAllStrategies()
        {
            // Each call returns twelve new instances, and their order here is the order in which
            // results reach the aggregator.
            return new List<IRecommendationStrategy>
            {
                new FrequencyStrategy(10, true, 5),
                new FrequencyStrategy(30, true, 5),
                new FrequencyStrategy(50, true, 8),
                new FrequencyStrategy(100, true, 10),
                new FrequencyStrategy(300, true, 10),
                new FrequencyStrategy(30, false, 5), // 冷门
                new FrequencyStrategy(100, false, 5),
                new MissingStrategy(true, 3), // 回补
                new MissingStrategy(true, 1), // 及时回补
                new MissingStrategy(false, 5), // 强制回补
                new AttributeStrategy(AttributeType.Tail, 20),
                new AttributeStrategy(AttributeType.Tail, 50)
            };
        }

        /// <summary>
        /// Execute strategies and push results to Aggregator
        /// </summary>
        public void ExecuteAndPush(List<LotteryIssue> history)
        {
            // A null or empty history returns before the batch starts, so no Begin/End pair is
            // issued.
            if (history == null || history.Count == 0) return;

            var strategies = GenerateAllStrategies();
            
            // Start batch mode
            RecommendationAggregator.Instance.BeginBatchUpdate();
            // The finally block makes EndBatchUpdate follow BeginBatchUpdate even when something
            // outside the per-strategy catch throws.
            try
            {
                foreach (var strategy in strategies)
                {
                    // A failing strategy is logged and skipped, and the remaining strategies still
                    // run.
                    try
                    {
                        var result = strategy.Analyze(history);
                        if (result != null && result.Count > 0)
                        {
                            string reason = $"{strategy.Description} 推送 {result.Count} 码";
                            // Every strategy is pushed with the same fixed value 0.6. A null or
                            // empty result pushes nothing.
                            RecommendationAggregator.Instance.AddGenericRecommendation(strategy.Name, result, 0.6, reason);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError("[策略工厂] 执行策略 " + strategy.Name + " 失败: " + ex.Message);
                    }
                }
            }
            finally
            {
                RecommendationAggregator.Instance.EndBatchUpdate();
            }
        }
    }
}
