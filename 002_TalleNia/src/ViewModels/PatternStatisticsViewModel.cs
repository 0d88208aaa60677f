/*
 * Fetches recent draws for the current lottery type and runs two searches over them: history
 * segments resembling the latest 10-draw window, and same-tail-number periods. It then shows the
 * most frequent "next special numbers" among the matches. UpdateStatisticsAsync drives the flow in
 * order: fetch, cache lookup or background Compute, Summarize, then one main-thread update of the
 * bound collection and texts. Results are cached per lottery type and keyed by the newest issue.
 * Compute also pushes its top five next codes into the shared recommendation aggregator, so that
 * happens only on a cache miss.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using Microsoft.Maui.ApplicationModel;
using TalleNia.Helpers;
using TalleNia.Models;
using TalleNia.Services.Core;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 形态统计：取最近开奖，用库的 PatternMatcher 找出与最近走势相似的历史片段（特码/生肖/波色加权）
    /// 和同尾号的历史同期，列出各自的“下一期特码”，并统计其中出现最多的特码。
    /// </summary>
    public partial class PatternStatisticsViewModel : BaseViewModel
    {
        /// <summary>
        /// Upper bound on how many draws are requested. Fewer may come back, and the guard below
        /// only requires more than WindowSize of them.
        /// </summary>
        private const int HistoryDepth = 200;
        /// <summary>
        /// Length of the recent-trend window. A run needs at least WindowSize + 1 draws, so 10 or
        /// fewer draws end it with the "insufficient data" status.
        /// </summary>
        private const int WindowSize = 10;

        private readonly PatternMatcher _matcher = new();

        public ObservableCollection<HistoryMatchResult> MatchResults { get; } = new();

        [ObservableProperty] private string statusText = "等待统计...";
        [ObservableProperty] private string latestIssue = "---";
        [ObservableProperty] private string nextCodeSummary = string.Empty;

        public PatternStatisticsViewModel()
        {
            Title = "形态统计";
        }

        /// <summary>丢弃本彩种的缓存结果并重新统计。</summary>
        public Task ForceUpdateStatistics()
        {
            // Removing the entry turns the next run into a cache miss, which recomputes the
            // matches and adds the history-match recommendation to the aggregator again.
            PatternStatisticsCacheManager.Remove(DrawDataHelper.CurrentLotteryType);
            return UpdateStatisticsAsync();
        }

        [RelayCommand]
        private async Task UpdateStatisticsAsync()
        {
            // Overlapping calls are dropped rather than queued. The flag is cleared in finally on
            // every path after this point, including cancellation.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                var type = DrawDataHelper.CurrentLotteryType;
                StatusText = "正在获取开奖历史...";
                var issues = await MobileLotteryApiClient.Instance.FetchRecentAsync(type, HistoryDepth, _cts.Token);
                if (issues == null || issues.Count <= WindowSize)
                {
                    StatusText = "开奖数据不足，无法统计";
                    await MainThread.InvokeOnMainThreadAsync(MatchResults.Clear);
                    return;
                }

                var latest = issues[0].IssueNumber;
                // The key is lottery type plus newest issue number, so a new draw leads to a
                // recompute without any explicit invalidation.
                if (!PatternStatisticsCacheManager.TryGet(type, latest, out var results))
                {
                    // Matching runs on a thread-pool thread. The bound collection is touched only
                    // inside the main-thread callback below.
                    results = await Task.Run(() => Compute(issues));
                    PatternStatisticsCacheManager.Store(type, latest, results);
                }

                var summary = Summarize(results);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LatestIssue = latest;
                    MatchResults.Clear();
                    foreach (var r in results) MatchResults.Add(r);
                    NextCodeSummary = summary;
                    StatusText = $"统计完成：{issues.Count} 期历史，找到 {results.Count} 条匹配";
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[PatternStatistics] 统计失败: {ex.Message}");
                StatusText = "统计失败: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private List<HistoryMatchResult> Compute(List<LotteryIssue> issues)
        {
            var results = new List<HistoryMatchResult>();
            // Ranks continue across both searches. For example, if the similar-trend search
            // returns 3 matches, the same-period matches are ranked from 4 on.
            int rank = 1;
            foreach (var m in _matcher.FindSimilarHistory(issues, issues, WindowSize, 10))
                results.Add(HistoryMatchResult.From(m, rank++, "相似走势"));
            foreach (var m in _matcher.FindSamePeriodHistory(issues[0].IssueNumber, issues, 5))
                results.Add(HistoryMatchResult.From(m, rank++, "同期尾号"));

            // 历史匹配的下一期特码作为一路推荐进入多源聚合
            var nextCodes = NextCodes(results).Select(g => g.Key).Take(5).ToList();
            if (nextCodes.Count > 0)
                RecommendationAggregator.Instance.AddHistoryMatchRecommendation(nextCodes, 0.6, $"历史形态匹配 {results.Count} 条的下一期特码");
            return results;
        }

        /// <summary>
        /// Strips leading 'T' characters from each match's next-draw text and parses the rest.
        /// Anything unparsable becomes 0 and is dropped by the 1–49 filter. Equal numbers are
        /// grouped and ordered by count descending, then by number ascending. For example, next
        /// codes T07, 07, T12 and "x" give 7 (twice) first, then 12 (once).
        /// </summary>
        private static IEnumerable<IGrouping<int, int>> NextCodes(IEnumerable<HistoryMatchResult> results) =>
            results.Select(r => int.TryParse(r.NextDrawNumbers?.TrimStart('T'), out var n) ? n : 0)
                   .Where(n => n >= 1 && n <= 49)
                   .GroupBy(n => n)
                   .OrderByDescending(g => g.Count())
                   .ThenBy(g => g.Key);

        private static string Summarize(List<HistoryMatchResult> results)
        {
            // D2 pads to two digits, so 7 seen twice renders as "07×2". At most five groups are
            // shown.
            var top = NextCodes(results).Take(5).Select(g => $"{g.Key:D2}×{g.Count()}").ToList();
            return top.Count == 0 ? "匹配结果中没有下一期特码" : "匹配后下一期特码：" + string.Join("  ", top);
        }
    }
}
