/*
 * Keeps a per-lottery record of how well several prediction sources hit the drawn special number,
 * and stores it as indented JSON in a file under the user's local application data folder. One
 * lazily created instance holds one data object, which the constructor and SetLotteryType load.
 * RecordSourcePredictionAsync opens a session if none is open and stores each source's latest
 * numbers. EvaluateAndUpdateAsync then scores every registered source against the draw, moves the
 * session into history and saves. Each save first prunes sessions older than RetentionDays and
 * recomputes totals, and it is skipped while the last load failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// LLM自我学习服务 - 实现持久化的循环迭代学习系统
    /// </summary>
    public class LLMSelfLearningService
    {
        #region 单例模式

        private static LLMSelfLearningService _instance = null!;
        /// <summary>
        /// Created on first access by the null-coalescing assignment, so that first access also
        /// runs the constructor's directory creation and file load.
        /// </summary>
        public static LLMSelfLearningService Instance => _instance ??= new LLMSelfLearningService();

        #endregion

        #region 私有字段

        /// <summary>
        /// Recomputed by the constructor and by SetLotteryType; LoadLearningData reads from this
        /// path and SaveLearningData writes to it.
        /// </summary>
        private string _learningDataFilePath = null!;
        /// <summary>
        /// The single data object that every public method reads and changes. LoadLearningData
        /// replaces it as a whole, and GetStatistics and GetAllLearningData hand out references
        /// into it.
        /// </summary>
        private LLMSelfLearningData _learningData = null!;
        private string _lotteryType = "Valrelia";  // 🔥 彩种标识
        /// <summary>
        /// Only SaveLearningData takes this lock, so two saves cannot interleave their pruning,
        /// statistics update and file write.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Set when the last load threw, and cleared by a successful load or by ClearLearningData.
        /// </summary>
        private bool _loadFailed;

        #endregion

        #region 构造函数

        private LLMSelfLearningService()
        {
            // The lists are set up before the load so that, if LoadLearningData fails, calls
            // see empty collections instead of null.
            _learningData = new LLMSelfLearningData
            {
                HistoricalSessions = new List<LLMLearningSession>(),
                DiscoveredPatterns = new List<LearningPattern>()
            };
            // 🔥 初始化时按彩种隔离存储
            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data");
            if (!Directory.Exists(dataDirectory))
            {
                Directory.CreateDirectory(dataDirectory);
            }
            // The lottery type is part of the file name, so each lottery keeps its own JSON file;
            // the first one comes from the "Valrelia" default.
            _learningDataFilePath = Path.Combine(dataDirectory, $"LLMSelfLearning_{_lotteryType}.json");
            // Loading finishes before the constructor returns, so the first caller already sees
            // the stored data.
            LoadLearningData();
        }

        #endregion

        #region 属性

        /// <summary>
        /// 学习数据保留期限（天）
        /// </summary>
        public int RetentionDays { get; set; } = 365; // 1年

        #endregion

        #region 公共方法

        /// <summary>
        /// 设置彩种并重新加载对应彩种的学习数据
        /// </summary>
        /// <param name="lotteryType">彩种标识</param>
        public void SetLotteryType(string lotteryType)
        {
            // The comparison is ordinal and case-sensitive, so the same name with different casing
            // counts as a change and loads a different file. Passing the current name does nothing
            // and keeps any open session.
            if (_lotteryType != lotteryType)
            {
                _lotteryType = lotteryType;
                // 🔥 按彩种隔离：切换彩种时重新计算文件路径并加载对应数据
                var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data");
                // Only the path is recomputed here; the directory is the one the constructor
                // created. If the reload fails, the old lottery's data stays in memory under the
                // new path, and saves stay blocked until a load succeeds or the data is cleared.
                _learningDataFilePath = Path.Combine(dataDirectory, $"LLMSelfLearning_{_lotteryType}.json");
                // The reload finishes before this method returns, so the previous lottery's data
                // is replaced before any later save.
                LoadLearningData();
                LogHelper.LogInfo($"[LLM自我学习] 切换到彩种: {lotteryType}");
            }
        }

        /// <summary>
        /// 加载学习数据
        /// </summary>
        private void LoadLearningData()
        {
            try
            {
                LLMSelfLearningData loadedData = null!;
                
                // A missing file is not a failure: the code falls through to a fresh empty data
                // object, and the next save creates the file.
                if (File.Exists(_learningDataFilePath))
                {
                    var json = File.ReadAllText(_learningDataFilePath);
                    // A file that holds only JSON null deserializes to null and is handled like a
                    // missing file.
                    loadedData = JsonConvert.DeserializeObject<LLMSelfLearningData>(json);
                }
                
                if (loadedData == null)
                {
                    loadedData = new LLMSelfLearningData();
                }
                
                // Each collection and the statistics object is created when absent, so later code
                // can use them without null checks, even for files written without those
                // properties.
                if (loadedData.HistoricalSessions == null)
                {
                    loadedData.HistoricalSessions = new List<LLMLearningSession>();
                }
                
                if (loadedData.DiscoveredPatterns == null)
                {
                    loadedData.DiscoveredPatterns = new List<LearningPattern>();
                }

                if (loadedData.Statistics == null)
                {
                    loadedData.Statistics = new LearningStatistics();
                }

                // The swap happens only after every repair, so an exception above leaves the
                // previous data in place.
                _learningData = loadedData;
                _loadFailed = false;
                
                LogHelper.LogInfo($"[LLM自我学习] 数据加载完成，当前有 {_learningData.HistoricalSessions.Count} 个历史会话");
            }
            catch (Exception ex)
            {
                // On a read or parse error the in-memory data is kept as it was, nothing is
                // rethrown, and saves are held back so the file is not overwritten.
                LogHelper.LogError($"[LLM自我学习] 数据加载失败: {ex.Message}");
                _loadFailed = true;
            }
        }

        /// <summary>
        /// 保存学习数据（添加清理功能）
        /// </summary>
        private void SaveLearningData()
        {
            lock (_lockObject)
            {
                try
                {
                    if (_loadFailed)
                    {
                        LogHelper.LogWarning($"[LLM自我学习] 数据文件未能加载，跳过保存: {_learningDataFilePath}");
                        return;
                    }
                    // Pruning and recomputing run inside the lock right before serialization, so
                    // the written file holds the pruned sessions and totals that match them.
                    _learningData.LastUpdated = DateTime.Now;
                    
                    // 清理过期记录
                    CleanupOldRecords();
                    
                    // 更新统计
                    UpdateStatistics();

                    var json = JsonConvert.SerializeObject(_learningData, Formatting.Indented);
                    
                    var directory = Path.GetDirectoryName(_learningDataFilePath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    
                    // Writing the full text to a temporary file first means a failure during the
                    // write leaves the existing data file as it was. Only after the write
                    // completes is the old file deleted and the temporary one renamed into its
                    // place.
                    var tempFilePath = _learningDataFilePath + ".tmp";
                    File.WriteAllText(tempFilePath, json);
                    
                    if (File.Exists(_learningDataFilePath))
                    {
                        File.Delete(_learningDataFilePath);
                    }
                    
                    File.Move(tempFilePath, _learningDataFilePath);
                }
                catch (Exception ex)
                {
                    // Save errors are logged and swallowed, so callers such as
                    // EvaluateAndUpdateAsync carry on as if the save succeeded.
                    LogHelper.LogError($"[LLM自我学习] 数据保存失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 清理过期记录（超过保留期限）
        /// </summary>
        private void CleanupOldRecords()
        {
            try
            {
                // Example: with RetentionDays 365, a session started 366 days ago is removed and
                // one started 364 days ago is kept; with 0, every session started before now is
                // removed. Only HistoricalSessions are pruned; DiscoveredPatterns are left as they
                // are.
                var cutoffDate = DateTime.Now.AddDays(-RetentionDays);
                
                // The matches are collected into a list first, because removing items from a list
                // while enumerating it would throw.
                var recordsToRemove = _learningData.HistoricalSessions
                    .Where(s => s.StartTime < cutoffDate)
                    .ToList();
                
                if (recordsToRemove.Count > 0)
                {
                    foreach (var record in recordsToRemove)
                    {
                        _learningData.HistoricalSessions.Remove(record);
                    }
                    
                    LogHelper.LogInfo($"[LLM自我学习] 清理了{recordsToRemove.Count}条过期学习记录");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 清理过期记录失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新统计数据
        /// </summary>
        private void UpdateStatistics()
        {
            try
            {
                // Totals cover HistoricalSessions only; the open CurrentSession is not counted
                // until EvaluateAndUpdateAsync moves it into history.
                _learningData.Statistics.TotalSessions = _learningData.HistoricalSessions.Count;
                
                var allIterations = _learningData.HistoricalSessions.SelectMany(s => s.Iterations).ToList();
                _learningData.Statistics.TotalIterations = allIterations.Count;
                // An iteration holds one prediction per registered source, so two sources
                // evaluated in three evaluations give a total of 6.
                _learningData.Statistics.TotalPredictions = allIterations.Sum(i => i.Predictions.Count);
                _learningData.Statistics.TotalHits = allIterations.Sum(i => i.HitCount);

                if (_learningData.HistoricalSessions.Count > 0)
                {
                    // OrderByDescending is stable, so among sessions with equal HitRate the one
                    // added earliest wins. With no sessions, the previous best values are left
                    // unchanged.
                    var bestSession = _learningData.HistoricalSessions
                        .OrderByDescending(s => s.HitRate)
                        .FirstOrDefault();
                        
                    if (bestSession != null)
                    {
                        _learningData.Statistics.BestSessionHitRate = bestSession.HitRate;
                        _learningData.Statistics.BestSessionId = bestSession.SessionId;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 更新统计失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 开始新的学习会话
        /// </summary>
        public async Task StartLearningSessionAsync(string issueNumber, string sessionDescription = "")
        {
            // Yielding first makes the method return to its caller before the session check and
            // the file write run.
            await Task.Yield();
            
            try
            {
                // An open session is reused, so repeated calls before an evaluation add to the
                // same session. A new session starts empty at stage Initial.
                if (_learningData.CurrentSession == null)
                {
                    _learningData.CurrentSession = new LLMLearningSession
                    {
                        SessionId = $"session_{Guid.NewGuid():N}",
                        StartTime = DateTime.Now,
                        CurrentStage = LearningStage.Initial,
                        SourceNames = new List<string>(),
                        SourceMetrics = new Dictionary<string, SourceLearningMetrics>(),
                        Iterations = new List<LearningIteration>()
                    };
                }

                // The save runs on every call, including when an open session was reused.
                SaveLearningData();
                LogHelper.LogInfo($"[LLM自我学习] 开始学习会话: {issueNumber}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 开始学习会话失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录综合LLM的单个源预测
        /// </summary>
        public async Task RecordSourcePredictionAsync(
            string issueNumber,
            string sourceId,
            string sourceName,
            List<int> predictedNumbers,
            double confidence,
            string predictionContext = "")
        {
            try
            {
                // Opens a session if none is open; that call saves once, and the save below saves
                // again.
                await StartLearningSessionAsync(issueNumber, "");
                
                var session = _learningData.CurrentSession;
                if (session == null) return;
                
                // A source is registered once per session by name, and registration is what makes
                // EvaluateAndUpdateAsync score it.
                if (!session.SourceNames.Contains(sourceName))
                {
                    session.SourceNames.Add(sourceName);
                }

                if (!session.SourceMetrics.ContainsKey(sourceName))
                {
                    // A new source starts with weight 1.0, zero counts and empty histories.
                    session.SourceMetrics[sourceName] = new SourceLearningMetrics
                    {
                        SourceName = sourceName,
                        TotalPredictions = 0,
                        TotalHits = 0,
                        CurrentWeight = 1.0,
                        WeightHistory = new List<double>(),
                        HitRateHistory = new List<double>()
                    };
                }
                // A later call for the same source before evaluation replaces the earlier numbers
                // instead of adding to them. The numbers are copied, so later changes to the
                // caller's list do not reach the stored prediction, and a null list is stored as
                // empty.
                session.PendingPredictions[sourceName] = new SourcePrediction
                {
                    SourceName = sourceName,
                    RecommendedNumbers = new List<int>(predictedNumbers ?? new List<int>()),
                    Confidence = confidence
                };

                SaveLearningData();
                LogHelper.LogInfo($"[LLM自我学习] 记录源预测: {sourceName} -> {issueNumber}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 记录源预测失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 评估预测结果并更新学习
        /// </summary>
        public async Task EvaluateAndUpdateAsync(
            string issueNumber,
            List<int> actualNumbers,
            int actualSpecialCode,
            string actualZodiac = "")
        {
            await Task.Yield();
            
            try
            {
                // Without an open session the draw is not recorded at all; only
                // StartLearningSessionAsync or RecordSourcePredictionAsync opens one.
                if (_learningData.CurrentSession == null)
                {
                    LogHelper.LogWarning("[LLM自我学习] 未找到活动学习会话");
                    return;
                }
                
                // For a session opened by StartLearningSessionAsync the iteration list starts
                // empty, so this iteration gets number 1.
                var iteration = new LearningIteration
                {
                    IterationNumber = _learningData.CurrentSession.Iterations.Count + 1,
                    Timestamp = DateTime.Now,
                    IssueNumber = issueNumber,
                    ActualSpecialCode = actualSpecialCode,
                    ActualZodiac = actualZodiac,
                    Predictions = new List<SourcePrediction>(),
                    WeightAdjustments = new Dictionary<string, double>()
                };

                int hitCount = 0;

                // Every registered source gets one entry and one added prediction per evaluation;
                // it hits when its recorded numbers hold the special number. A source with no
                // recorded numbers takes the current weight as its confidence.
                foreach (var kvp in _learningData.CurrentSession.SourceMetrics)
                {
                    var sourceName = kvp.Key;
                    var metrics = kvp.Value;

                    metrics.TotalPredictions++;
                    metrics.LastPredictionTime = DateTime.Now;

                    // Example: source A recorded [3, 17, 25] and source B recorded nothing. With
                    // special code 17, A is a "Number" hit that keeps its own confidence, B gets
                    // an empty list and "NoHit", and hitCount ends at 1.
                    var prediction = _learningData.CurrentSession.PendingPredictions.GetValueOrDefault(sourceName) ?? new SourcePrediction
                    {
                        SourceName = sourceName,
                        RecommendedNumbers = new List<int>(),
                        RecommendedZodiacs = new List<string>(),
                        Confidence = metrics.CurrentWeight
                    };
                    // The weight in force at evaluation time is stamped onto the prediction,
                    // whatever confidence the prediction carries.
                    prediction.AppliedWeight = metrics.CurrentWeight;
                    prediction.IsHit = prediction.RecommendedNumbers.Contains(actualSpecialCode);
                    prediction.HitType = prediction.IsHit ? "Number" : "NoHit";
                    if (prediction.IsHit)
                    {
                        hitCount++;
                        metrics.TotalHits++;
                    }
                    
                    iteration.Predictions.Add(prediction);
                }

                iteration.HitCount = hitCount;
                _learningData.CurrentSession.Iterations.Add(iteration);
                // Session totals grow by the number of registered sources and by the hits, for
                // example by 2 and 1 in the case above.
                _learningData.CurrentSession.TotalPredictions += iteration.Predictions.Count;
                _learningData.CurrentSession.TotalHits += iteration.HitCount;
                
                // One pattern with ObservationCount 1 and Confidence 0.5 is added per evaluation,
                // which is below the default minimum of 2 in GetEffectivePatterns.
                var pattern = new LearningPattern
                {
                    PatternId = $"pattern_{Guid.NewGuid():N}",
                    PatternType = "ResultEvaluation",
                    Description = $"期号 {issueNumber} 开奖结果评估",
                    Confidence = 0.5,
                    ObservationCount = 1,
                    DiscoveredTime = DateTime.Now,
                    LastValidatedTime = DateTime.Now,
                    RelatedSources = new List<string>()
                };
                
                _learningData.DiscoveredPatterns.Add(pattern);
                
                // 完成当前学习会话
                _learningData.HistoricalSessions.Add(_learningData.CurrentSession);
                // The history list holds this same session object, so the end time set after
                // adding it still appears in history.
                _learningData.CurrentSession.EndTime = DateTime.Now;
                // With the session cleared, the next RecordSourcePredictionAsync starts a fresh
                // session for the next draw's predictions.
                _learningData.CurrentSession = null;

                SaveLearningData();
                LogHelper.LogInfo($"[LLM自我学习] 完成评估: {issueNumber}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 评估更新失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取学习统计信息
        /// </summary>
        public LearningStatistics GetStatistics()
        {
            // Returns the stored object itself, so the caller sees values recomputed by later
            // saves until a load or ClearLearningData replaces it.
            return _learningData.Statistics;
        }

        /// <summary>
        /// 获取最近的学习会话记录
        /// </summary>
        public List<LLMLearningSession> GetRecentLearningSessions(int count = 10)
        {
            // Sessions are ordered newest StartTime first; a count of zero or less gives an empty
            // list.
            return _learningData.HistoricalSessions
                .OrderByDescending(s => s.StartTime)
                .Take(count)
                .ToList();
        }

        /// <summary>
        /// 获取有效的预测模式
        /// </summary>
        public List<LearningPattern> GetEffectivePatterns(int minSuccessCount = 2)
        {
            return _learningData.DiscoveredPatterns
                .Where(p => p.ObservationCount >= minSuccessCount)
                .OrderByDescending(p => p.ObservationCount)
                .ThenByDescending(p => p.Confidence)
                .ToList();
        }

        /// <summary>
        /// 导出学习数据
        /// </summary>
        public void ExportLearningData(string exportPath)
        {
            try
            {
                // Exports the in-memory data as it stands, without pruning or recomputing
                // statistics, and writes straight to the target. Errors are logged and then
                // rethrown.
                var json = JsonConvert.SerializeObject(_learningData, Formatting.Indented);
                File.WriteAllText(exportPath, json);
                LogHelper.LogInfo($"[LLM自我学习] 数据已导出到: {exportPath}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 数据导出失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 导入学习数据
        /// </summary>
        public void ImportLearningData(string importPath)
        {
            try
            {
                if (!File.Exists(importPath))
                {
                    // The catch below logs this exception and rethrows it to the caller.
                    throw new FileNotFoundException("导入文件不存在", importPath);
                }

                var json = File.ReadAllText(importPath);
                var importedData = JsonConvert.DeserializeObject<LLMSelfLearningData>(json);
                
                // A file holding JSON null yields null, and then nothing is merged or saved.
                if (importedData != null)
                {
                    // 合并历史会话
                    if (importedData.HistoricalSessions?.Count > 0)
                    {
                        // Imported items are appended without matching them against existing ones,
                        // so importing the same file twice duplicates its sessions and patterns.
                        // The imported CurrentSession and statistics are ignored.
                        _learningData.HistoricalSessions.AddRange(importedData.HistoricalSessions);
                    }

                    // 合并发现的模式
                    if (importedData.DiscoveredPatterns?.Count > 0)
                    {
                        _learningData.DiscoveredPatterns.AddRange(importedData.DiscoveredPatterns);
                    }

                    // The save prunes imported sessions older than RetentionDays and recomputes
                    // totals. If the last load failed, the merged data stays in memory only.
                    SaveLearningData();
                    LogHelper.LogInfo($"[LLM自我学习] 数据已从 {importPath} 导入");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 数据导入失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 清除学习数据
        /// </summary>
        public void ClearLearningData()
        {
            try
            {
                var sessionCount = _learningData.HistoricalSessions.Count;
                var patternCount = _learningData.DiscoveredPatterns.Count;

                // The lists are cleared in place rather than replaced, so references obtained
                // earlier through GetAllLearningData see them empty.
                _learningData.HistoricalSessions.Clear();
                _learningData.DiscoveredPatterns.Clear();
                _learningData.Statistics = new LearningStatistics();
                _learningData.CurrentSession = null;
                // Clearing everything replaces even a data file that could not be loaded.
                _loadFailed = false;

                SaveLearningData();
                LogHelper.LogInfo($"[LLM自我学习] 已清除所有学习数据: {sessionCount}个会话, {patternCount}个模式");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[LLM自我学习] 清除数据失败: {ex.Message}");
                // SaveLearningData logs its own errors, so anything rethrown here comes only from
                // the steps before it.
                throw;
            }
        }

        /// <summary>
        /// 获取所有学习数据
        /// </summary>
        public LLMSelfLearningData GetAllLearningData()
        {
            // The live object is returned, so changes the caller makes to it are written by the
            // next save.
            return _learningData;
        }

        #endregion
    }
}
