/*
 * Keeps an in-memory, newest-first cache of draws for each source, filled from
 * MobileLotteryApiClient. SyncLatestAsync and GetRecentIssuesAsync fetch data and then both call
 * MergeAndPublishAsync. That method deduplicates through Merge and, for the current lottery, tops
 * the cache up to 50 issues and pushes it to GlobalDataManager before sending DataHydratedMessage.
 * Cache keys are CBIDs, so type ids that map to the same CBID share one list. Each list is guarded
 * by locking the list itself, and readers get copies through Snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using TalleNia.AppMessages;

namespace TalleNia.Services
{
    /// <summary>
    /// 开奖数据的统一同步入口：按彩种经 MobileLotteryApiClient 拉取最新一期与历史，缓存于内存（最新在前），
    /// 当前彩种有新数据时写入 GlobalDataManager，并广播 DataHydratedMessage。
    /// </summary>
    public sealed class LotterySyncManager
    {
        private static readonly Lazy<LotterySyncManager> _instance = new(() => new LotterySyncManager());
        public static LotterySyncManager Instance => _instance.Value;

        /// <summary>写入全局数据表时至少提供的历史期数（避免只用一期覆盖整张表）</summary>
        private const int GlobalFeedDepth = 50;

        /// <summary>按 CBID 缓存的开奖历史（最新在前）</summary>
        private readonly ConcurrentDictionary<string, List<LotteryIssue>> _history = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>按 CBID 记录已向接口请求过的最大深度</summary>
        private readonly ConcurrentDictionary<string, int> _fetchedDepth = new(StringComparer.OrdinalIgnoreCase);

        private LotterySyncManager() { }

        /// <summary>两个彩种标识是否指向同一数据源（同一 CBID）</summary>
        public static bool IsSameLottery(string? a, string? b)
        {
            // Blank ids never match, not even each other. Otherwise ids match when they are equal
            // ignoring case, or when they map to the same CBID.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                || string.Equals(MobileLotteryApiClient.GetCbid(a), MobileLotteryApiClient.GetCbid(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 拉取该彩种最新一期；是新期号时并入缓存、写入全局数据（当前彩种）并广播。
        /// 与缓存最新一期不相接（其间错过了几期）时并入近期开奖，而不只一期。
        /// </summary>
        public async Task<LotteryIssue?> SyncLatestAsync(string typeId)
        {
            var latest = await MobileLotteryApiClient.Instance.FetchLatestAsync(typeId).ConfigureAwait(false);
            if (latest == null) return null;

            var incoming = new List<LotteryIssue> { latest };
            var cached = Snapshot(MobileLotteryApiClient.GetCbid(typeId));
            // When the cache is non-empty and the new issue is neither the cached head nor the
            // issue computed to follow it, draws were missed, so up to 50 recent issues are
            // fetched as well. An empty cache takes only the single issue here, and
            // MergeAndPublishAsync may top it up later.
            if (cached.Count > 0 && latest.IssueNumber != cached[0].IssueNumber
                && latest.IssueNumber != GlobalDataManager.CalculateNextIssue(cached[0].IssueNumber, typeId, false))
            {
                incoming.AddRange(await MobileLotteryApiClient.Instance.FetchRecentAsync(typeId, GlobalFeedDepth).ConfigureAwait(false));
            }

            await MergeAndPublishAsync(typeId, incoming).ConfigureAwait(false);
            // The fetched issue is returned even when it was already cached and nothing was
            // published.
            return latest;
        }

        /// <summary>
        /// 确保该彩种至少缓存 depth 期（不足时向接口补拉），返回最新 depth 期的结果模型（最新在前）。
        /// </summary>
        public async Task<List<LotteryResultModel>> EnsureDataDepthAsync(string id, int depth)
        {
            var issues = await GetRecentIssuesAsync(id, depth).ConfigureAwait(false);
            // The mapper receives the caller's id, so the result models carry that id rather than
            // the CBID.
            return issues.Select(i => TalleNia.ViewModels.MultiSeedLatestResultViewModel.MapToLotteryResultModel(id, i)).ToList();
        }

        /// <summary>
        /// 该彩种最新 depth 期开奖（最新在前）；缓存不足时经 MobileLotteryApiClient 补拉。
        /// </summary>
        public async Task<List<LotteryIssue>> GetRecentIssuesAsync(string typeId, int depth)
        {
            // Zero or negative depth returns an empty list without touching the cache or the
            // network.
            if (depth <= 0) return new List<LotteryIssue>();

            var cbid = MobileLotteryApiClient.GetCbid(typeId);
            var cached = Snapshot(cbid);
            // A fetch happens only when the cache is short and no earlier successful fetch asked
            // for at least this depth. A source with fewer draws than requested is therefore not
            // refetched for the same depth. Example: depth 100 with 60 cached and a recorded depth
            // of 50 leads to a fetch of 100.
            if (cached.Count < depth && _fetchedDepth.GetValueOrDefault(cbid) < depth)
            {
                var fetched = await MobileLotteryApiClient.Instance.FetchRecentAsync(typeId, depth).ConfigureAwait(false);
                if (fetched.Count > 0)
                {
                    // The recorded depth only grows, and only after a non-empty reply, so an empty
                    // fetch is tried again on the next call.
                    _fetchedDepth.AddOrUpdate(cbid, depth, (_, old) => Math.Max(old, depth));
                    await MergeAndPublishAsync(typeId, fetched).ConfigureAwait(false);
                }
                cached = Snapshot(cbid);
            }

            return cached.Take(depth).ToList();
        }

        private async Task<int> MergeAndPublishAsync(string typeId, List<LotteryIssue> incoming)
        {
            var cbid = MobileLotteryApiClient.GetCbid(typeId);
            int newCount = Merge(cbid, incoming);
            // When nothing was new, GlobalDataManager is not updated and no message is sent.
            if (newCount <= 0) return 0;

            if (IsSameLottery(typeId, GlobalDataManager.CurrentLotteryType))
            {
                var history = Snapshot(cbid);
                // This top-up keeps the global table from being rebuilt from one issue. Once the
                // fetch completes, the recorded depth is raised to 50 even if the fetch returned
                // nothing, so this branch does not fetch again for that source.
                if (history.Count < GlobalFeedDepth && _fetchedDepth.GetValueOrDefault(cbid) < GlobalFeedDepth)
                {
                    var more = await MobileLotteryApiClient.Instance.FetchRecentAsync(typeId, GlobalFeedDepth).ConfigureAwait(false);
                    _fetchedDepth.AddOrUpdate(cbid, GlobalFeedDepth, (_, old) => Math.Max(old, GlobalFeedDepth));
                    newCount += Merge(cbid, more);
                    history = Snapshot(cbid);
                }

                await GlobalDataManager.SyncDataFromIssuesAsync(history).ConfigureAwait(false);
            }

            // newCount includes issues added by the top-up, and the message carries the caller's
            // typeId, not the CBID.
            WeakReferenceMessenger.Default.Send(new DataHydratedMessage(typeId, newCount));
            return newCount;
        }

        /// <summary>按期号去重并入缓存，返回新增期数</summary>
        private int Merge(string cbid, List<LotteryIssue> incoming)
        {
            if (incoming == null || incoming.Count == 0) return 0;

            var list = _history.GetOrAdd(cbid, _ => new List<LotteryIssue>());
            lock (list)
            {
                // Deduplication compares issue numbers exactly and case-sensitively. Null issues
                // and blank numbers are skipped, and repeats within incoming count once.
                var known = new HashSet<string>(list.Select(i => i.IssueNumber), StringComparer.Ordinal);
                int added = 0;
                foreach (var issue in incoming)
                {
                    if (issue == null || string.IsNullOrWhiteSpace(issue.IssueNumber)) continue;
                    if (known.Add(issue.IssueNumber))
                    {
                        list.Add(issue);
                        added++;
                    }
                }

                if (added > 0)
                {
                    // The list is re-sorted only after additions. Ordering is newest first by draw
                    // time, with the issue number compared ordinally to break ties.
                    var ordered = list
                        .OrderByDescending(i => i.DrawTime)
                        .ThenByDescending(i => i.IssueNumber, StringComparer.Ordinal)
                        .ToList();
                    list.Clear();
                    list.AddRange(ordered);
                }
                return added;
            }
        }

        private List<LotteryIssue> Snapshot(string cbid)
        {
            // The result is a copy, so callers can enumerate it without the lock. An unknown CBID
            // yields a new empty list that is not stored.
            if (!_history.TryGetValue(cbid, out var list)) return new List<LotteryIssue>();
            lock (list)
            {
                return list.ToList();
            }
        }
    }
}
