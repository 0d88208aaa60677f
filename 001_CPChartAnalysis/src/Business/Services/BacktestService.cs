/*
 * Replays stored prediction records for one lottery type through the recommendation aggregator and
 * checks whether each issue's actual special code was among the aggregated top numbers.
 * RunBacktest reads all history from PredictionHistoryService, keeps one lottery type, sorts issue
 * keys in descending string order, drops the newest and takes up to count records. For each record
 * it calls SimulateAggregation, stores an IssueResult and updates the hit count and the hit and
 * loss streaks in BacktestResult. Any exception is swallowed, so the caller gets whatever had been
 * accumulated before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 回溯测试服务
    /// 职责：使用历史记录中的预测和实际开奖，模拟推荐聚合算法，验证推荐准确率
    /// </summary>
    public class BacktestService
    {
        /// <summary>
        /// Singleton built on first access through Lazy, whose default mode runs the factory only
        /// once even under concurrent access.
        /// </summary>
        public static BacktestService Instance => _instance.Value;
        private static readonly Lazy<BacktestService> _instance = new(() => new BacktestService());

        /// <summary>
        /// The private constructor leaves Instance as the only way to get the service.
        /// </summary>
        private BacktestService() { }

        /// <summary>
        /// 回溯结果
        /// </summary>
        public class BacktestResult
        {
            /// <summary>
            /// 总期数
            /// </summary>
            public int TotalIssues { get; set; }

            /// <summary>
            /// 命中期数
            /// </summary>
            public int HitCount { get; set; }

            /// <summary>
            /// 命中率 (%)
            /// </summary>
            public double HitRate => TotalIssues > 0 ? (double)HitCount / TotalIssues * 100 : 0;

            /// <summary>
            /// 最大连中次数
            /// </summary>
            public int MaxConsecutiveHits { get; set; }

            /// <summary>
            /// 最大连错次数
            /// </summary>
            public int MaxConsecutiveLosses { get; set; }

            /// <summary>
            /// 详细结果列表
            /// </summary>
            public List<IssueResult> Details { get; set; } = new();
        }

        /// <summary>
        /// 单期结果
        /// </summary>
        public class IssueResult
        {
            public string Issue { get; set; } = string.Empty;
            public List<int> PredictedNumbers { get; set; } = new();
            public int ActualNumber { get; set; }
            public bool IsHit { get; set; }
        }

        /// <summary>
        /// 执行指定彩种的最近N期回溯测试
        /// </summary>
        /// <param name="lotteryType">彩种</param>
        /// <param name="count">回溯期数（默认50）</param>
        /// <returns>回溯结果</returns>
        public BacktestResult RunBacktest(string lotteryType, int count = 50)
        {
            // HitRate divides by Details.Count, set after the loop. Issues skipped below, or
            // missing from history, do not count toward the total.
            var result = new BacktestResult();
            try
            {
                // 1. 获取最近N期的历史记录（按期号倒序）
                var history = PredictionHistoryService.Instance.GetAllHistory()
                    .Where(h => h.Value.LotteryType == lotteryType)
                    .OrderByDescending(h => h.Key) // 按照期号降序（最新的在前面）
                    // 跳过最新1期
                    .Skip(1)
                    .Take(count)
                    .ToList();

                // These run streaks continue across loop iterations. An issue skipped at the
                // continue below neither resets nor extends them, so the streaks are measured over
                // the issues that were actually scored, newest first.
                int currentStreak = 0;
                int currentLossStreak = 0;

                foreach (var kvp in history)
                {
                    var record = kvp.Value;
                    
                    // 2. 聚合模拟
                    var aggregated = RecommendationAggregator.Instance.SimulateAggregation(record.Predictions, lotteryType);
                    if (aggregated == null || aggregated.TopRecommendations.Count == 0)
                    {
                        // Issues with no aggregated recommendation are left out of Details, so
                        // they are not counted as misses.
                        continue;
                    }

                    // 3. 提取聚合后的推荐号码
                    var predictedNumbers = aggregated.TopRecommendations.Select(r => r.Number).ToList();
                    var actualNumber = record.ActualSpecialCode;

                    // A single-number test against the whole recommended set: predicted [3, 17,
                    // 25] with actual 17 is a hit.
                    bool isHit = predictedNumbers.Contains(actualNumber);

                    result.Details.Add(new IssueResult
                    {
                        Issue = kvp.Key,
                        PredictedNumbers = predictedNumbers,
                        ActualNumber = actualNumber,
                        IsHit = isHit
                    });

                    // A hit resets the loss run and a miss resets the hit run. For the sequence
                    // hit, hit, miss, hit this gives MaxConsecutiveHits 2 and MaxConsecutiveLosses
                    // 1.
                    if (isHit)
                    {
                        result.HitCount++;
                        currentStreak++;
                        currentLossStreak = 0;
                        
                        if (currentStreak > result.MaxConsecutiveHits)
                            result.MaxConsecutiveHits = currentStreak;
                    }
                    else
                    {
                        currentLossStreak++;
                        currentStreak = 0;
                        
                        if (currentLossStreak > result.MaxConsecutiveLosses)
                            result.MaxConsecutiveLosses = currentLossStreak;
                    }
                }
            }
            catch
            {
                // 回溯不影响主逻辑
            }
            // This runs after the try/catch, so TotalIssues always matches the Details that were
            // collected, even when the loop stopped early.
            result.TotalIssues = result.Details.Count;
            return result;
        }
    }
}
