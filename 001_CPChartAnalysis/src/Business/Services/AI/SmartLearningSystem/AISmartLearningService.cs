/*
 * Keeps one process-wide learning store of per-source prediction records and statistics. The store
 * is loaded from a JSON file under the local application data folder on first use and written back
 * through a throttled background save. RecordAndLearn adds one iteration per issue and scores each
 * prediction when a result is supplied. Iterations recorded without a result are scored later by
 * EvaluatePendingAsync against recent issues. Scoring runs UpdateSourceMetrics, which recalculates
 * a source's weight, then UpdateGlobalStatistics, which reads that source's session metrics, so
 * the two must stay in that order. RecordAndLearn, AdjustWeightManually, UpdateVersion and
 * RollbackToLastStableAsync change the store under _dataLock and set _isModified, while
 * EvaluatePendingAsync changes it under _syncLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data.Models;

using System.Threading;
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>
    /// AI智能学习核心服务实现
    /// </summary>
    /// <remarks>
    /// 提供预测、学习、权重调整全流程的线程安全单例服务。
    /// 数据持久化使用JSON格式，支持快照回滚。
    /// </remarks>
    public class AISmartLearningService : ISmartLearner
    {
        /// <summary>
        /// 线程安全单例实例
        /// </summary>
        private static readonly Lazy<AISmartLearningService> _lazy = new(() => new AISmartLearningService());
        /// <summary>
        /// The constructor runs on the first read of this property, and that first read is what
        /// loads the data file.
        /// </summary>
        public static AISmartLearningService Instance => _lazy.Value;

        private readonly string _learningDataPath;
        /// <summary>
        /// Guards _learningData and _isModified across recording, saving, rollback and the locked
        /// readers; a thread that already holds it can enter it again.
        /// </summary>
        private readonly object _dataLock = new();
        
        // 保存任务节流锁：确保在高频调用下，最终有一次最新的数据会被保存
        private System.DateTime _lastSaveTime = System.DateTime.MinValue;
        /// <summary>
        /// Lets only one save serialize and write the file at a time, so two writes never overlap
        /// on the same path.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _saveSemaphore = new(1, 1);

        public event EventHandler<CP_ChartAnalysis.Business.Models.AI.AssessmentMetrics>? AssessmentUpdated;

        private LLMSelfLearningData _learningData = null!;
        /// <summary>
        /// Set by every method that changes the store under _dataLock, and cleared only inside the
        /// save after the data has been serialized; an unforced save does nothing while it is
        /// false.
        /// </summary>
        private bool _isModified;
        /// <summary>
        /// Stays true while a delayed background save is pending, so calls that arrive during the
        /// throttle window do not start more delayed saves.
        /// </summary>
        private bool _saveTaskRunning;
        /// <summary>
        /// Once a load throws, every save returns before writing until RollbackToLastStableAsync
        /// clears this flag, so the unreadable file stays on disk as it is.
        /// </summary>
        private bool _loadFailed;
        public string EngineId => "CollectiveSmartLearning";

        private readonly SemaphoreSlim _syncLock = new(1, 1);
        private readonly System.Collections.Generic.List<ISmartLearner> _learners = new();
        /// <summary>
        /// Only EvaluatePendingAsync feeds it, and it updates Statistics.SourceWeights, which is a
        /// different map from the per-source CurrentWeight that UpdateSourceMetrics sets.
        /// </summary>
        private readonly LocalMomentumOptimizer _momentumOptimizer = new();

        private AISmartLearningService()
        {
            _learningDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AI_SmartLearning",
                "LLMSelfLearningData.json");

            // Runs inside the constructor, so every member sees a non-null store once Instance has
            // returned.
            LoadLearningData();
        }

        /// <summary>
        /// 获取学习数据（供快照服务使用）
        /// </summary>
        public LLMSelfLearningData GetLearningData()
        {
            // Returns the live store, not a copy, so callers see and can change later updates.
            return _learningData ?? throw new InvalidOperationException("Learning data not initialized.");
        }

        /// <summary>
        /// 加载学习数据（原子初始化，防止多线程竞态）
        /// </summary>
        private void LoadLearningData()
        {
            lock (_dataLock)
            {
                try
                {
                    // 确保目录存在
                    string? dir = Path.GetDirectoryName(_learningDataPath);
                    // Creates the AI_SmartLearning folder on first run, so later writes to the
                    // data file do not fail on a missing directory.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    if (File.Exists(_learningDataPath))
                    {
                        string json = File.ReadAllText(_learningDataPath);
                        // A file holding the JSON literal null deserializes to null and falls
                        // through to the empty-store branch below, just as a missing file does.
                        _learningData = JsonConvert.DeserializeObject<LLMSelfLearningData>(json) ?? null!;
                    }
                }
                catch
                {
                    // 静默失败 - 使用默认数据
                    _loadFailed = true;
                }

                // If reading or parsing failed, the data is still null here and a new empty store
                // is created. Saves are then held back, so the unreadable file is not replaced.
                if (_learningData == null)
                {
                    _learningData = new LLMSelfLearningData
                    {
                        CurrentSession = CreateNewSession()
                    };
                    // During construction _isModified is still false, so this call returns without
                    // writing; the new store reaches disk on the first save after a change.
                    SaveLearningData();
                }
                else if (_learningData.CurrentSession == null)
                {
                    // A file can hold statistics but no current session; a fresh session is added,
                    // and all recording methods rely on one being there.
                    _learningData.CurrentSession = CreateNewSession();
                }
            }
        }

        /// <summary>
        /// 保存学习数据到文件（异步保存 + 节流）
        /// </summary>
        public async Task SaveLearningDataAsync(bool force = false)
        {
            // A forced save skips both this check and the one under the semaphore, so it writes
            // even when nothing has changed.
            if (!_isModified && !force) return;

            if (!force)
            {
                // 频率限制：最快 5 秒保存一次
                if ((System.DateTime.Now - _lastSaveTime).TotalSeconds < 5)
                {
                    RequestBackgroundSave();
                    return;
                }
            }

            await _saveSemaphore.WaitAsync();
            try
            {
                // Checked again after the wait, because the save that held the semaphore may
                // already have written these changes and cleared the flag.
                if (!_isModified && !force) return;

                LLMSelfLearningData dataSnapshot;
                lock (_dataLock)
                {
                    // Returning inside try still passes through finally, so the semaphore is
                    // released on this path.
                    if (_learningData == null || _loadFailed) return;
                    _learningData.LastUpdated = System.DateTime.Now;
                    // This holds the live object, not a copy. It is serialized below under the same
                    // lock that changes take, so a change waits for the serialization to finish and
                    // then sets the modified flag again for the next save.
                    dataSnapshot = _learningData; 
                }

                // 1. 在线程池中进行序列化（CPU 密集型）
                string json = await Task.Run(() =>
                {
                    lock (_dataLock)
                    {
                        // Taking _dataLock on the pool thread means recording and adjustment wait
                        // until serialization ends, so the JSON never reflects a half-applied
                        // change.
                        string serialized = JsonConvert.SerializeObject(dataSnapshot, Formatting.None);
                        // 2. 重置修改标志
                        _isModified = false;
                        return serialized;
                    }
                });

                // 3. 异步磁盘 I/O
                await Task.Run(() => File.WriteAllText(_learningDataPath, json));

                // Set only after a successful write; a failed write leaves the old time, so the
                // next call is not throttled by it.
                _lastSaveTime = System.DateTime.Now;
            }
            catch
            {
                // 异步保存失败不阻塞后续任务
            }
            finally
            {
                _saveSemaphore.Release();
            }
        }

        private void RequestBackgroundSave()
        {
            // 如果后台任务已经在运行，就不重复启动
            if (_saveTaskRunning) return;

            _saveTaskRunning = true;
            Task.Run(async () =>
            {
                try
                {
                    // The 5-second delay matches the throttle window above, so the forced save
                    // that follows starts after the window has passed.
                    await Task.Delay(5000); // 等待节流期结束
                    // The forced save also writes after a failed load is cleared, and it writes
                    // even if another save has already stored the changes.
                    await SaveLearningDataAsync(true);
                }
                finally { _saveTaskRunning = false; }
            });
        }

        public void SaveLearningData()
        {
            // Fire-and-forget: the returned task is discarded, and SaveLearningDataAsync catches
            // write errors itself, so a failed save never reaches the caller.
            _ = SaveLearningDataAsync();
        }

        public Task TrainAsync(CP_ChartAnalysis.Business.Models.AI.TrainingAuditPackage package)
        {
            // The audit package is not read; this method only asks for a save of data that is
            // already in memory.
            this.SaveLearningData();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 创建新的学习会话
        /// </summary>
        private static LLMLearningSession CreateNewSession()
        {
            // The "N" format gives 32 hex digits without hyphens. New sessions start in the
            // Initial stage until EvaluateLearningStage moves them on.
            return new LLMLearningSession
            {
                SessionId = Guid.NewGuid().ToString("N"),
                StartTime = DateTime.Now,
                CurrentStage = LearningStage.Initial
            };
        }

        /// <summary>
        /// 记录预测（不含开奖结果）
        /// </summary>
        public void RecordPrediction(string issueNumber, List<SourcePrediction> predictions)
        {
            // With no result given, the predictions are stored unscored as a pending iteration
            // that EvaluatePendingAsync will score later.
            RecordAndLearn(issueNumber, predictions, null, null);
        }

        /// <summary>
        /// 记录预测并学习（核心功能）
        /// </summary>
        public void RecordAndLearn(string issueNumber, List<SourcePrediction> predictions,
            int? actualSpecialCode, string? actualZodiac)
        {
            // Returns before the lock on null or empty input, so no iteration is recorded and no
            // save is requested.
            if (predictions == null || !predictions.Any())
                return;

                lock (_dataLock)
            {
                if (_learningData == null) return;
                // Set before any change, so even an iteration stored without a result is included
                // in the next save.
                _isModified = true;
                if (_learningData.CurrentSession == null)
                {
                    _learningData.CurrentSession = CreateNewSession();
                }

                // 评估每个预测的命中情况
                foreach (var pred in predictions)
                {
                    // 尚未开奖的预测留给 EvaluatePendingAsync 评估，此处不计为未命中
                    if (actualSpecialCode == null && string.IsNullOrEmpty(actualZodiac)) break;

                    // Only reached when at least one result value is present; when both are
                    // missing, the loop breaks on its first pass and no source metrics change.
                    bool isHit = false;
                    string hitTypeStr = "未命中";

                    // A special-code match wins over a zodiac match. The zodiac is checked only
                    // when the code is absent or not among the recommended numbers.
                    if (actualSpecialCode != null && pred.RecommendedNumbers != null &&
                        pred.RecommendedNumbers.Contains(actualSpecialCode.Value))
                    {
                        isHit = true;
                        hitTypeStr = "特码命中";
                    }
                    else if (!string.IsNullOrEmpty(actualZodiac) && pred.RecommendedZodiacs != null &&
                        pred.RecommendedZodiacs.Contains(actualZodiac))
                    {
                        isHit = true;
                        hitTypeStr = "平肖/特肖命中";
                    }

                    pred.IsHit = isHit;
                    pred.HitType = hitTypeStr;
                    // 更新来源统计
                    UpdateSourceMetrics(pred.SourceName, isHit);
                    // Must follow UpdateSourceMetrics, because it returns early unless the session
                    // already holds metrics for this source, and it copies that source's MaxStreak
                    // and CurrentWeight.
                    UpdateGlobalStatistics(pred.SourceName, isHit);
                }

                // 创建学习迭代记录
                var iteration = new LearningIteration
                {
                    IterationNumber = _learningData.Statistics.TotalIterations + 1,
                    Timestamp = DateTime.Now,
                    IssueNumber = issueNumber,
                    ActualSpecialCode = actualSpecialCode ?? 0,
                    ActualZodiac = actualZodiac ?? string.Empty,
                    Predictions = predictions,
                    HitCount = predictions.Count(p => p.IsHit),
                    OverallHitRate = predictions.Count > 0
                        ? (double)predictions.Count(p => p.IsHit) / predictions.Count * 100
                        : 0
                };

                // Without results, ActualSpecialCode is stored as 0 and ActualZodiac as empty;
                // that pair is how EvaluatePendingAsync recognises a pending iteration.
                _learningData.CurrentSession.Iterations.Add(iteration);
                // Predictions are counted here even while pending; EvaluatePendingAsync later adds
                // only their hits to the session.
                _learningData.CurrentSession.TotalPredictions += predictions.Count;
                _learningData.CurrentSession.TotalHits += iteration.HitCount;
                _learningData.Statistics.TotalIterations++;

                // 学习阶段评估
                EvaluateLearningStage();
            }

            // 在锁外进行异步保存
            SaveLearningData();
        }

        /// <summary>
        /// 手动权重调整接口
        /// </summary>
        public void AdjustWeightManually(string sourceName, double delta, string reason)
        {
                // Holding the lock across lookup, creation and update keeps a concurrent recording
                // from changing this source's metrics in between.
                lock (_dataLock)
            {
                if (_learningData?.CurrentSession == null) return;

                if (!_learningData.CurrentSession.SourceMetrics.TryGetValue(sourceName, out var metrics))
                {
                    // An unknown source is created by recording one missed prediction for it, so
                    // its prediction count becomes 1, its streak becomes 0 and its weight is
                    // recalculated before the delta is applied.
                    UpdateSourceMetrics(sourceName, false);
                    metrics = _learningData.CurrentSession.SourceMetrics[sourceName];
                }

                double oldWeight = metrics.CurrentWeight;
                // The manual range is 0.1 to 3.0. The next UpdateSourceMetrics call for this
                // source replaces the value with one recalculated from hit rate and streak, inside
                // 0.5 to 2.0.
                metrics.CurrentWeight = Math.Max(0.1, Math.Min(3.0, metrics.CurrentWeight + delta));
                _isModified = true;
                LogHelper.LogInfo($"[SmartLearning] 手动调整权重: {sourceName} {oldWeight:F2} -> {metrics.CurrentWeight:F2} (原因: {reason})");
            }
            SaveLearningData();
        }

        /// <summary>
        /// 更新来源指标
        /// </summary>
        private void UpdateSourceMetrics(string sourceName, bool isHit)
        {
            if (_learningData == null) return;
            var session = _learningData.CurrentSession;
            // Both early returns leave metrics untouched; UpdateGlobalStatistics then finds no
            // metrics for the source and returns as well.
            if (session == null) return;

            // 更新来源名称列表
            if (!session.SourceNames.Contains(sourceName))
            {
                session.SourceNames.Add(sourceName);
            }

            // 获取或创建来源指标
            if (!session.SourceMetrics.ContainsKey(sourceName))
            {
                // Created with zero counts. A source's first result takes it from this empty
                // state.
                session.SourceMetrics[sourceName] = new SourceLearningMetrics
                {
                    SourceName = sourceName,
                    LastPredictionTime = DateTime.Now
                };
            }

            var metrics = session.SourceMetrics[sourceName];
            metrics.TotalPredictions++;
            metrics.LastPredictionTime = DateTime.Now;

            if (isHit)
            {
                metrics.TotalHits++;
                metrics.CurrentStreak++;
                if (metrics.CurrentStreak > metrics.MaxStreak)
                    metrics.MaxStreak = metrics.CurrentStreak;
            }
            else
            {
                // Any miss resets the current streak to zero; MaxStreak keeps the best run reached
                // so far.
                metrics.CurrentStreak = 0;
            }

            // HitRate is read after the counts above change, so BestHitRate includes this result.
            if (metrics.HitRate > metrics.BestHitRate)
                metrics.BestHitRate = metrics.HitRate;

            // -----------------------------------------------------
            // 🚀 进阶：带连中奖励的自适应权重调整
            // -----------------------------------------------------
            double baseWeight = 1.0;
            // The weight is HitRate divided by 100 plus 0.05 per streak step, capped at 0.25, then
            // clamped to 0.5–2.0. HitRate 40 with streak 3 gives 0.4 + 0.15 = 0.55. HitRate 20
            // with no streak gives 0.2, raised to 0.5.
            double hitRateBase = metrics.HitRate / 100.0;
            // 状态奖励：连续正确次数越多，权益微增，但受保护上限约束
            double streakBonus = Math.Min(metrics.CurrentStreak * 0.05, 0.25);
            
            // 🎯 统一权重边界范围（0.5 ~ 2.0）
            metrics.CurrentWeight = Math.Max(0.5, Math.Min(2.0, 
                                    baseWeight * hitRateBase + streakBonus));

            if (metrics.CurrentWeight > metrics.BestWeight)
                metrics.BestWeight = metrics.CurrentWeight;

            // 记录历史
            metrics.HitRateHistory.Add(metrics.HitRate);
            // Each result adds one entry to both histories, so the two lists stay the same length.
            metrics.WeightHistory.Add(metrics.CurrentWeight);

            // 限制历史记录长度
            if (metrics.HitRateHistory.Count > 100)
                metrics.HitRateHistory.RemoveAt(0);
            // Trimming from the front keeps only the newest 100 entries, and since one entry is
            // added per call, removing one is enough.
            if (metrics.WeightHistory.Count > 100)
                metrics.WeightHistory.RemoveAt(0);
        }

        /// <summary>
        /// 更新全局统计
        /// </summary>
        private void UpdateGlobalStatistics(string sourceName, bool isHit)
        {
            if (_learningData == null) return;
            var session = _learningData.CurrentSession;
            // Returns before counting anything when the session has no metrics for the source, so
            // these totals move only together with the per-source metrics.
            if (session == null || !session.SourceMetrics.TryGetValue(sourceName, out var metrics))
                return;

            var stats = _learningData.Statistics;
            // Global and per-source prediction totals both count each scored prediction, whether
            // it was scored by RecordAndLearn or by EvaluatePendingAsync.
            stats.TotalPredictions++;
            if (isHit) stats.TotalHits++;

            if (!stats.SourceStatistics.ContainsKey(sourceName))
            {
                stats.SourceStatistics[sourceName] = new SourceStatistics
                {
                    SourceName = sourceName,
                    FirstPredictionTime = DateTime.Now
                };
            }

            var sourceStats = stats.SourceStatistics[sourceName];
            sourceStats.TotalPredictions++;
            sourceStats.LastPredictionTime = DateTime.Now;

            if (metrics.MaxStreak > sourceStats.BestStreak)
                sourceStats.BestStreak = metrics.MaxStreak;

            // 更新命中数与平均权重
            if (isHit) sourceStats.TotalHits++;
            // Each update halves the old average and adds half the new weight, so recent weights
            // count most. An average of 1.0 and a current weight of 0.5 give 0.75; a new source
            // starts from an average of 0.
            sourceStats.AverageWeight = (sourceStats.AverageWeight + metrics.CurrentWeight) / 2;
        }

        /// <summary>
        /// 评估所有未处理的预测并执行一次完整的学习迭代
        /// </summary>
        public async Task<AssessmentReport> EvaluatePendingAsync(List<LotteryIssue> recentIssues)
        {
            var report = new AssessmentReport();
            // Returns an empty report, with zero periods and no anomaly, before taking the lock
            // when there are no issues to match.
            if (recentIssues == null || !recentIssues.Any()) return report;

            // 🚀 防御性锁：确保同一时刻只有一个学习任务在执行
            await _syncLock.WaitAsync();
            // Changes made inside this block are guarded by _syncLock only; _dataLock is not
            // taken.
            try
            {
                if (_learningData == null) return report;
                var session = _learningData.CurrentSession;
                if (session == null || session.Iterations == null) return report;

                // 筛选出尚未评估结果的迭代
                var pendingIterations = session.Iterations
                    .Where(i => i.ActualSpecialCode == 0 && string.IsNullOrEmpty(i.ActualZodiac))
                    .ToList();

                // Pending means code 0 and empty zodiac, the exact values RecordAndLearn stores
                // when no result is given.
                if (!pendingIterations.Any()) return report;

                // 建立奖号索引（归一化 IssueNumber）
                var issueMap = new Dictionary<string, LotteryIssue>();
                foreach (var issue in recentIssues)
                {
                    // 归一化：只保留数字
                    string normalizedDbIssue = new string(issue.IssueNumber.Where(char.IsDigit).ToArray());
                    // When several issues normalize to the same digits, the first one in the list
                    // is kept.
                    if (!issueMap.ContainsKey(normalizedDbIssue))
                    {
                        issueMap[normalizedDbIssue] = issue;
                    }
                }

            int evaluated = 0;
            int totalCorrect = 0;

            // Counts and hits for this run only; they feed the report and the anomaly check below.
            foreach (var it in pendingIterations)
            {
                string normalizedIt = new string(it.IssueNumber.Where(char.IsDigit).ToArray());
                
                // 尝试匹配：
                // 1. 索引精确匹配
                // 2. 期号后缀匹配
                LotteryIssue? dbIssue;
                // Exact digit match first. Otherwise the first issue where one digit string ends
                // with the other is used, so "045" matches "123045" and the reverse also matches.
                if (!issueMap.TryGetValue(normalizedIt, out dbIssue))
                {
                                        dbIssue = recentIssues.FirstOrDefault(r => {
                        var rn = new string(r.IssueNumber.Where(char.IsDigit).ToArray());
                        // An iteration whose issue number holds no digits normalizes to an empty
                        // string, and every string ends with an empty string, so it matches the
                        // first recent issue.
                        return rn.EndsWith(normalizedIt) || normalizedIt.EndsWith(rn);
                    });
                }

                if (dbIssue != null)
                {
                    int actualSpecial = 0;
                    // A Ball7 value that does not parse leaves actualSpecial at 0, which disables
                    // special-code hits below.
                    if (int.TryParse(dbIssue.Ball7, out int special)) actualSpecial = special;
                    
                    it.ActualSpecialCode = actualSpecial;
                    // Animal7 is used when present and Zodiac otherwise. Writing these fields
                    // removes the iteration from the pending set on later runs, unless both values
                    // come out as 0 and empty.
                    it.ActualZodiac = dbIssue.Animal7 ?? dbIssue.Zodiac;

                    // 对齐到已有的 RecordAndLearn 逻辑，手动触发学习
                    int hitCount = 0;

                    foreach (var pred in it.Predictions)
                    {
                        bool isHit = false;
                        string hitTypeStr = "未命中";

                        // Same order as in RecordAndLearn: a special-code hit takes priority. The
                        // zodiac test here, though, checks all seven animals and the Zodiac field,
                        // not a single zodiac.
                        if (actualSpecial > 0 && pred.RecommendedNumbers != null && pred.RecommendedNumbers.Contains(actualSpecial))
                        {
                            isHit = true;
                            hitTypeStr = "特码命中";
                        }
                        // 推荐生肖与任一开奖生肖重合即算命中
                        else if (pred.RecommendedZodiacs != null && pred.RecommendedZodiacs.Any())
                        {
                            var actualMask = CP_ChartAnalysis.Business.Helpers.ZodiacBitmaskHelper.GetMask(new[] { dbIssue.Animal1, dbIssue.Animal2, dbIssue.Animal3, dbIssue.Animal4, dbIssue.Animal5, dbIssue.Animal6, dbIssue.Animal7, dbIssue.Zodiac }.Where(z => !string.IsNullOrEmpty(z)).OfType<string>().ToList());
                            var predMask = CP_ChartAnalysis.Business.Helpers.ZodiacBitmaskHelper.GetMask(pred.RecommendedZodiacs);
                            // A hit means the two masks share at least one bit. If the predicted
                            // list is {A, B} and any drawn animal is B, the prediction counts as a
                            // hit.
                            if ((actualMask & predMask) != 0)
                            {
                                isHit = true;
                                hitTypeStr = "生肖命中";
                            }
                        }

                        pred.IsHit = isHit;
                        pred.HitType = hitTypeStr;
                        if (isHit) hitCount++;

                        UpdateSourceMetrics(pred.SourceName, isHit);
                        // Also keeps the order that UpdateGlobalStatistics needs, after
                        // UpdateSourceMetrics has created this source's metrics.
                        UpdateGlobalStatistics(pred.SourceName, isHit);

                        // 🚀 动量优化：每条预测评估后触发一次动量更新
                        _momentumOptimizer.ApplyMomentumUpdate(
                            _learningData.Statistics.SourceWeights, 
                            pred.SourceName, 
                            isHit);
                    }

                    it.HitCount = hitCount;
                    it.OverallHitRate = it.Predictions.Count > 0 ? (double)hitCount / it.Predictions.Count * 100.0 : 0;
                    // The score is 0.9 if any prediction recommends 10 or fewer numbers, otherwise
                    // 0.6. A prediction with no number list does not count, because the
                    // null-conditional comparison is then false.
                    it.DepthScore = it.Predictions.Any(p => p.RecommendedNumbers?.Count <= 10) ? 0.9 : 0.6; // 模拟深度评分

                    // Only hits are added here, because the predictions were already counted when
                    // the iteration was recorded. Global TotalHits rises inside
                    // UpdateGlobalStatistics.
                    session.TotalHits += hitCount;
                    
                    evaluated++;
                    totalCorrect += hitCount;
                }
            }

                // When nothing matched, no stage update, save or event happens, and the report
                // keeps its defaults.
                if (evaluated > 0)
                {
                    EvaluateLearningStage();
                    // This method never sets _isModified itself, so this save writes only if a
                    // change made elsewhere has already set the flag.
                    SaveLearningData();
                    
                    report.EvaluatedPeriods = evaluated;
                    // This is the session-wide hit rate, not the hit rate of the periods scored in
                    // this run.
                    report.AverageHitRate = session.HitRate;
                    // Averaged over every iteration in the session, including pending ones whose
                    // DepthScore has not been set here.
                    report.AnalysisDepthScore = session.Iterations.Any() 
                        ? session.Iterations.Average(i => i.DepthScore) 
                        : 0;

                    // 异常检测：整体命中率很高但本轮全部未命中
                    if (session.HitRate > 80 && totalCorrect == 0)
                    {
                        // Flags an anomaly when the session hit rate is above 80 but none of the
                        // predictions scored in this run hit. The flow controller then rolls back.
                        report.IsAnomalyDetected = true;
                        report.AnomalyDescription = "检测到严重的命中率突降，可能存在数据源漂移。";
                    }

                    // Raised while _syncLock is still held, so a handler that calls
                    // EvaluatePendingAsync again would wait forever.
                    this.AssessmentUpdated?.Invoke(this, new CP_ChartAnalysis.Business.Models.AI.AssessmentMetrics
                    {
                        Accuracy = session.HitRate / 100.0,
                        SpecialHitRate = session.HitRate,
                        AverageDepthScore = report.AnalysisDepthScore,
                        SampleCount = evaluated,
                        AverageLatencyMs = 150,
                        IsAnomalyDetected = report.IsAnomalyDetected,
                        AnomalyReason = report.AnomalyDescription ?? ""
                    });
                }
        }
        finally
        {
            // Released on every path, including the early returns inside try.
            _syncLock.Release();
        }
            return report;
        }

        /// <summary>
        /// 获取来源权重
        /// </summary>
        public Dictionary<string, double> GetSourceWeights()
        {
                lock (_dataLock)
            {
                if (_learningData?.CurrentSession == null) return new Dictionary<string, double>();
                // Returns a new dictionary, so the caller can change it without affecting session
                // metrics.
                return _learningData.CurrentSession.SourceMetrics.ToDictionary(k => k.Key, v => v.Value.CurrentWeight);
            }
        }

        /// <summary>
        /// 更新当前版本号（用于模型演进追踪）
        /// </summary>
        public void UpdateVersion(string version)
        {
            lock (_dataLock)
            {
                if (_learningData != null)
                {
                    _learningData.Statistics.CurrentVersion = version;
                    // Only marks the store as changed. The version reaches disk with the next
                    // save, which this method does not request.
                    _isModified = true;
                }
            }
        }

        /// <summary>
        /// 获取当前的模型评估指标（供仪表盘实时展示）
        /// </summary>
        public CP_ChartAnalysis.Business.Models.AI.AssessmentMetrics GetCurrentAssessment()
        {
            lock (_dataLock)
            {
                if (_learningData == null) 
                    return new CP_ChartAnalysis.Business.Models.AI.AssessmentMetrics();

                var stats = _learningData.Statistics;
                // Built from the global statistics under the lock; the values are copied into a
                // new metrics object.
                return new CP_ChartAnalysis.Business.Models.AI.AssessmentMetrics
                {
                    Accuracy = stats.OverallHitRate / 100.0,
                    F1Score = CalculateF1Score(),
                    SampleCount = stats.TotalPredictions,
                    IsAnomalyDetected = stats.IsAnomaly,
                    AverageDepthScore = stats.AverageDepthScore
                };
            }
        }

        /// <summary>
        /// Scales the overall hit rate by 0.95, so a rate of 60 gives 0.57. The caller of
        /// GetCurrentAssessment already holds _dataLock.
        /// </summary>
        private double CalculateF1Score()
        {
            // 近似 F1：根据当前命中率做一个归一化映射
            return (_learningData?.Statistics.OverallHitRate ?? 0) / 100.0 * 0.95;
        }

        /// <summary>
        /// 回滚到最近一次保存的学习快照（如果当前学习出现质量下滑）
        /// </summary>
        public async Task<bool> RollbackToLastStableAsync()
        {
            var snapshots = AITrainingSnapshotManager.Instance.GetSnapshotList();
            if (snapshots.Count == 0) return false;

            // 取最近一次保存的快照
            string lastSnapshot = snapshots.Last();
            // Uses the last entry in the snapshot list, in whatever order GetSnapshotList returns
            // them.
            var restored = AITrainingSnapshotManager.Instance.RestoreSnapshot(lastSnapshot);
            
            if (restored != null)
            {
                lock (_dataLock)
                {
                    // The restored object replaces the whole store, current session included, and
                    // is then written to disk straight away, even over a data file that could not
                    // be loaded.
                    _learningData = restored;
                    _isModified = true;
                    _loadFailed = false;
                }
                // Forced so the restored store is written even when nothing else has changed since
                // the last save.
                await SaveLearningDataAsync(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取最近的学习审计记录（供管理专家审计界面展示）
        /// </summary>
        public System.Collections.Generic.List<CP_ChartAnalysis.Business.Models.AI.TrainingAuditItem> GetRecentAuditItems(int count = 50)
        {
            lock (_dataLock)
            {
                // With no iterations, the result is an empty list, never null.
                if (_learningData?.CurrentSession?.Iterations == null) 
                    return new System.Collections.Generic.List<CP_ChartAnalysis.Business.Models.AI.TrainingAuditItem>();

                // Ordered newest first by timestamp, then cut to count. HitLabel is 1 when at
                // least one prediction hit, so pending iterations are always labelled 0.
                return _learningData.CurrentSession.Iterations
                    .OrderByDescending(i => i.Timestamp)
                    .Take(count)
                    .Select(i => new CP_ChartAnalysis.Business.Models.AI.TrainingAuditItem
                    {
                        Issue = i.IssueNumber,
                        HitLabel = (byte)(i.HitCount > 0 ? 1 : 0),
                        CreatedUtc = i.Timestamp,
                        LotteryType = CP_ChartAnalysis.Data.GlobalDataManager.CurrentLotteryType,
                        ScoreJson = Newtonsoft.Json.JsonConvert.SerializeObject(i.WeightAdjustments) // 包含权重调整快照
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// 获取当前学习统计
        /// </summary>
        public LearningStatistics GetCurrentStatistics()
        {
            // Returns the live statistics object without taking _dataLock.
            return _learningData?.Statistics ?? new LearningStatistics();
        }

        /// <summary>
        /// 评估学习阶段
        /// </summary>
        private void EvaluateLearningStage()
        {
            if (_learningData == null) return;
            var session = _learningData.CurrentSession;
            if (session == null) return;
            // Only the first matching rule applies, and a session that matches none keeps its
            // stage. With 600 predictions at 70% the stage is Maturing; at 60% it is Developing;
            // with 80 predictions it stays unchanged.
            if (session.TotalPredictions > 1000 && session.HitRate > 75)
                session.CurrentStage = LearningStage.Expert;
            else if (session.TotalPredictions > 500 && session.HitRate > 65)
                session.CurrentStage = LearningStage.Maturing;
            else if (session.TotalPredictions > 100)
                session.CurrentStage = LearningStage.Developing;
        }
    }
}
