/*
 * Keeps per-source hit statistics and a derived multiplier in an in-memory dictionary keyed by
 * source id, persisted as an indented JSON list in a file under the user's application-data
 * folder. The constructor loads the file and drops two fixed ids. GetOrInitReputation or
 * SetUserVerified must create an entry before RecordResult counts anything for that source.
 * RecordResult and RebuildFromHistory update counters and recompute the multiplier through
 * RecalculateWeight, which GetSourceWeight then returns. Saves happen either at once through
 * SaveReputation or, for subscription toggles, through a debounced background save, and every
 * member that changes the dictionary or its entries holds _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using CP_ChartAnalysis.Models;
using CP_ChartAnalysis.Business.Strategies;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 信源信誉度管理服务
    /// 职责: 自动化追踪命中率、管理频道状态、应用动态权重算法
    /// </summary>
    public class SourceReputationService
    {
        private static SourceReputationService? _instance;
        /// <summary>
        /// The instance is created on the first read of Instance, and that construction reads the
        /// file from disk.
        /// </summary>
        public static SourceReputationService Instance => _instance ??= new SourceReputationService();

        private readonly string _configPath;
        /// <summary>
        /// Keys are SourceId values. The file stores only the values, and the keys are rebuilt from
        /// each entry's SourceId on load.
        /// </summary>
        private Dictionary<string, SourceReputation> _reputationCache = new Dictionary<string, SourceReputation>();
        private readonly object _lock = new object();

        private SourceReputationService()
        {
            // The folder is created if it is missing before the path is built, so later writes do
            // not fail for lack of a directory.
            string appFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LordaTec2026");
            if (!System.IO.Directory.Exists(appFolder)) System.IO.Directory.CreateDirectory(appFolder);
            _configPath = System.IO.Path.Combine(appFolder, "sources_reputation.json");
            LoadReputation();
        }

        private void LoadReputation()
        {
            lock (_lock)
            {
                try
                {
                    if (System.IO.File.Exists(_configPath))
                    {
                        string json = System.IO.File.ReadAllText(_configPath);
                        var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SourceReputation>>(json);
                        // A file holding JSON null gives an empty cache. Duplicate or null
                        // SourceId values make ToDictionary throw; that lands in the catch below,
                        // which also leaves the cache empty.
                        _reputationCache = list?.ToDictionary(k => k.SourceId, v => v) ?? new Dictionary<string, SourceReputation>();
                    }
                    else
                    {
                        _reputationCache = new Dictionary<string, SourceReputation>();
                    }
                }
                catch (Exception)
                {
                    // 配置读取失败时重置为空
                    _reputationCache = new Dictionary<string, SourceReputation>();
                }
                // This runs after every load path, including a failed one, and still inside the
                // lock; SaveReputation re-enters that lock because C# locks are reentrant on the
                // same thread.
                CleanupPhantomSources();
            }
        }

        private void CleanupPhantomSources()
        {
            if (_reputationCache == null) return;

            bool removed = false;
            // RebuildFromHistory skips these same ids, so they stay out of both the file and the
            // rebuilt counts.
            string[] phantomIds = { "36项组合", "Sys Algo 011" };
            foreach (var id in phantomIds)
            {
                if (_reputationCache.ContainsKey(id))
                {
                    _reputationCache.Remove(id);
                    removed = true;
                }
            }

            if (removed)
            {
                // The file is rewritten only when something was actually removed, so a clean load
                // does not write to disk.
                SaveReputation();
            }
        }

        public void SaveReputation()
        {
            lock (_lock)
            {
                try
                {
                    // Serializing Values gives a JSON array, the same List shape that
                    // LoadReputation reads back. A failed write is dropped silently, and the
                    // in-memory cache is unaffected.
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(_reputationCache.Values, Newtonsoft.Json.Formatting.Indented);
                    System.IO.File.WriteAllText(_configPath, json);
                }
                catch (Exception)
                {
                    // 忽略保存失败
                }
            }
        }

        private readonly object _saveDebounceLock = new object();
        private System.Threading.CancellationTokenSource? _saveDebounceCts;

        /// <summary>
        /// Each call cancels the pending delay of the previous call and starts a new one, so a
        /// burst of calls less than delayMs apart ends in a single SaveReputation after the last
        /// call. For example, toggles at 0, 300 and 600 ms produce one write at about 1400 ms.
        /// </summary>
        private void SaveReputationDebounced(int delayMs = 800)
        {
            System.Threading.CancellationTokenSource cts;
            lock (_saveDebounceLock)
            {
                _saveDebounceCts?.Cancel();
                _saveDebounceCts = new System.Threading.CancellationTokenSource();
                cts = _saveDebounceCts;
            }

            var token = cts.Token;

            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // Cancellation makes Task.Delay throw TaskCanceledException, which is caught
                    // below. Any other exception from the save is swallowed, so the background
                    // task never faults.
                    await System.Threading.Tasks.Task.Delay(delayMs, token);
                    if (token.IsCancellationRequested) return;
                    SaveReputation();
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    // Intentionally cancelled by a newer save request
                }
                catch
                {
                    // System service must not crash or rely on UI logs
                }
            });
        }

        /// <summary>
        /// 获取某个信源的信誉信息，如果没有则初始化
        /// </summary>
        public SourceReputation? GetOrInitReputation(string sourceId, string sourceName)
        {
            lock (_lock)
            {
                // A null or empty id returns null and creates nothing.
                if (string.IsNullOrEmpty(sourceId)) return null;
                if (!_reputationCache.TryGetValue(sourceId, out var reputation))
                {
                    // A new entry starts with zero counts. One specific id starts at weight 1.5
                    // instead of 1.0, but RecalculateWeight returns 1.0 while fewer than five
                    // results are recorded, so that starting value lasts only until the first
                    // RecordResult or rebuild touches the entry.
                    reputation = new SourceReputation
                    {
                        SourceId = sourceId,
                        SourceName = sourceName,
                        LastUpdated = System.DateTime.Now,
                        TotalRecommendations = 0,
                        CorrectRecommendations = 0,
                        CurrentWeight = sourceId == "RoadmapQuantum" ? 1.5 : 1.0,
                        MaxStreak = 0,
                        CurrentStreak = 0
                    };
                    _reputationCache[sourceId] = reputation;
                    // A newly created entry is written to disk at once, synchronously and while
                    // the lock is held.
                    SaveReputation();
                }
                return reputation;
            }
        }

        public void ResetAllUserSubscriptions()
        {
            lock (_lock)
            {
                foreach (var reputation in _reputationCache.Values)
                {
                    // Only the verification flag is cleared. Counts and weights stay as they are,
                    // and the weights are not recomputed against the new flag.
                    reputation.IsUserVerified = false;
                }
                SaveReputation();
                CP_ChartAnalysis.LogHelper.LogInfo("♻️ [信誉服务] 已重置所有订阅源的验证状态");
            }
        }

        /// <summary>
        /// 设置某个信源是否被用户订阅 (UI互斥锁保障)
        /// </summary>
        public void SetUserVerified(string sourceId, bool verified)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(sourceId)) return;

                // A missing id is created with the id as its display name. The streak fields are
                // not set here, so they take whatever defaults SourceReputation gives them.
                if (!_reputationCache.TryGetValue(sourceId, out var reputation))
                {
                    reputation = new SourceReputation
                    {
                        SourceId = sourceId,
                        SourceName = sourceId,
                        LastUpdated = System.DateTime.Now,
                        TotalRecommendations = 0,
                        CorrectRecommendations = 0,
                        CurrentWeight = 1.0,
                        IsUserVerified = verified
                    };
                    _reputationCache[sourceId] = reputation;
                }
                else
                {
                    // Returning here skips both the save and the log when the flag already has the
                    // requested value.
                    if (reputation.IsUserVerified == verified) return; // No change
                    reputation.IsUserVerified = verified;
                }
                
                // The flag feeds the zero-weight rule in RecalculateWeight, but the stored weight
                // is not recomputed here. It changes on the next RecordResult or rebuild.
                SaveReputationDebounced();
                CP_ChartAnalysis.LogHelper.LogInfo($"💾 [信誉服务] 已更新订阅状态: {sourceId} -> {verified}");
            }
        }

        /// <summary>
        /// 获取信源的当前组合下注倍数
        /// </summary>
        public double GetSourceWeight(string sourceId)
        {
            // An empty id and an id with no entry both give the neutral multiplier 1.0.
            if (string.IsNullOrEmpty(sourceId)) return 1.0;

            if (_reputationCache.TryGetValue(sourceId, out var reputation))
            {
                return reputation.CurrentWeight;
            }
            return 1.0;
        }

        /// <summary>
        /// 记录信源的预测结果并刷新信誉分
        /// </summary>
        public void RecordResult(string sourceId, bool isWin)
        {
            lock (_lock)
            {
                // Results for sources that were never initialized are ignored, so callers must go
                // through GetOrInitReputation first.
                if (!_reputationCache.TryGetValue(sourceId, out var reputation))
                {
                    return;
                }

                reputation.TotalRecommendations++;
                reputation.LastUpdated = System.DateTime.Now;

                if (isWin)
                {
                    reputation.CorrectRecommendations++;
                    // A win extends the current streak and raises MaxStreak when the streak passes
                    // it. A loss resets only CurrentStreak and never lowers MaxStreak.
                    reputation.CurrentStreak++;
                    if (reputation.CurrentStreak > reputation.MaxStreak)
                    {
                        reputation.MaxStreak = reputation.CurrentStreak;
                    }
                }
                else
                {
                    reputation.CurrentStreak = 0;
                }

                // 计算权重 (动态调节算法)
                reputation.CurrentWeight = RecalculateWeight(reputation);
                // 不再自动保存，由UI交互按钮触发
            }
        }

        /// <summary>
        /// 动态重建全部命中记录以恢复权重
        /// </summary>
        public void RebuildFromHistory()
        {
            try
            {
                // The history is fetched outside the lock, and an empty or null history leaves
                // every counter untouched.
                var allHistory = CP_ChartAnalysis.Business.Services.PredictionHistoryService.Instance.GetAllHistory();
                if (allHistory == null || allHistory.Count == 0) return;

                // Ordering by key fixes the replay order. That order matters, because
                // CurrentStreak, MaxStreak and each intermediate weight depend on the sequence of
                // hits and misses.
                var sortedHistory = allHistory.OrderBy(k => k.Key).ToList();

                lock (_lock)
                {
                    // 重置内存统计
                    foreach (var r in _reputationCache.Values)
                    {
                        // Every cached source is reset, including sources absent from the history,
                        // which end with zero counts and weight 1.0. IsUserVerified is left as it
                        // is.
                        r.TotalRecommendations = 0;
                        r.CorrectRecommendations = 0;
                        r.CurrentStreak = 0;
                        r.MaxStreak = 0;
                        r.CurrentWeight = 1.0;
                    }

                    foreach (var kvp in sortedHistory)
                    {
                        var record = kvp.Value;
                        if (record.Predictions != null)
                        {
                            foreach (var p in record.Predictions)
                            {
                                // The module name takes precedence over the card name as the
                                // source id.
                                var sId = !string.IsNullOrEmpty(p.OriginalSourceModule) ? p.OriginalSourceModule : p.CardName;
                                if (sId == "36项组合" || sId == "Sys Algo 011") continue;

                                // GetOrInitReputation locks the same object this thread already
                                // holds, so it re-enters rather than blocking. It also saves each
                                // newly created id immediately.
                                GetOrInitReputation(sId, sId); // 确保在字典里
                                if (_reputationCache.TryGetValue(sId, out var reputation))
                                {
                                    reputation.TotalRecommendations++;
                                    // LastUpdated takes the record's own time rather than the
                                    // current time, so after the rebuild it holds the time of the
                                    // last replayed record for that source.
                                    reputation.LastUpdated = record.RecordTime;
                                    
                                    if (p.IsHit)
                                    {
                                        reputation.CorrectRecommendations++;
                                        reputation.CurrentStreak++;
                                        if (reputation.CurrentStreak > reputation.MaxStreak)
                                        {
                                            reputation.MaxStreak = reputation.CurrentStreak;
                                        }
                                    }
                                    else
                                    {
                                        reputation.CurrentStreak = 0;
                                    }
                                    
                                    // 重新计算权重
                                    reputation.CurrentWeight = RecalculateWeight(reputation);
                                }
                            }
                        }
                    }
                    // One save at the end persists all rebuilt counts. An exception anywhere
                    // before this point skips the save and is swallowed by the outer catch.
                    SaveReputation();
                }
            }
            catch (System.Exception)
            {
                // 重建失败时忽略
            }
        }

        /// <summary>
        /// 动态权重算法
        /// </summary>
        private static double RecalculateWeight(SourceReputation reputation)
        {
            // 如果还没有积累到足够样本(至少5次),保持默认1.0倍
            if (reputation == null || reputation.TotalRecommendations < 5) return 1.0;

            // 自动降级规则：累计推荐超过 10 次且命中率低于 15%，且未经用户验证时直接置底
            if (reputation.TotalRecommendations > 10 && reputation.WinRate < 0.15 && !reputation.IsUserVerified)
            {
                // "More than 10" means at least 11 results. With 10 or fewer results, a low hit
                // rate still goes through the formula below.
                return 0.0; // 强制拦截赔本线路
            }

            // 基础权重：命中率 40% 为基准，每偏离10%贡献 0.3
            double baseWeight = (reputation.WinRate - 0.4) * 3.0; // 40%时为0.0, 50%时为0.3, 60%时为0.6
            // Clamping the base to the range −0.9 to 1.5 makes it saturate at a WinRate of 0.1 and
            // below, or 0.9 and above. For example, WinRate 0.55 with a streak of 2 gives base
            // 0.45, bonus 0.2 and final 1.65.
            baseWeight = Math.Max(-0.9, Math.Min(1.5, baseWeight)); // 限制范围

            // 连胜加成 (增加策略权重)
            double streakBonus = Math.Min(0.5, reputation.CurrentStreak * 0.1); // 连胜奖励

            // 计算最终倍数
            double finalWeight = 1.0 + baseWeight + streakBonus;

            // 低命中率惩罚 (降低策略权重)
            if (reputation.WinRate < 0.3)
            {
                // With WinRate 0.25, streak 0 and 8 results, the base is −0.45 and the final value
                // 0.55, halved to 0.275. WinRate 0 with no streak clamps the base to −0.9, giving
                // 0.1 halved to 0.05. A base of 1.5 plus the full bonus of 0.5 reaches the 3.0 cap
                // exactly.
                finalWeight *= 0.5; // 命中率低于30%大幅降级
            }

            // 硬性限制 (0.0 ~ 3.0倍)
            return Math.Max(0.0, Math.Min(3.0, finalWeight));
        }
    }
}
