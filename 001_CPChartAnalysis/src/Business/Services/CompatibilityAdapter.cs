/*
 * Serves lottery issue data and card ranking to the rest of the business layer. It does this
 * through settable static singletons: UnifiedDataService, CardHitTracker and two empty services.
 * UnifiedDataService resolves the lottery type from GlobalDataManager when none is given, queries
 * MobileLotteryApiClient.Instance, and turns failures into an empty list or null rather than an
 * exception. GetLatestIssueAsync builds on GetRecentIssuesAsync as its fallback, and the
 * count-based overloads route through the same method. CardHitTracker scores a result through
 * dynamic member access using AI weights from ConfigService, with a built-in default when none are
 * configured.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 数据统计结果
    /// </summary>
    public class DataStatistics
    {
        public int MissingCount { get; set; }
        public int DuplicateCount { get; set; }
    }

    public class AsyncDataService
    {
        public object GetLatestResult(object p1, object p2) { return null; }
        public object GetLatestResult() { return null; }
    }

    public class VisualEffectService { public static VisualEffectService Instance { get; set; } = new VisualEffectService(); }
    public class NotificationService { public static NotificationService Instance { get; set; } = new NotificationService(); }

    public class UnifiedDataService
    {
        /// <summary>
        /// Returns the live API result only when it is non-null and non-empty; every other outcome
        /// ends in a fresh empty list, so callers cannot tell an API failure from a period with no
        /// data.
        /// </summary>
        public async System.Threading.Tasks.Task<List<LotteryIssue>> GetRecentIssuesAsync(int count, string lotteryType = null)
        {
            // Only null falls back to the global current type; an empty string is passed to the
            // API as-is.
            string type = lotteryType ?? GlobalDataManager.CurrentLotteryType;
            try
            {
                // ConfigureAwait(false) lets the continuation run off the caller's context, so
                // nothing after the await may touch UI state.
                var live = await MobileLotteryApiClient.Instance.FetchRecentAsync(type, count).ConfigureAwait(false);
                if (live != null && live.Count > 0)
                {
                    return live;
                }
            }
            catch (Exception)
            {
                // API 限流或网络故障时返回空列表。
            }

            return new List<LotteryIssue>();
        }

        /// <summary>无 lotteryType 的重载</summary>
        public System.Threading.Tasks.Task<List<LotteryIssue>> GetRecentIssuesAsync(int count) => GetRecentIssuesAsync(count, null);

        /// <summary>
        /// 获取主数据
        /// </summary>
        public DataTable GetMainDataTable()
        {
            return GlobalDataManager.MainData;
        }

        /// <summary>
        /// 获取当前彩种类型
        /// </summary>
        public string GetCurrentLotteryType()
        {
            return GlobalDataManager.CurrentLotteryType;
        }

        public List<string> GetAllIssueNumbers() => new List<string>();
        public int[] GetDrawNumbers(object q) => new int[0];
        public System.Threading.Tasks.Task<DataStatistics> GetStatisticsAsync() => System.Threading.Tasks.Task.FromResult(new DataStatistics());
        public System.Threading.Tasks.Task<DataStatistics> GetStatisticsAsync(string lotteryType = null) => System.Threading.Tasks.Task.FromResult(new DataStatistics());
        public System.Threading.Tasks.Task<DataStatistics> GetStatisticsAsync(object p1) => System.Threading.Tasks.Task.FromResult(new DataStatistics());
        public async System.Threading.Tasks.Task RefreshDataAsync()
        {
            await System.Threading.Tasks.Task.Delay(50).ConfigureAwait(false);
        }

        /// <summary>获取最新一期（优先用当前彩种专属 API）</summary>
        public System.Threading.Tasks.Task<LotteryIssue> GetLatestIssueAsync() => GetLatestIssueAsync(null);

        /// <summary>
        /// Tries the single-issue endpoint first, then falls back to the first element of a
        /// one-item recent list, so it returns null only when both paths yield nothing or fail.
        /// </summary>
        public async System.Threading.Tasks.Task<LotteryIssue> GetLatestIssueAsync(string lotteryType)
        {
            string type = lotteryType ?? GlobalDataManager.CurrentLotteryType;
            
            try
            {
                LotteryIssue issue = await MobileLotteryApiClient.Instance.FetchLatestAsync(type).ConfigureAwait(false);
                if (issue != null)
                {
                    return issue;
                }
            }
            catch (Exception)
            {
                // 单次链路异常时改用最近一期列表。
            }

            // The resolved type is passed on explicitly so the fallback queries the same lottery
            // even if the global current type changes meanwhile.
            var list = await GetRecentIssuesAsync(1, type).ConfigureAwait(false);
            // FirstOrDefault yields null on the empty list that GetRecentIssuesAsync returns on
            // failure.
            return System.Linq.Enumerable.FirstOrDefault(list);
        }

        public System.Threading.Tasks.Task<List<LotteryIssue>> GetAllIssuesAsync() => GetRecentIssuesAsync(100);
        public System.Threading.Tasks.Task<List<LotteryIssue>> GetAllIssuesAsync(string lotteryType) => GetRecentIssuesAsync(100, lotteryType);
        public System.Threading.Tasks.Task<LotteryIssue> GetIssueByNumberAsync(string issueNumber) => System.Threading.Tasks.Task.FromResult<LotteryIssue>(null);
        public System.Threading.Tasks.Task<LotteryIssue> GetIssueByNumberAsync(string issueNumber, string lotteryType) => System.Threading.Tasks.Task.FromResult<LotteryIssue>(null);
        public System.Threading.Tasks.Task<List<LotteryIssue>> GetIssuesByDateRangeAsync(DateTime startDate, DateTime endDate) => GetRecentIssuesAsync(50);
        public System.Threading.Tasks.Task<List<LotteryIssue>> GetIssuesByDateRangeAsync(DateTime startDate, DateTime endDate, string lotteryType) => GetRecentIssuesAsync(50, lotteryType);
        
        /// <summary>
        /// The setter allows the shared instance to be replaced, and every static caller then sees
        /// the new one.
        /// </summary>
        public static UnifiedDataService Instance { get; set; } = new UnifiedDataService();
    }
    public class CardHitTracker
    {
        public void BatchUpdateFromResults(object results, string currentIssue = null) { }
        /// <summary>
        /// 排除连续未命中（当前连错 ≥ 2 期）的卡片，其余按排名分降序
        /// </summary>
        public List<CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult> FilterAndRank(List<CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult> results)
            => results.Where(r => r.CurLianWrong < 2).OrderByDescending(r => r.RankScore).ToList();
        
        /// <summary>
        /// Score = HitRate × HitRateWeight × 10 + CurLianRight × ConsecutiveHitWeight × 50 +
        /// StabilityIndex × PatternWeight × 2; members are bound at run time, so a result lacking
        /// HitRate, CurLianRight or StabilityIndex throws rather than failing to compile.
        /// </summary>
        public double CalculateRankScore(object result)
        {
            // Configured weights win; the default weight set applies only when AIWeights is null.
            var weights = ConfigService.Instance.AIWeights ?? Analysis.ScoringWeights.Default;

            // 使用 dynamic 获取统计数据
            dynamic item = result;
            double score = 0.0;
            score += (double)item.HitRate * weights.HitRateWeight * 10.0;
            score += (int)item.CurLianRight * weights.ConsecutiveHitWeight * 50.0;

            // 进化：加入指标稳定性
            double stabilityFactor = (double)(item.StabilityIndex ?? 50.0);
            // A null StabilityIndex counts as 50. For example, HitRate 0.6, CurLianRight 2 and a
            // null index give 6·HitRateWeight + 100·ConsecutiveHitWeight + 100·PatternWeight.
            score += (double)stabilityFactor * weights.PatternWeight * 2.0;

            return score;
        }

        /// <summary>
        /// Shows the configured weights' ToString text, or "Standard" when no weights are
        /// configured.
        /// </summary>
        public string GetSummary() => "Card Tracking (AI Evolved: " + (ConfigService.Instance.AIWeights?.ToString() ?? "Standard") + ")";
        public static CardHitTracker Instance { get; set; } = new CardHitTracker();
    }
}
