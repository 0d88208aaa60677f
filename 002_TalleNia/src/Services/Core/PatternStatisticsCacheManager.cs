/*
 * Caches one result list per lottery type, valid only while the latest issue number matches the
 * one it was stored with. A global data refresh clears every entry and posts a forced-refresh
 * message on the main thread, so listening pages recompute.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Maui.ApplicationModel;
using CP_ChartAnalysis.Data;
using TalleNia.Models;

namespace TalleNia.Services.Core
{
    /// <summary>
    /// 形态统计结果缓存：按彩种保存最近一次的匹配结果及其对应的最新期号。
    /// 开奖数据刷新时清空缓存，并广播 RefreshStatisticsMessage(true) 让统计页强制重算。
    /// </summary>
    public static class PatternStatisticsCacheManager
    {
        /// <summary>刷新统计的消息；Value 为 true 表示强制刷新。</summary>
        public sealed class RefreshStatisticsMessage : ValueChangedMessage<bool>
        {
            public RefreshStatisticsMessage(bool force) : base(force) { }
        }

        private static readonly ConcurrentDictionary<string, (string Issue, List<HistoryMatchResult> Results)> _cache = new();

        static PatternStatisticsCacheManager()
        {
            // Runs on the class's first use, so refreshes are only tracked once some member has
            // been touched.
            GlobalDataManager.OnDataRefreshed += (_, _) => Invalidate();
        }

        public static bool TryGet(string lotteryType, string latestIssue, out List<HistoryMatchResult> results)
        {
            // An entry stored for an older issue counts as a miss. A miss returns a new empty list
            // rather than null.
            if (_cache.TryGetValue(lotteryType, out var entry) && entry.Issue == latestIssue)
            {
                results = entry.Results;
                return true;
            }
            results = new List<HistoryMatchResult>();
            return false;
        }

        public static void Store(string lotteryType, string latestIssue, List<HistoryMatchResult> results) =>
            _cache[lotteryType] = (latestIssue, results);

        public static void Remove(string lotteryType) => _cache.TryRemove(lotteryType, out _);

        /// <summary>清空缓存并通知统计页强制刷新（消息在主线程发出，页面可直接改控件）。</summary>
        public static void Invalidate()
        {
            _cache.Clear();
            MainThread.BeginInvokeOnMainThread(() => WeakReferenceMessenger.Default.Send(new RefreshStatisticsMessage(true)));
        }
    }
}
