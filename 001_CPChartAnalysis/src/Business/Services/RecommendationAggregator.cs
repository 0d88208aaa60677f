/*
 * Collects number recommendations from many analysis modules into one shared AggregatedStatistics
 * object and derives weighted per-number rankings and frequency tables from them. Each Add* method
 * builds an AggregatedRecommendation and, except AddSystemTopRecommendation, sends it through
 * AddOrUpdateRecommendation. That method keeps at most one entry per source key, then either marks
 * the batch as pending or starts a debounced refresh. UpdateStatistics takes a snapshot under
 * _lock, scores it outside the lock with CalculateStatisticsInternal, swaps in the new object and
 * raises StatisticsUpdated. Every read or write of the live recommendation list goes through the
 * single _lock monitor, which is reentrant, so locked methods may call each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using CP_ChartAnalysis.Models;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.GarravanDialog.Business;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 建议汇聚器 - 汇总各模块推荐并动态计算统计数据
    /// </summary>
    public class RecommendationAggregator
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the single instance once, on first
        /// access to Instance, even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<RecommendationAggregator> _lazy = new Lazy<RecommendationAggregator>(() => new RecommendationAggregator());
        public static RecommendationAggregator Instance => _lazy.Value;

        /// <summary>
        /// Guards _currentStatistics, its Recommendations list, the two batch flags and the
        /// _statsUpdateCts swap. Monitor locks are reentrant, so methods that already hold it can
        /// call AddOrUpdateRecommendation or UpdateStatistics without deadlocking.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Replaced as a whole by UpdateStatistics and Clear rather than rebuilt in place, so a
        /// reference taken earlier keeps pointing at the older object.
        /// </summary>
        private AggregatedStatistics _currentStatistics;
        /// <summary>
        /// Belongs to the debounce timer that is waiting now; ScheduleStatisticsUpdate cancels it
        /// and installs a fresh one on each call.
        /// </summary>
        private CancellationTokenSource _statsUpdateCts;
        /// <summary>
        /// Quiet period for the debounce. With adds at 0 ms, 100 ms and 200 ms, the first two
        /// timers are cancelled and one refresh runs at about 580 ms.
        /// </summary>
        private readonly TimeSpan _statsDebounceDelay = TimeSpan.FromMilliseconds(380);
        /// <summary>
        /// A plain flag, not a nesting counter, so the first EndBatchUpdate ends the batch even if
        /// BeginBatchUpdate was called twice.
        /// </summary>
        private bool _isBatchUpdating;
        /// <summary>
        /// Set by AddOrUpdateRecommendation during a batch so that EndBatchUpdate refreshes only
        /// when something was stored.
        /// </summary>
        private bool _hasPendingUpdates;
        
        /// <summary>
        /// Returns the live object without locking or copying; GetCurrentStatistics returns copies
        /// of the containers taken under the lock instead.
        /// </summary>
        public AggregatedStatistics CurrentStatistics => _currentStatistics;

        /// <summary>
        /// Raised at the end of UpdateStatistics on the calling thread, which is a thread-pool
        /// thread when the refresh comes from the debounce timer.
        /// </summary>
        public event EventHandler StatisticsUpdated;

        /// <summary>
        /// Private so that the only instance is the one created through Instance.
        /// </summary>
        private RecommendationAggregator()
        {
            _currentStatistics = new AggregatedStatistics();
        }

        /// <summary>
        /// Starts a batch: adds still store their data, but neither a debounced nor an immediate
        /// refresh runs until EndBatchUpdate. The pending flag is reset here, so only adds inside
        /// this batch count.
        /// </summary>
        public void BeginBatchUpdate()
        {
            lock (_lock)
            {
                _isBatchUpdating = true;
                _hasPendingUpdates = false;
            }
        }

        /// <summary>
        /// The flags are read and cleared under the lock, but the refresh runs after the lock is
        /// released. It runs at once with no debounce delay, and only if at least one add happened
        /// during the batch.
        /// </summary>
        public void EndBatchUpdate()
        {
            bool needsUpdate = false;
            lock (_lock)
            {
                _isBatchUpdating = false;
                if (_hasPendingUpdates)
                {
                    needsUpdate = true;
                    _hasPendingUpdates = false;
                }
            }
            
            if (needsUpdate)
            {
                UpdateStatistics();
            }
        }

        /// <summary>
        /// Central entry for one recommendation. It fills SourceId from SourceModule when empty,
        /// attaches the reputation weight, drops stale or off-issue data, replaces any entry with
        /// the same source key, then defers or schedules a refresh. Rejected recommendations return
        /// silently with no refresh.
        /// </summary>
        public void AddOrUpdateRecommendation(AggregatedRecommendation recommendation)
        {
            lock (_lock)
            {
                // 确保 SourceId 不为空
                if (string.IsNullOrEmpty(recommendation.SourceId))
                {
                    // From here on SourceId is the replacement key, so a caller that sets no
                    // SourceId gets one slot per module name and each call replaces the previous
                    // entry of that module.
                    recommendation.SourceId = recommendation.SourceModule;
                }

                // 通过 SourceId 动态查询最新权重
                var reputation = SourceReputationService.Instance.GetOrInitReputation(recommendation.SourceId, recommendation.SourceModule);
                // The weight lookup runs before the filters below, so GetOrInitReputation is
                // called even for recommendations that are then rejected. A missing reputation
                // gives 1.0. Next, anything whose Timestamp is more than five minutes before now
                // is discarded.
                recommendation.Weight = reputation?.CurrentWeight ?? 1.0;

                // 过滤过期数据（超过5分钟）
                if (recommendation.Timestamp < DateTime.Now.AddMinutes(-5)) return;

                // [V6.1严格同步] 过滤非当前期号数据
                string currentIssue = GlobalDataManager.GetNextIssueNumber(true);
                // An empty Issue passes this check; only a non-empty issue that differs from the
                // next issue number from GlobalDataManager is rejected.
                if (!string.IsNullOrEmpty(recommendation.Issue) && recommendation.Issue != currentIssue)
                {
                    return;
                }

                // 移除同模块旧数据
                var existingSameModule = _currentStatistics.Recommendations.FirstOrDefault(r => r.SourceModule == recommendation.SourceModule && (string.IsNullOrEmpty(r.SourceId) ? r.SourceModule : r.SourceId) == recommendation.SourceId);
                // The existing entry matches when its module is the same and its effective id (its
                // SourceId, or its module when that is empty) equals the new SourceId. Entries of
                // the same module with different ids, such as adv_synergy_7 and adv_synergy_12,
                // are therefore kept side by side.
                if (existingSameModule != null)
                {
                    _currentStatistics.Recommendations.Remove(existingSameModule);
                }

                // 添加新数据
                _currentStatistics.Recommendations.Add(recommendation);
                
                // 如果正在批量更新，推迟统计刷新；否则自动触发
                if (_isBatchUpdating)
                {
                    // The recommendation is already in the list; only the refresh is deferred to
                    // EndBatchUpdate.
                    _hasPendingUpdates = true;
                    return;
                }
                
                // 采用防抖策略定时统一刷新，避免并发封包时反复复杂重算
                ScheduleStatisticsUpdate();
            }
        }

        /// <summary>
        /// 清空全部推荐数据并立刻推送空统计结果（面板订阅 UpdateStatistics）。
        /// 用于「系统推荐全部重提取」：先清再按重提顺序稳定填充。
        /// </summary>
        public void ClearRecommendations()
        {
            lock (_lock)
            {
                _currentStatistics.Recommendations.Clear();
                _currentStatistics.RefreshStatistics();
                UpdateStatistics();
            }
        }

        /// <summary>
        /// Restarts the debounce timer: the previous token source is cancelled and disposed, and a
        /// new delayed task runs UpdateStatistics only if no later call cancels it first.
        /// </summary>
        private void ScheduleStatisticsUpdate()
        {
            CancellationTokenSource oldCts;
            CancellationToken token;

            lock (_lock)
            {
                // The swap happens under the lock so two concurrent callers each cancel a
                // different old source and never dispose the same one twice.
                oldCts = _statsUpdateCts;
                _statsUpdateCts = new CancellationTokenSource();
            }

            if (oldCts != null)
            {
                // Cancel can throw when a registered callback throws; that is ignored because the
                // old timer only needs to stop.
                try { oldCts.Cancel(); } catch { }
                oldCts.Dispose();
            }

            // The token is read again under the lock, so if another call has swapped the source in
            // the meantime, this task waits on the newer token.
            lock (_lock)
            {
                token = _statsUpdateCts?.Token ?? CancellationToken.None;
            }

            // Passing the token to Task.Run as well means a timer that is cancelled before it
            // starts is never run at all.
            Task.Run(async () =>
            {
                try
                {
                    // Task.Delay throws TaskCanceledException when a newer call cancels the token;
                    // the catch below treats that as a normal outcome.
                    await Task.Delay(_statsDebounceDelay, token).ConfigureAwait(false);
                    // Covers cancellation that arrives just as the delay finishes, so a superseded
                    // timer does not refresh.
                    if (token.IsCancellationRequested) return;
                    UpdateStatistics();
                }
                catch (TaskCanceledException)
                {
                    /* 被新请求取消时忽略 */
                }
            }, token);
        }

        /// <summary>
        /// 添加大乐透共鸣发现强推荐 (V6.1 新增)
        /// </summary>
        public void AddRoadmapResonanceRecommendation(List<int> numbers, double resonancePower, string description)
        {
            // A NaN or infinite power becomes 0, which the clamp below turns into the minimum
            // confidence of 0.5.
            double pow = double.IsFinite(resonancePower) ? resonancePower : 0.0;
            // Confidence is power divided by 5, clamped to 0.5–0.95: power 3.0 gives 0.6 and power
            // 10 gives 0.95. The fixed SourceId makes each call replace the previous one, and the
            // current Timestamp lets it pass the five-minute check.
            var rec = new AggregatedRecommendation
            {
                SourceModule = "量子板路-共鸣发现",
                SourceId = "RoadmapQuantum",
                RecommendedNumbers = new List<int>(numbers ?? new List<int>()),
                Confidence = Math.Clamp(pow / 5.0, 0.5, 0.95),
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true),
                Timestamp = DateTime.Now
            };
            // A null numbers list has already become an empty list, so an empty recommendation can
            // still be stored and replace the earlier one.
            AddOrUpdateRecommendation(rec);
        }
        /// <summary>
        /// 兼容旧调用：等同于 AddOrUpdateRecommendation（供 V4 LogicBoardModule 等使用）
        /// </summary>
        public void Add(AggregatedRecommendation recommendation)
        {
            // Same behaviour as AddOrUpdateRecommendation.
            AddOrUpdateRecommendation(recommendation);
        }

        /// <summary>
        /// No SourceId is set, so every call replaces the single slot of this module.
        /// </summary>
        public void AddAdvancedAnalysisRecommendation(List<int> numbers, double confidence, string description)
        {
            // The numbers list is copied, so later changes to the caller's list do not reach the
            // stored recommendation. Zodiac names are then derived from each number, with empty
            // names dropped and duplicates removed.
            var rec = new AggregatedRecommendation
            {
                SourceModule = "高级分析",
                RecommendedNumbers = new List<int>(numbers ?? new List<int>()),
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            
            // 自动计算生肖 (xy2 核心接口)
            rec.RecommendedZodiacs = (rec.RecommendedNumbers ?? new List<int>())
                .Select(n => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(n)))
                .Where(z => !string.IsNullOrEmpty(z))
                .Distinct()
                .ToList();
                
            // Issue is set to the current next issue here, so only the five-minute timestamp check
            // can reject it.
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 添加或更新高级分析报告中的建议 (坐标系、谐振、规律、导师评分)
        /// 10月10日 统一入口：直接把报告数据灌入 RecommendationAggregator
        /// </summary>
        public void AddAdvancedAnalyticsReport(CP_ChartAnalysis.Business.Models.AdvancedAnalyticsReport report)
        {
            // Takes one report and spreads it over several sources: logs, ghost and juvenile ball
            // markers, axial synergies and high-confidence axial patterns. Each becomes its own
            // recommendation.
            if (report == null) return;

            // ✅ 锁内拷贝日志列表（reference copy，不共享列表对象）
            lock (_lock)
            {
                // An empty or null log list leaves the logs from the previous report in place
                // instead of clearing them.
                if (report.LogMessages != null && report.LogMessages.Any())
                {
                    _currentStatistics.AdvancedLogs = report.LogMessages.ToList();
                }
            }

            // 1. 处理球类型标记 (幽灵邻值 / 幼龄)
            if (report.BallMarkers == null)
            {
                // A report without ball markers stops here, so its synergies and patterns are
                // skipped too.
                return;
            }

            // Collects the keys of markers tagged Ghost; the fixed SourceId adv_ghost makes this
            // entry replace the previous report's ghost entry.
            var ghosts = report.BallMarkers
                .Where(kv => kv.Value == CP_ChartAnalysis.Business.Models.BallType.Ghost)
                .Select(kv => kv.Key)
                .ToList();

            if (ghosts.Any())
            {
                // Confidence is fixed at 0.82, and the list built above is stored directly.
                AddOrUpdateRecommendation(new AggregatedRecommendation
                {
                    SourceModule = "高级分析-幽灵追踪",
                    SourceId = "adv_ghost",
                    RecommendedNumbers = ghosts,
                    Confidence = 0.82,
                    Description = $"检出{ghosts.Count}个幽灵邻值特征球",
                    Issue = report.IssueNumber
                });
            }

            var juveniles = report.BallMarkers
                .Where(kv => kv.Value == CP_ChartAnalysis.Business.Models.BallType.Juvenile)
                .Select(kv => kv.Key)
                .ToList();

            if (juveniles.Any())
            {
                // Same scheme as the ghost entry, with SourceId adv_juvenile and a fixed
                // confidence of 0.75.
                AddOrUpdateRecommendation(new AggregatedRecommendation
                {
                    SourceModule = "高级分析-幼龄热点",
                    SourceId = "adv_juvenile",
                    RecommendedNumbers = juveniles,
                    Confidence = 0.75,
                    Description = $"检出{juveniles.Count}个异常活跃幼龄球",
                    Issue = report.IssueNumber
                });
            }

            // 2. 处理逻辑谐振 (Strong / DualRule)
            if (report.AxialSynergies != null && report.AxialSynergies.Any())
            {
                lock (_lock)
                {
                    // Each synergy has its own SourceId, so old synergies would otherwise stay
                    // when a value is no longer predicted; the whole module is cleared before
                    // re-adding. Only this clear is inside the lock, so the clear and the adds
                    // that follow are separate locked steps.
                    _currentStatistics.Recommendations.RemoveAll(r => r.SourceModule == "高级分析-逻辑谐振");
                }
                // Adding in descending confidence order leaves the highest-confidence synergy
                // first in the live list.
                foreach (var synergy in report.AxialSynergies.OrderByDescending(s => s.CombinedConfidence))
                {
                    AddOrUpdateRecommendation(new AggregatedRecommendation
                    {
                        SourceModule = "高级分析-逻辑谐振",
                        SourceId = $"adv_synergy_{synergy.PredictedValue}",
                        RecommendedNumbers = new List<int> { synergy.PredictedValue },
                        Confidence = synergy.CombinedConfidence,
                        Description = $"[{synergy.StrengthLevel}] {string.Join(" + ", synergy.RuleNames)}",
                        Issue = report.IssueNumber
                    });
                }
            }

            // 3. 处理规律评分 (导师评分, 置信度>85%)
            if (report.AxialPatterns != null)
            {
                // Keeps patterns with confidence of at least 0.85 and a predicted value between 1
                // and 49; all others are ignored without a trace.
                var highConfidencePatterns = report.AxialPatterns
                    .Where(p => p.Confidence >= 0.85 && p.NextPredictedValue >= 1 && p.NextPredictedValue <= 49)
                    .ToList();

                if (highConfidencePatterns.Any())
                {
                    lock (_lock)
                    {
                        // Clears only the modules named after metrics that have a passing pattern
                        // in this report; entries for other metrics stay in place.
                        _currentStatistics.Recommendations.RemoveAll(r => highConfidencePatterns.Any(p => r.SourceModule == $"分析-{p.MetricName}"));
                    }
                    foreach (var pattern in highConfidencePatterns)
                    {
                        // Confidence is scaled by 0.9, so a 0.9 pattern is stored as 0.81. The
                        // SourceId includes the pattern name and value, so several patterns of one
                        // metric coexist.
                        AddOrUpdateRecommendation(new AggregatedRecommendation
                        {
                            SourceModule = $"分析-{pattern.MetricName}",
                            SourceId = $"adv_pattern_{pattern.Name}_{pattern.NextPredictedValue}",
                            RecommendedNumbers = new List<int> { (int)pattern.NextPredictedValue },
                            Confidence = pattern.Confidence * 0.9,
                            Description = $"{pattern.Name}: {pattern.Description}",
                            Issue = report.IssueNumber
                        });
                    }
                }
            }
        }

        /// <summary>
        /// 添加智能战神建议
        /// </summary>
        public void AddSmartRecommendation(List<int> numbers, List<string> zodiacs, double confidence, string description)
        {
            // No SourceId is set, so each call replaces the single slot of this module. Input
            // lists are copied, and null lists become empty ones.
            var rec = new AggregatedRecommendation
            {
                SourceModule = "推荐分析",
                RecommendedNumbers = new List<int>(numbers ?? new List<int>()),
                RecommendedZodiacs = new List<string>(zodiacs ?? new List<string>()),
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            
            // 如果没有提供号码但有生肖，自动反推号码
            if (rec.RecommendedNumbers == null || rec.RecommendedNumbers.Count == 0)
            {
                if (rec.RecommendedZodiacs != null && rec.RecommendedZodiacs.Count > 0)
                {
                    // Used only when no numbers were given: each zodiac expands to all of its
                    // numbers, sorted and without duplicates.
                    rec.RecommendedNumbers = ConvertZodiacsToNumbers(rec.RecommendedZodiacs);
                }
            }
                
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 按指定模块名写入本地路径推荐（与 <see cref="AddSmartRecommendation"/> 一致，避免固化为「推荐分析」）。
        /// </summary>
        public void AddSmartRecommendationRaw(string sourceModule, List<int> numbers, List<string> zodiacs, double confidence, string description)
        {
            // Null, empty or whitespace names fall back to the same default module that
            // AddSmartRecommendation uses.
            if (string.IsNullOrWhiteSpace(sourceModule))
            {
                sourceModule = "推荐分析";
            }

            var rec = new AggregatedRecommendation
            {
                SourceModule = sourceModule,
                RecommendedNumbers = new List<int>(numbers ?? new List<int>()),
                RecommendedZodiacs = new List<string>(zodiacs ?? new List<string>()),
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };

            // Unlike AddSmartRecommendation, this never derives numbers from zodiacs, so a
            // zodiac-only call stores an empty number list.
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 将生肖列表转换为号码列表
        /// </summary>
        private List<int> ConvertZodiacsToNumbers(List<string> zodiacs)
        {
            // Unknown names add nothing, and null input returns an empty list, so callers always
            // get a list back.
            List<int> numbers = new List<int>();
            if (zodiacs == null) return numbers;

            foreach (var z in zodiacs)
            {
                // Only positive ids are looked up; any name GetZodiacId does not accept is
                // skipped.
                int zodiacId = XyAttributeCalculator.GetZodiacId(z);
                if (zodiacId > 0)
                {
                    var nums = XyAttributeCalculator.GetZodiacNumbers(zodiacId);
                    if (nums != null && nums.Count > 0)
                    {
                        numbers.AddRange(nums);
                    }
                }
            }
            // Duplicates across zodiacs are removed and the result is sorted ascending.
            return numbers.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// 添加规律统计建议
        /// </summary>
        public void AddPatternRecommendation(List<int> numbers, double confidence, string description)
        {
            // The caller's list is stored as is, not copied, and it must not be null because
            // Select is called on it below.
            var rec = new AggregatedRecommendation
            {
                SourceModule = "规律统计",
                RecommendedNumbers = numbers,
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            
            // Zodiac names come from the numbers in order of first appearance; unlike most other
            // adders this step has no filter for empty names.
            rec.RecommendedZodiacs = numbers.Select(n => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(n))).Distinct().ToList();
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 添加通用建议 (用于 BadgeCoordinator 等非专用场景)
        /// </summary>
        public void AddGenericRecommendation(string sourceName, List<int> numbers, double confidence, string description)
        {
            // A null numbers list becomes an empty one; otherwise the caller's list itself is
            // stored. No SourceId is set, so sourceName is the replacement key.
            var rec = new AggregatedRecommendation
            {
                SourceModule = sourceName,
                RecommendedNumbers = numbers ?? new List<int>(),
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            // Empty zodiac names are dropped and duplicates removed.
            rec.RecommendedZodiacs = rec.RecommendedNumbers.Select(n => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(n))).Where(z => !string.IsNullOrEmpty(z)).Distinct().ToList();
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 添加V6.1平特码推荐
        /// </summary>
        public void AddV61PingtemaRecommendation(List<int> numbers, double confidence, string description)
        {
            // Stores the caller's list directly and derives zodiac names as
            // AddGenericRecommendation does; numbers must not be null.
            var rec = new AggregatedRecommendation
            {
                SourceModule = "V6.1平特码",
                RecommendedNumbers = numbers,
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            rec.RecommendedZodiacs = numbers.Select(n => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(n))).Where(z=>!string.IsNullOrEmpty(z)).Distinct().ToList();
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 添加历史匹配推荐
        /// </summary>
        public void AddHistoryMatchRecommendation(List<int> numbers, double confidence, string description)
        {
            // Same shape as the other fixed-module adders: one slot for this module, filled with
            // the caller's list and its non-empty zodiac names.
            var rec = new AggregatedRecommendation
            {
                SourceModule = "历史匹配",
                RecommendedNumbers = numbers,
                Confidence = confidence,
                Description = description,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            rec.RecommendedZodiacs = numbers.Select(n => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(n))).Where(z => !string.IsNullOrEmpty(z)).Distinct().ToList();
            AddOrUpdateRecommendation(rec);
        }

        /// <summary>
        /// 添加全景版路推荐
        /// </summary>
        public void AddQuantumPathRecommendation(List<int> numbers, double confidence, string description, string sourceSuffix = null)
        {
            // The lock is taken here and again inside AddOrUpdateRecommendation; this works
            // because the monitor is reentrant.
            lock (_lock)
            {
                // Each distinct suffix makes a separate module name and thus a separate slot. For
                // example, suffix "A" gives "全景版路 - A", and no suffix gives plain "全景版路".
                string mod = "全景版路";
                if (!string.IsNullOrEmpty(sourceSuffix))
                {
                    mod += " - " + sourceSuffix;
                }

                var rec = new AggregatedRecommendation
                {
                    SourceModule = mod,
                    RecommendedNumbers = new List<int>(numbers ?? new List<int>()),
                    Confidence = confidence,
                    Description = description,
                    Issue = GlobalDataManager.GetNextIssueNumber(true)
                };
                rec.RecommendedZodiacs = rec.RecommendedNumbers.Select(n => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(n))).Where(z => !string.IsNullOrEmpty(z)).Distinct().ToList();
                AddOrUpdateRecommendation(rec);
            }
        }

        /// <summary>
        /// 添加系统推荐
        /// </summary>
        public void AddSystemTopRecommendation(List<string> predictions, string description)
        {
            // Writes directly to the list instead of going through AddOrUpdateRecommendation. It
            // therefore skips the reputation weight, the timestamp and issue filters and batch
            // deferral, and refreshes at once instead of after the debounce.
            if (predictions == null || predictions.Count == 0) return;

            lock (_lock)
            {
                List<int> numbers = new List<int>();
                List<string> zodiacs = new List<string>();

                foreach (var p in predictions)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    // Tokens starting with A or B carry a zodiac after the first character. For
                    // example, "A鼠" records 鼠 and all numbers of that zodiac.
                    if (p.StartsWith("A") || p.StartsWith("B"))
                    {
                        // Only the first character is dropped, so "AB鼠" would keep "B鼠" as the
                        // zodiac text.
                        string zStr = p.Substring(1);
                        zodiacs.Add(zStr);
                        numbers.AddRange(ConvertZodiacsToNumbers(new List<string> { zStr }));
                    }
                    else if (p.StartsWith("T"))
                    {
                        // Every T in the token is removed before parsing, so "T12" gives 12 and
                        // its zodiac name. Tokens that do not parse are dropped.
                        if (int.TryParse(p.Replace("T", ""), out int n))
                        {
                            numbers.Add(n);
                            zodiacs.Add(GetZodiacNameOfNumber(n));
                        }
                    }
                    else
                    {
                        // A plain integer such as "07" becomes the number 7. Anything else falls
                        // through to the zodiac branch below.
                        if (int.TryParse(p, out int n))
                        {
                            numbers.Add(n);
                            zodiacs.Add(GetZodiacNameOfNumber(n));
                        }
                        else
                        {
                            // 直接像 "鼠蛇羊"
                            zodiacs.Add(p);
                            // The whole token is passed as one zodiac name; it yields numbers only
                            // if GetZodiacId accepts that exact text.
                            numbers.AddRange(ConvertZodiacsToNumbers(new List<string> { p }));
                        }
                    }
                }

                var rec = new AggregatedRecommendation
                {
                    SourceModule = "系统推荐",
                    RecommendedNumbers = numbers.Distinct().OrderBy(n => n).ToList(),
                    RecommendedZodiacs = zodiacs.Distinct().ToList(),
                    Confidence = 0.95,
                    Description = description,
                    Issue = GlobalDataManager.GetNextIssueNumber(true)
                };

                // Removes every entry of this module, not just one, so the list keeps at most one
                // system recommendation.
                _currentStatistics.Recommendations.RemoveAll(r => r.SourceModule == "系统推荐");
                _currentStatistics.Recommendations.Add(rec);
                // Runs synchronously while still holding the lock, so StatisticsUpdated handlers
                // run inside it.
                UpdateStatistics();
            }
        }

        /// <summary>
        /// 智能文本导入 - 解析并更新统计
        /// </summary>
        public void AddTextRecommendation(string text, string sourceName = "文本导入")
        {
            // Null or blank text is ignored, with no refresh.
            if (string.IsNullOrWhiteSpace(text)) return;

            // Everything the parser returns is merged into one set, so a number reached both as a
            // number and through its zodiac counts once.
            var result = SmartTextParser.Instance.Parse(text);
            
            // 将所有解析出的信息转化为号码推荐
            HashSet<int> allNums = new HashSet<int>(result.Numbers);
            
            // 1. 生肖 -> 号码
            if (result.Zodiacs.Any())
            {
                // Zodiacs expand to all of their numbers.
                var zodiacNums = ConvertZodiacsToNumbers(result.Zodiacs);
                foreach(var n in zodiacNums) allNums.Add(n);
            }
            
            // 2. 波色 -> 号码
            if (result.Waves.Any())
            {
                // Each named wave colour adds every number in 1–49 that has that colour.
                var waveNums = ConvertWavesToNumbers(result.Waves);
                foreach(var n in waveNums) allNums.Add(n);
            }
            
            // 3. 五行 -> 号码
            if (result.Wuxing.Any())
            {
                // Each named element adds every number in 1–49 that has that element.
                var wuxingNums = ConvertWuxingToNumbers(result.Wuxing);
                foreach(var n in wuxingNums) allNums.Add(n);
            }
            
            // Text that yields no numbers at all stores nothing and leaves any earlier entry from
            // this source in place.
            if (!allNums.Any()) return;

            // Numbers are sorted ascending. Parsed numbers are not range-checked here; numbers
            // outside 1–49 are skipped later by CalculateStatisticsInternal. sourceName is the
            // replacement key.
            var rec = new AggregatedRecommendation
            {
                SourceModule = sourceName,
                RecommendedNumbers = allNums.OrderBy(n => n).ToList(),
                RecommendedZodiacs = result.Zodiacs, // 保留原始生肖用于UI显示
                Confidence = 0.85,
                Description = result.CleanedText,
                Issue = GlobalDataManager.GetNextIssueNumber(true)
            };
            
            AddOrUpdateRecommendation(rec);
        }

        private List<int> ConvertWavesToNumbers(List<string> waves)
        {
            // The result can hold duplicates when two entries name the same colour;
            // AddTextRecommendation removes them with its HashSet.
            List<int> nums = new List<int>();
            foreach(var w in waves)
            {
                int colorId = 0;
                // Substring match checked in this order, so a text containing both 红 and 蓝 maps
                // only to id 1.
                if (w.Contains("红")) colorId = 1;
                else if (w.Contains("蓝")) colorId = 2;
                else if (w.Contains("绿")) colorId = 3;
                
                // Entries with no known colour word add nothing.
                if (colorId > 0)
                {
                    for(int i=1; i<=49; i++)
                    {
                        if (GetColorOfNumber(i) == colorId) nums.Add(i);
                    }
                }
            }
            return nums;
        }

        private List<int> ConvertWuxingToNumbers(List<string> wuxingList)
        {
            List<int> nums = new List<int>();
            foreach(var w in wuxingList)
            {
                // Unlike the wave match this is an exact comparison, so "金" maps to 1 but "金木"
                // maps to nothing.
                int wuxingId = -1;
                if (w == "金") wuxingId = 1;
                else if (w == "木") wuxingId = 2;
                else if (w == "水") wuxingId = 3;
                else if (w == "火") wuxingId = 4;
                else if (w == "土") wuxingId = 5;
                
                // The ids 1–5 match the wuxingId values in this method and the indexes of the
                // names array in GetWuxingName.
                if (wuxingId > 0)
                {
                    for(int i=1; i<=49; i++)
                    {
                        if (GetWuxingOfNumber(i) == wuxingId) nums.Add(i);
                    }
                }
            }
            return nums;
        }
        
        /// <summary>
        /// Returns an empty string instead of throwing, both when the zodiac id is outside 1–12 and
        /// when the calculator throws.
        /// </summary>
        private string GetZodiacNameOfNumber(int num)
        {
            try
            {
                int zId = XyAttributeCalculator.GetZodiacOfNumber(num);
                // The id is range-checked first so GetZodiacName is only called with 1–12.
                return zId >= 1 && zId <= 12 ? XyAttributeCalculator.GetZodiacName(zId) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Recomputes all derived statistics from a snapshot of the list. The slow scoring runs
        /// without holding the lock, so adds can continue meanwhile. Callers include the debounce
        /// timer, EndBatchUpdate and the methods that change the list directly.
        /// </summary>
        public void UpdateStatistics()
        {
            // 1. 获取统计数据 (使用锁保证读取一致性)
            List<AggregatedRecommendation> currentRecs;
            lock (_lock)
            {
                // Shallow copy: the list is new, but the recommendation objects are shared with
                // the live list.
                currentRecs = new List<AggregatedRecommendation>(_currentStatistics.Recommendations);
            }

            // 2. 从引擎获取源模块表现 (无锁)
            string lotteryType = GlobalDataManager.CurrentLotteryType ?? "Valrelia5Min";
            // The lottery type defaults when GlobalDataManager has none; performance is looked up
            // outside the lock.
            var sourcePerformance = RecommendationSourceMonitor.Instance.CalculateAllSourcesPerformance(lotteryType);

            // 3. 执行计算逻辑 (CPU密集型，无锁)
            var stats = CalculateStatisticsInternal(currentRecs, sourcePerformance);

            // 4. 更新引用 (使用锁保证原子替换)
            bool changedSinceSnapshot = false;
            lock (_lock)
            {
                // The whole statistics object is replaced rather than changed in place, so readers
                // that took the old reference keep a consistent set. If the live list changed
                // between the snapshot and this swap, its current contents are carried over and
                // another refresh is scheduled.
                stats.AdvancedLogs = _currentStatistics.AdvancedLogs;
                // The live list is compared element by element, in order, with the snapshot that
                // was scored. Any add, removal or reordering since then makes the new object take
                // the current list and schedules another debounced pass, so that list also gets
                // scored.
                if (!_currentStatistics.Recommendations.SequenceEqual(currentRecs))
                {
                    stats.Recommendations = _currentStatistics.Recommendations.ToList();
                    changedSinceSnapshot = true;
                }
                _currentStatistics = stats;
            }

            if (changedSinceSnapshot)
            {
                ScheduleStatisticsUpdate();
            }

            // Raised outside the lock, after the new object is in place, so handlers that read
            // CurrentStatistics see the new result.
            StatisticsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pure scoring with no change to shared state. It produces per-number weighted scores, the
        /// top 20 numbers and frequency tables from the given recommendations. SimulateAggregation
        /// reuses it for backtests.
        /// </summary>
        private AggregatedStatistics CalculateStatisticsInternal(List<AggregatedRecommendation> recommendations, Dictionary<string, Business.Models.SourcePerformance> sourcePerformance)
        {
            // 拷贝 recommendations 以防止 Collection modified 异常
            var safeRecommendations = new List<AggregatedRecommendation>(recommendations);

            // The new object gets its own copy of the list, so later changes to the live list do
            // not alter this result.
            var stats = new AggregatedStatistics { Recommendations = safeRecommendations };
            
            // 1. 计算各模块间的相关性 (用于冲突处理/权重增强)
            var sources = safeRecommendations.Select(r => r.SourceModule).ToList();
            // For each module with performance data, stores its highest similarity to any other
            // module in this batch. Modules without data get no entry and are never penalised.
            var sourceSimilarity = new Dictionary<string, double>(); 
            
            // Duplicate module names in the list repeat this work but give the same value for that
            // name.
            foreach (var s1 in sources)
            {
                // Pairs where either side lacks performance data are skipped, and a module is
                // never compared with itself.
                if (!sourcePerformance.ContainsKey(s1)) continue;
                double maxSim = 0;
                foreach (var s2 in sources)
                {
                    if (s1 == s2 || !sourcePerformance.ContainsKey(s2)) continue;
                    double sim = RecommendationSourceMonitor.Instance.CalculateSourceSimilarity(sourcePerformance[s1], sourcePerformance[s2]);
                    maxSim = Math.Max(maxSim, sim);
                }
                // A module whose only peers lack data keeps a maximum of 0.
                sourceSimilarity[s1] = maxSim;
            }

            // 2. 核心计算逻辑：识别命中
            var numberScores = new Dictionary<int, NumberScoreAccumulator>();
            
            // One pass over the recommendations: the source's weight is found once per
            // recommendation, then every number in it gets that weight.
            foreach (var rec in safeRecommendations)
            {
                // 区分验证模块与广告模块
                // 验证模块（亲自验证过）：reputation.IsUserVerified == true
                // 广告模块（随便收集别人分析结果的）：reputation.IsUserVerified == false -> 降权
                bool isVerified = false;
                // The lookup uses SourceModule as both id and module. Any exception leaves the
                // source marked unverified, which costs it the 0.15 factor below.
                try
                {
                    var reputation = Services.SourceReputationService.Instance.GetOrInitReputation(rec.SourceModule, rec.SourceModule);
                    isVerified = reputation != null && reputation.IsUserVerified;
                }
                catch { }

                // 基础置信度因子：验证模块 1.0，非验证广告模块降权至极低值
                double verificationFactor = 1.0;
                double weight = 1.0;
                double sim = 1.0;

                // With reinforcement off, the weight stays 1.0 before the verification factor is
                // applied.
                if (ConfigService.Instance.EnableWeightReinforcement)
                {
                    // 智能权重计算
                    weight = CalculateSourceWeight(rec.SourceModule, sourcePerformance);
                    
                    // 冲突处理：如果不同来源推荐了相似的号码组合（由正常模块产生），降低共振权重
                    if (sourceSimilarity.ContainsKey(rec.SourceModule) && sourceSimilarity[rec.SourceModule] > 0.7)
                    {
                        // Only similarity above 0.7 is penalised, and the penalty is linear: a
                        // similarity of 0.9 gives 1 − 0.2 × 0.5 = 0.9, and 1.0 gives 0.85.
                        sim = 1.0 - (sourceSimilarity[rec.SourceModule] - 0.7) * 0.5;
                    }
                    weight *= sim;
                }

                // Applied whether or not reinforcement is on, so an unverified source counts 0.15
                // times its weight and is never dropped completely.
                if (!isVerified)
                {
                    // 广告模块/无验证的来源：极低权重（0.15 倍衰减），但不完全丢弃
                    verificationFactor = 0.15;
                    weight *= verificationFactor;
                }

                // A number repeated inside one recommendation is counted once for each time it
                // appears.
                foreach (var num in rec.RecommendedNumbers)
                {
                    // Numbers outside 1–49 are ignored here and in the frequency tables.
                    if (num < 1 || num > 49) continue;

                    if (!numberScores.ContainsKey(num))
                        numberScores[num] = new NumberScoreAccumulator();

                    var acc = numberScores[num];
                    acc.RawCount++;
                    // WeightedScore adds up the weights and ConfidenceSum adds up confidence ×
                    // weight; together they give the weighted mean confidence below.
                    acc.WeightedScore += weight;
                    acc.ConfidenceSum += rec.Confidence * weight;
                    // Each counted number gets its own contribution entry, so SourceDetails lists
                    // every source that named it.
                    acc.Sources.Add(new SourceContribution
                    {
                        SourceName = rec.SourceModule,
                        Weight = weight,
                        Confidence = rec.Confidence,
                        Contribution = weight * rec.Confidence
                    });

                    // 同步更新分类频率
                    UpdateFrequencies(stats, num);
                }
            }

            // 3. 转换为 NumberStatistics 并排序
            stats.TopRecommendations = numberScores.Select(kvp =>
            {
                // Turns each accumulated number into a row for the UI; after this, rows are sorted
                // by FinalScore and only the top 20 are kept.
                int number = kvp.Key;
                var acc = kvp.Value;
                
                // Weighted mean confidence. For example, weight 1.0 at 0.8 and weight 0.15 at 0.95
                // give 0.9425 / 1.15 ≈ 0.82; a total weight of zero gives 0.
                double avgConf = acc.WeightedScore > 0 ? acc.ConfidenceSum / acc.WeightedScore : 0;
                // WeightedScore × weighted mean confidence equals ConfidenceSum whenever the total
                // weight is positive, so the example above scores 0.9425.
                double finalScore = acc.WeightedScore * avgConf;
                
                // 异常检测逻辑
                bool isAnomalous = acc.RawCount == 1 && stats.Recommendations.Count >= 3;

                // Percentage is the share of recommendations that named the number: 2 of 4 gives
                // 50. Because repeats count, it can exceed 100. A number is flagged anomalous when
                // exactly one mention exists among three or more recommendations.
                return new NumberStatistics
                {
                    Number = number,
                    Count = acc.RawCount,
                    Percentage = (double)acc.RawCount / stats.Recommendations.Count * 100,
                    ZodiacName = XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(number)),
                    ColorName = GetColorName(number),
                    WuxingName = GetWuxingName(number),
                    RoadName = (number % 3).ToString() + "路",
                    WeightedScore = acc.WeightedScore,
                    AverageConfidence = avgConf,
                    FinalScore = finalScore,
                    IsAnomalous = isAnomalous,
                    SourceDetails = acc.Sources
                };
            })
            .OrderByDescending(r => r.FinalScore)
            .Take(20)
            .ToList();

            // Frequency tables count raw mentions and ignore weights, so unverified sources raise
            // them as much as verified ones.
            return stats;
        }

        /// <summary>
        /// Adds one mention of num to the number table and to its zodiac, colour, element and road
        /// tables, each starting at zero when the key is new.
        /// </summary>
        private void UpdateFrequencies(AggregatedStatistics stats, int num)
        {
            // Increments the mention count of this exact number.
            if (!stats.NumberFrequency.ContainsKey(num)) stats.NumberFrequency[num] = 0;
            stats.NumberFrequency[num]++;

            // Numbers without a zodiac name are left out of the zodiac table but still counted in
            // the others.
            var zodiac = XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(num));
            if (!string.IsNullOrEmpty(zodiac))
            {
                if (!stats.ZodiacFrequency.ContainsKey(zodiac)) stats.ZodiacFrequency[zodiac] = 0;
                stats.ZodiacFrequency[zodiac]++;
            }

            // Colour and element names default to "未知", so every number in 1–49 lands in some
            // bucket.
            var color = GetColorName(num);
            if (!stats.ColorFrequency.ContainsKey(color)) stats.ColorFrequency[color] = 0;
            stats.ColorFrequency[color]++;

            var wuxing = GetWuxingName(num);
            if (!stats.WuxingFrequency.ContainsKey(wuxing)) stats.WuxingFrequency[wuxing] = 0;
            stats.WuxingFrequency[wuxing]++;

            // The road is the remainder mod 3, so 7 goes to "1路" and 9 to "0路".
            var road = (num % 3).ToString() + "路";
            if (!stats.RoadFrequency.ContainsKey(road)) stats.RoadFrequency[road] = 0;
            stats.RoadFrequency[road]++;
        }

        /// <summary>
        /// The colour id is cast to WaveColor; any id that is not Green, Blue or Red, including 0
        /// for numbers outside 1–49, maps to "未知".
        /// </summary>
        private string GetColorName(int num) => ((CP_ChartAnalysis.Business.Models.WaveColor)GetColorOfNumber(num)) switch
        {
            CP_ChartAnalysis.Business.Models.WaveColor.Green => "绿波",
            CP_ChartAnalysis.Business.Models.WaveColor.Blue => "蓝波",
            CP_ChartAnalysis.Business.Models.WaveColor.Red => "红波",
            _ => "未知"
        };
        /// <summary>
        /// Index 0 and any id outside 0–5 give "未知"; ids 1–5 index the names array directly.
        /// </summary>
        private string GetWuxingName(int num)
        {
            int wx = GetWuxingOfNumber(num);
            // The order of this array must stay in line with the ids used in
            // ConvertWuxingToNumbers.
            string[] wxNames = { "未知", "金", "木", "水", "火", "土" };
            return (wx >= 0 && wx <= 5) ? wxNames[wx] : "未知";
        }

        /// <summary>
        /// Backtest helper: builds one recommendation per history row with a fixed confidence of
        /// 0.8 and scores them with the given lottery type. It never reads or changes the live
        /// statistics, so it takes no lock.
        /// </summary>
        public AggregatedStatistics SimulateAggregation(List<CP_ChartAnalysis.Business.Models.CardPrediction> history, string lotteryType)
        {
            var mockRecs = new List<AggregatedRecommendation>();
            
            foreach (var pred in history)
            {
                // Numbers are split on commas and spaces; a null string gives an empty list, and
                // any piece that is not an integer makes int.Parse throw FormatException.
                var nums = pred.PredictedNumbers?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)?.Select(s => int.Parse(s))?.ToList() ?? new List<int>();
                mockRecs.Add(new AggregatedRecommendation
                {
                    SourceModule = pred.CardName,
                    RecommendedNumbers = nums,
                    Confidence = 0.8,
                    Description = "回测模拟"
                });
            }

            // Uses the lotteryType argument instead of GlobalDataManager's current type, so a
            // backtest can score another lottery.
            var sourcePerf = RecommendationSourceMonitor.Instance.CalculateAllSourcesPerformance(lotteryType);
            return CalculateStatisticsInternal(mockRecs, sourcePerf);
        }

        /// <summary>
        /// Weight multiplier from recent performance. A source with no data gets a neutral 1.0;
        /// otherwise the weight is base × streak × drift factor.
        /// </summary>
        private double CalculateSourceWeight(string sourceName, Dictionary<string, Business.Models.SourcePerformance> perfData)
        {
            // Unknown sources get 1.0, the same as when reinforcement is off.
            if (!perfData.ContainsKey(sourceName)) return 1.0;

            var stats = perfData[sourceName];
            
            // [核心修复] 近期命中清零压制：若最近 5 次全部不中（Recent5Total >= 5 且 Recent5Hits == 0），
            // 说明该模块近期严重「漂移」、一直在推送垃圾号码，给予 0.05 的极低可见权重
            if (stats.Recent5Total >= 5 && stats.Recent5Hits == 0)
            {
                // Five or more recent tries with zero hits overrides all other factors.
                return 0.05;
            }

            // Base weight runs from 0.5 at a 0% hit rate to 1.5 at 100%; a 40% rate gives 0.9.
            double baseWeight = 0.5 + (stats.Recent5HitRate / 100.0);
            // Each step of the current streak adds 12%: a streak of 3 gives 1.36.
            double streakBoost = 1.0 + (stats.CurrentStreak * 0.12);
            double driftFactor = 1.0;
            // The drift flag cuts the weight to 0.4. Without the flag, a DriftIndex above 10 gives
            // 1.1. Example: 40% hit rate, streak 3, no drift and index 5 give 0.9 × 1.36 × 1.0 ≈
            // 1.224.
            if (stats.IsDrifting) driftFactor = 0.4;
            else if (stats.DriftIndex > 10.0) driftFactor = 1.1;

            // There is no upper clamp, so long streaks keep raising the weight.
            return baseWeight * streakBoost * driftFactor;
        }

        /// <summary>
        /// Returns a copy taken under the lock: new lists and dictionaries, so callers can
        /// enumerate without racing adders. The recommendation and statistics row objects are still
        /// shared.
        /// </summary>
        public AggregatedStatistics GetCurrentStatistics() 
        {
            lock (_lock)
            {
                if (_currentStatistics == null) return new AggregatedStatistics();
                
                // Each container missing on the live object becomes an empty one, so callers never
                // get null collections.
                return new AggregatedStatistics
                {
                    Recommendations = _currentStatistics.Recommendations?.ToList() ?? new List<AggregatedRecommendation>(),
                    NumberFrequency = _currentStatistics.NumberFrequency?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<int, int>(),
                    ZodiacFrequency = _currentStatistics.ZodiacFrequency?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, int>(),
                    ColorFrequency = _currentStatistics.ColorFrequency?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, int>(),
                    WuxingFrequency = _currentStatistics.WuxingFrequency?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, int>(),
                    RoadFrequency = _currentStatistics.RoadFrequency?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, int>(),
                    TopRecommendations = _currentStatistics.TopRecommendations?.ToList() ?? new List<NumberStatistics>()
                };
            }
        }
        /// <summary>
        /// True only when the live object holds at least one recommendation; derived tables are not
        /// consulted.
        /// </summary>
        public bool HasAnyData()
        {
            lock (_lock)
            {
                return _currentStatistics != null && 
                       _currentStatistics.Recommendations != null && 
                       _currentStatistics.Recommendations.Count > 0;
            }
        }

        /// <summary>
        /// Replaces the whole object, dropping advanced logs and all derived tables. Unlike
        /// ClearRecommendations, it neither recomputes nor raises StatisticsUpdated.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Listeners keep showing the old data until the next refresh.
                _currentStatistics = new AggregatedStatistics();
            }
        }

        /// <summary>
        /// Removes every entry of the module and recomputes at once while holding the lock; a name
        /// with no entries still triggers a refresh.
        /// </summary>
        public void RemoveBySource(string sourceModule)
        {
            lock (_lock)
            {
                _currentStatistics.Recommendations.RemoveAll(r => r.SourceModule == sourceModule);
                // Reentrant lock: UpdateStatistics takes _lock again inside this one.
                UpdateStatistics();
            }
        }

        /// <summary>
        /// Colour id lookup table used by the wave conversion and the colour names.
        /// </summary>
        private int GetColorOfNumber(int ball)
        {
            // Out-of-range numbers get 0, which no colour branch or wave id matches.
            if (ball < 1 || ball > 49) return 0;
            int[] colors = {
                1, 1, 2, 2, 3, 3, 1, 1, 2, 2, 3, 1, 1, 2, 2, 3, 3, 1, 1, 2,
                3, 3, 1, 1, 2, 2, 3, 3, 1, 1, 2, 3, 3, 1, 1, 2, 2, 3, 3, 1,
                2, 2, 3, 3, 1, 1, 2, 2, 3
            };
            // The table is indexed by number − 1, so it must hold exactly 49 entries.
            return colors[ball - 1];
        }

        /// <summary>
        /// Element id lookup table used by the wuxing conversion and the element names.
        /// </summary>
        private int GetWuxingOfNumber(int ball)
        {
            // Out-of-range numbers get 0, which GetWuxingName maps to "未知".
            if (ball < 1 || ball > 49) return 0;
            int[] elements = {
                1, 1, 4, 4, 2, 2, 5, 5, 1, 1, 3, 3, 2, 2, 5, 5, 4, 4, 3, 3,
                2, 2, 1, 1, 4, 4, 3, 3, 5, 5, 1, 1, 4, 4, 2, 2, 5, 5, 1, 1,
                3, 3, 2, 2, 5, 5, 4, 4, 3
            };
            // Indexed by number − 1 like the colour table.
            return elements[ball - 1];
        }

        /// <summary>
        /// 12月10日 核心逻辑：从频率矩阵提取“铁律号码”
        /// 逻辑：频率 >= 2 的号码全选，若总数不足 20，按频率降序补齐。
        /// </summary>
        public List<int> GetCoreNumbers()
        {
            // Builds the core set from raw mention counts: every number mentioned twice or more is
            // always included, even past 20, and numbers mentioned once only fill the set up to
            // 20.
            lock (_lock)
            {
                // A missing object or table gives an empty list.
                if (_currentStatistics == null || _currentStatistics.NumberFrequency == null) return new List<int>();

                // 1. 按频率分组从高到低排序
                var grouped = _currentStatistics.NumberFrequency
                    .GroupBy(kv => kv.Value)
                    .OrderByDescending(g => g.Key)
                    .Select(g => new { Freq = g.Key, Numbers = g.Select(kv => kv.Key).ToList() });

                // A HashSet, so a number can enter only once; groups have distinct counts, so this
                // never comes up in practice.
                var finalSet = new HashSet<int>();

                // 2. 逐级填充，直到达到 20 个或频率 < 2
                foreach (var group in grouped)
                {
                    // Groups arrive in descending count order. With 14 numbers at count ≥ 2, all
                    // 14 are taken here.
                    if (group.Freq >= 2)
                    {
                        foreach (var n in group.Numbers) finalSet.Add(n);
                    }
                    else
                    {
                        // 1次命中的组：补齐到 20
                        if (finalSet.Count < 20)
                        {
                            // In that example, 6 of the numbers with a count of 1 are added, in
                            // the order the group lists them. If 25 numbers already had a count of
                            // 2 or more, none are added.
                            int needed = 20 - finalSet.Count;
                            foreach (var n in group.Numbers.Take(needed)) finalSet.Add(n);
                        }
                    }
                }

                // 3. 最终按频率再次排序供 UI 显示
                return finalSet.OrderByDescending(n => _currentStatistics.NumberFrequency.ContainsKey(n) ? _currentStatistics.NumberFrequency[n] : 0)
                               .ThenByDescending(n => _currentStatistics.TopRecommendations.FirstOrDefault(r => r.Number == n)?.WeightedScore ?? 0)
                               .ThenBy(n => n)
                               .ToList();
            }
        }

        #region Helper Classes

        /// <summary>
        /// 内部用于计算号码得分的辅助类
        /// </summary>
        private class NumberScoreAccumulator
        {
            /// <summary>
            /// Number of times the number was named across all recommendations, repeats included.
            /// </summary>
            public int RawCount { get; set; }
            /// <summary>
            /// Sum of source weights over those mentions; the divisor of the weighted mean
            /// confidence.
            /// </summary>
            public double WeightedScore { get; set; }
            /// <summary>
            /// Sum of confidence × weight; the numerator of the weighted mean.
            /// </summary>
            public double ConfidenceSum { get; set; }
            /// <summary>
            /// One entry per counted mention, later exposed as SourceDetails.
            /// </summary>
            public List<SourceContribution> Sources { get; set; }

            public NumberScoreAccumulator()
            {
                // Created here so Sources.Add never meets a null list.
                Sources = new List<SourceContribution>();
            }
        }

        #endregion
    }
}
