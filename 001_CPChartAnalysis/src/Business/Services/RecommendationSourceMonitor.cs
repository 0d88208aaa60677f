/*
 * Derives hit statistics for each recommendation source from the stored prediction history.
 * CalculateSourcePerformance collects up to 130 of a source's newest predictions through
 * GetSourceHistory, newest first, and from them computes recent-5 figures, a long-term rate over
 * 100 predictions, a 50-entry hit trajectory, streaks and a rating, and logs a warning when the
 * model reports drift. CalculateAllSourcesPerformance runs that calculation for every card. It
 * keeps the batch result for one lottery type for two seconds under _cacheLock, and the three list
 * queries filter that batch. CalculateSourceSimilarity compares two trajectories position by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 推荐源监控服务
    /// 
    /// 功能：
    /// - 计算各推荐源的实时表现
    /// - 识别优质推荐源
    /// - 检测策略失效漂移
    /// - 推荐源相似度分析
    /// </summary>
    public class RecommendationSourceMonitor
    {
        public static RecommendationSourceMonitor Instance => _instance.Value;
        private static readonly Lazy<RecommendationSourceMonitor> _instance = new(() => new RecommendationSourceMonitor());

        /// <summary>
        /// Guards _lastLotteryType, _lastBatchCalcUtc and _lastBatchResult, which together form the
        /// short-lived batch cache.
        /// </summary>
        private readonly object _cacheLock = new();
        /// <summary>
        /// A null lottery type is stored here as an empty string, so null and empty requests share
        /// one cache entry.
        /// </summary>
        private string _lastLotteryType = string.Empty;
        /// <summary>
        /// MinValue makes the first batch call always miss the cache.
        /// </summary>
        private DateTime _lastBatchCalcUtc = DateTime.MinValue;
        private Dictionary<string, SourcePerformance> _lastBatchResult = new();
        /// <summary>
        /// Throttles the "no sources" log message to one every 30 seconds.
        /// </summary>
        private DateTime _lastZeroSourceLogUtc = DateTime.MinValue;
        private readonly TimeSpan _batchCacheWindow = TimeSpan.FromSeconds(2);

        private RecommendationSourceMonitor() { }

        #region 核心方法：计算源性能

        /// <summary>
        /// 计算推荐源的表现
        /// </summary>
        public SourcePerformance CalculateSourcePerformance(string sourceName, string lotteryType)
        {
            // SourceName and SourceType are set before the try block, so they are filled even when
            // the calculation fails.
            var performance = new SourcePerformance
            {
                SourceName = sourceName,
                SourceType = DetermineSourceType(sourceName)
            };

            try
            {
                // 获取最近130期的历史（足够计算长期表现和漂移）
                var history = GetSourceHistory(sourceName, lotteryType, 130);

                // With fewer than two predictions only the recent-5 fields are filled, and the
                // long-term and streak values keep their defaults. For example, one hit gives
                // Recent5Total 1, Recent5Hits 1 and Recent5Results [true].
                if (history.Count < 2)
                {
                    performance.Rating = SourceRating.Insufficient;
                    performance.Recent5Total = history.Count;
                    performance.Recent5Hits = history.Count(h => h.IsHit);
                    performance.Recent5Results = history.Take(5).Select(h => h.IsHit).ToList();
                    return performance;
                }

                // 计算近5期表现
                var recent5 = history.Take(5).ToList();
                performance.Recent5Total = recent5.Count;
                performance.Recent5Hits = recent5.Count(h => h.IsHit);
                performance.Recent5Results = recent5.Select(h => h.IsHit).ToList();

                // 计算长期表现（最多100期）
                var longTerm = history.Take(100).ToList();
                // longTerm holds at least two items here, so the division is safe. For example, 30
                // hits in 100 predictions gives 30.
                performance.LongTermHitRate = longTerm.Count(h => h.IsHit) / (double)longTerm.Count * 100;

                // 计算命中轨迹（最近50期）
                performance.HitTrajectory = history.Take(50).Select(h => h.IsHit ? 1 : 0).ToList();

                // 计算连续中奖次数
                performance.CurrentStreak = CalculateCurrentStreak(history);
                // history is newest first. CurrentStreak therefore counts the unbroken hits at the
                // newest end, while MaxStreak is the longest run anywhere in the up to 130 items.
                performance.MaxStreak = CalculateMaxStreak(history);

                // 评级（使用近5期命中率）
                performance.Rating = DetermineRating(performance.Recent5HitRate);

                // 漂移检测
                if (performance.IsDrifting)
                {
                    // Drift only produces a log line and does not change the rating.
                    LogHelper.LogWarning($"[漂移检测] {sourceName} 可能发生策略失效: 长期 {performance.LongTermHitRate:F1}% -> 近期 {performance.Recent5HitRate:F1}%");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[推荐源监控] 计算性能失败 ({sourceName}): {ex.Message}");
                // Fields filled before the exception keep their values. Only the rating is forced
                // to Insufficient.
                performance.Rating = SourceRating.Insufficient;
            }

            return performance;
        }

        #endregion

        #region 相似度分析

        /// <summary>
        /// 计算两个推荐源的相似度
        /// </summary>
        public double CalculateSourceSimilarity(SourcePerformance sourceA, SourcePerformance sourceB)
        {
            // Null inputs and empty trajectories both return 0 rather than throwing.
            if (sourceA == null || sourceB == null)
                return 0;

            // 使用命中轨迹计算相似度
            if (sourceA.HitTrajectory.Count == 0 || sourceB.HitTrajectory.Count == 0)
                return 0;

            // Only the overlapping prefix is compared. Both trajectories are ordered newest first,
            // so index i refers to the same recency position in each.
            int minLength = Math.Min(sourceA.HitTrajectory.Count, sourceB.HitTrajectory.Count);
            if (minLength < 5) // 至少5期才有意义
                return 0;

            int matchCount = 0;
            for (int i = 0; i < minLength; i++)
            {
                // Matching misses count as well as matching hits, so two sources that both keep
                // missing score as similar.
                if (sourceA.HitTrajectory[i] == sourceB.HitTrajectory[i])
                    matchCount++;
            }

            // Returns a fraction from 0 to 1, not a percentage. For example, 8 matches over 10
            // positions gives 0.8.
            return matchCount / (double)minLength;
        }

        #endregion

        #region 批量分析

        /// <summary>
        /// 计算所有推荐源的性能
        /// </summary>
        public Dictionary<string, SourcePerformance> CalculateAllSourcesPerformance(string lotteryType)
        {
            // 并发读取同一彩种时复用短时缓存，避免重复计算。
            lock (_cacheLock)
            {
                // A cached entry is reused only for the same lottery type, only when it is
                // non-empty and only within two seconds. The empty result stored when there are no
                // sources therefore never satisfies this check.
                if (_lastLotteryType == (lotteryType ?? string.Empty)
                    && _lastBatchResult.Count > 0
                    && DateTime.UtcNow - _lastBatchCalcUtc < _batchCacheWindow)
                {
                    // Returns a new dictionary so that callers cannot change the cached one. The
                    // SourcePerformance objects inside it are shared between the copies.
                    return new Dictionary<string, SourcePerformance>(_lastBatchResult);
                }
            }

            // The computation runs outside the lock, so concurrent callers that miss the cache
            // each compute, and the last one to finish overwrites the cache.
            var results = new Dictionary<string, SourcePerformance>();

            try
            {
                var allSources = PredictionHistoryService.Instance.GetAllCards();
                if (allSources == null || allSources.Count == 0)
                {
                    // 0 源时降频输出，避免刷屏
                    if (DateTime.UtcNow - _lastZeroSourceLogUtc > TimeSpan.FromSeconds(30))
                    {
                        LogHelper.LogInfo("[推荐源监控] 暂无可用推荐源，跳过性能计算。");
                        _lastZeroSourceLogUtc = DateTime.UtcNow;
                    }

                    lock (_cacheLock)
                    {
                        _lastLotteryType = lotteryType ?? string.Empty;
                        _lastBatchCalcUtc = DateTime.UtcNow;
                        _lastBatchResult = new Dictionary<string, SourcePerformance>();
                    }

                    return results;
                }

                foreach (var source in allSources)
                {
                    var performance = CalculateSourcePerformance(source.CardName, lotteryType ?? string.Empty);
                    // A duplicate CardName overwrites the earlier entry, so each name appears only
                    // once.
                    results[source.CardName] = performance;
                }

                LogHelper.LogInfo($"[推荐源监控] 已计算 {results.Count} 个推荐源的性能");

                lock (_cacheLock)
                {
                    _lastLotteryType = lotteryType ?? string.Empty;
                    _lastBatchCalcUtc = DateTime.UtcNow;
                    _lastBatchResult = new Dictionary<string, SourcePerformance>(results);
                }
            }
            catch (Exception ex)
            {
                // After a failure the partial results are returned and the cache is left
                // unchanged.
                LogHelper.LogError($"[推荐源监控] 批量计算失败: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// 获取优质推荐源列表
        /// </summary>
        public List<string> GetQualitySources(string lotteryType)
        {
            // This, and the two methods below, go through the batch cache, so repeated calls
            // within two seconds reuse one calculation.
            var allPerformance = CalculateAllSourcesPerformance(lotteryType);
            return allPerformance
                .Where(p => p.Value.IsQualitySource)
                .Select(p => p.Key)
                .ToList();
        }

        /// <summary>
        /// 获取需要优化的推荐源列表
        /// </summary>
        public List<string> GetSourcesNeedingOptimization(string lotteryType)
        {
            var allPerformance = CalculateAllSourcesPerformance(lotteryType);
            return allPerformance
                .Where(p => p.Value.NeedsOptimization)
                .Select(p => p.Key)
                .ToList();
        }

        /// <summary>
        /// 获取热点推荐源
        /// </summary>
        public List<string> GetHotStreakSources(string lotteryType)
        {
            var allPerformance = CalculateAllSourcesPerformance(lotteryType);
            // Keeps sources whose newest three or more predictions all hit, with the longest
            // current run listed first.
            return allPerformance
                .Where(p => p.Value.CurrentStreak >= 3)
                .OrderByDescending(p => p.Value.CurrentStreak)
                .Select(p => p.Key)
                .ToList();
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Returns the source's predictions from the newest records of this lottery type, newest
        /// first, at most maxCount of them.
        /// </summary>
        private List<CardPrediction> GetSourceHistory(string sourceName, string lotteryType, int maxCount = 50)
        {
            var allHistory = PredictionHistoryService.Instance.GetAllHistory();
            var sourceHistory = new List<CardPrediction>();

            // Scans maxCount + 20 records because records without a prediction from this source
            // are skipped. With maxCount 130, up to 150 records are examined.
            foreach (var record in allHistory.Where(h => h.Value.LotteryType == lotteryType).OrderByDescending(h => h.Key).Take(maxCount + 20).ToList())
            {
                // A prediction matches by card name, custom name or original module, and only the
                // first match in each record is used.
                var prediction = record.Value.Predictions
                    .FirstOrDefault(p => p.CardName == sourceName || p.CustomName == sourceName || p.OriginalSourceModule == sourceName);

                if (prediction != null)
                {
                    sourceHistory.Add(prediction);
                    // Stops as soon as maxCount predictions have been collected, even if more
                    // scanned records remain.
                    if (sourceHistory.Count >= maxCount)
                        break;
                }
            }

            return sourceHistory;
        }

        /// <summary>
        /// Counts hits from the start of the list until the first miss. An empty list gives 0.
        /// </summary>
        private int CalculateCurrentStreak(List<CardPrediction> history)
        {
            int streak = 0;
            foreach (var item in history)
            {
                if (!item.IsHit)
                    break;
                streak++;
            }
            return streak;
        }

        /// <summary>
        /// Longest run of consecutive hits anywhere in the list. For hit, hit, miss, hit, hit, hit
        /// this gives 3.
        /// </summary>
        private int CalculateMaxStreak(List<CardPrediction> history)
        {
            int maxStreak = 0;
            int currentStreak = 0;

            foreach (var item in history)
            {
                if (item.IsHit)
                {
                    currentStreak++;
                    maxStreak = Math.Max(maxStreak, currentStreak);
                }
                else
                {
                    currentStreak = 0;
                }
            }

            return maxStreak;
        }

        /// <summary>
        /// Bands: 60 and above is Excellent, 40 to under 60 is Good, 20 to under 40 is Warning, and
        /// anything lower is Poor. For example, 40 gives Good and 39.9 gives Warning.
        /// </summary>
        private SourceRating DetermineRating(double hitRate)
        {
            if (hitRate >= 60) return SourceRating.Excellent;
            if (hitRate >= 40) return SourceRating.Good;
            if (hitRate >= 20) return SourceRating.Warning;
            return SourceRating.Poor;
        }

        private string DetermineSourceType(string sourceName)
        {
            // string.Contains(string) compares ordinally, so the "AI" marker is case-sensitive.
            if (sourceName.Contains("聚合") ||
                sourceName.Contains("高级分析") ||
                sourceName.Contains("推荐分析") ||
                sourceName.Contains("规律统计") ||
                sourceName.Contains("全景版路") ||
                sourceName.Contains("历史匹配") ||
                sourceName.Contains("AI") ||
                sourceName.Contains("系统推荐"))
                return "aggregation";
            // Any name without one of the markers above is treated as a formula source.
            return "formula";
        }

        #endregion
    }
}
