/*
 * Keeps, for each lottery type, a JSON file of prediction records keyed by normalized issue
 * number, plus a registry of cards with running prediction and hit counters. The constructor and
 * SetLotteryType start a background load; the mutating methods wait on that task before touching
 * data, and SaveHistory waits too and writes nothing if the load failed. RecordPrediction
 * registers cards and appends one prediction per card per issue. Drawn results arrive later
 * through RecordPrediction's backfill branch, UpdatePreviousPredictionResult or
 * BatchUpdatePredictionResults, which all fill the actual zodiacs and call JudgeRecordPredictions.
 * Every save prunes old records, recomputes aggregate statistics and writes through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 预测历史和卡片统计服务
    /// </summary>
    public class PredictionHistoryService
    {
        /// <summary>
        /// Backing field for Instance, created on first access, so the whole program shares this
        /// single service and its in-memory data.
        /// </summary>
        private static PredictionHistoryService? _instance;
        /// <summary>
        /// JSON path for the current lottery type; SetLotteryType repoints it before starting a new
        /// load.
        /// </summary>
        private string _historyFilePath;
        /// <summary>
        /// The in-memory data; LoadHistory replaces this whole object with one assignment, so a
        /// reference held across a load may point at the old data.
        /// </summary>
        private PredictionHistoryData _historyData;
        private string _lotteryType = "Valrelia";
        /// <summary>
        /// The most recently started background load. Mutating methods wait on it so they neither
        /// read the empty placeholder nor add data that the load would then overwrite.
        /// </summary>
        private Task _loadTask = Task.CompletedTask;
        /// <summary>
        /// Written by the background load and read by SaveHistory on other threads; while true,
        /// every save is skipped so an unreadable file is kept on disk.
        /// </summary>
        private volatile bool _loadFailed;

        // 历史记录保留期限（天）- 180天 (6个月) 以提供足够的历史参考数据
        public int RetentionDays { get; set; } = 180; 

        /// <summary>
        /// Lazily constructs the service on first use, which also starts the first background load.
        /// </summary>
        public static PredictionHistoryService Instance => _instance ??= new PredictionHistoryService();

        private PredictionHistoryService()
        {
            // Empty placeholder so that any read made before the background load finishes sees
            // empty collections rather than null.
            _historyData = new PredictionHistoryData { History = new Dictionary<string, Models.PredictionHistoryRecord>(), Cards = new List<CardInfo>() };
            // Files live in a "Data" folder under the local application data folder, created here
            // if it does not exist.
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            
            // With the default lottery type this gives PredictionHistory_Valrelia.json.
            _historyFilePath = Path.Combine(dataDir, $"PredictionHistory_{_lotteryType}.json");
            
            // 后台异步加载数据，避免在 UI 线程进行同步文件 I/O
            _loadTask = Task.Run(() => LoadHistory());
        }

        /// <summary>
        /// 切换彩种并重新加载该彩种的历史记录
        /// </summary>
        public void SetLotteryType(string lotteryType)
        {
            // Passing the current type does nothing: no reload and no log entry.
            if (_lotteryType != lotteryType)
            {
                _lotteryType = lotteryType;
                // The folder is not created here; SaveHistory creates it before writing if needed.
                var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data");
                _historyFilePath = Path.Combine(dataDir, $"PredictionHistory_{_lotteryType}.json");
                // Until this load assigns its result, _historyData still holds the previous type's
                // data; later waits on _loadTask wait for this new load.
                _loadTask = Task.Run(() => LoadHistory());
                LogHelper.LogInfo($"[预测历史] 切换到彩种: {lotteryType}");
            }
        }
        
        /// <summary>
        /// 加载历史记录
        /// </summary>
        private void LoadHistory()
        {
            // Any read, parse or repair exception goes to the catch, which leaves _historyData as
            // it was.
            try
            {
                PredictionHistoryData? loadedData = null;
                if (File.Exists(_historyFilePath))
                {
                    string jsonContent = File.ReadAllText(_historyFilePath);
                    loadedData = JsonConvert.DeserializeObject<PredictionHistoryData>(jsonContent);
                }

                // A missing file, or content that deserializes to null, yields fresh empty data,
                // and that counts as a successful load.
                if (loadedData == null)
                {
                    loadedData = new PredictionHistoryData { History = new Dictionary<string, Models.PredictionHistoryRecord>(), Cards = new List<CardInfo>() };
                }

                // The JSON may omit these members or set them to null; the rest of the class
                // relies on both collections being non-null.
                if (loadedData.History == null)
                {
                    loadedData.History = new Dictionary<string, Models.PredictionHistoryRecord>();
                }
                if (loadedData.Cards == null)
                {
                    loadedData.Cards = new List<CardInfo>();
                }
                
                // 🔥 [逻辑自愈] 自动过滤掉异常的超前判定记录 (半成品数据)
                var latestKnown = GlobalDataManager.LatestKnownIssueNumber;
                // Keys are the normalized digit strings stored by RecordPrediction. They are
                // compared as strings against the latest known issue, so with a latest of "1049",
                // the key "1050" counts as ahead. This ordering is numeric only when both have the
                // same length.
                if (!string.IsNullOrEmpty(latestKnown))
                {
                    // The keys are copied into a list first, so removing entries below does not
                    // change the collection being enumerated.
                    var corruptedKeys = loadedData.History.Keys
                        .Where(k => string.Compare(k, latestKnown) > 0)
                        .ToList();
                    
                    int releasedCount = 0;
                    foreach (var key in corruptedKeys)
                    {
                        // Only records that are ahead and already carry at least one non-empty
                        // drawn zodiac are removed. Ahead records without results are kept as
                        // pending predictions.
                        var record = loadedData.History[key];
                        // 超前的记录中已回填了开奖结果的视为脏数据
                        if (record.ActualZodiacs != null && record.ActualZodiacs.Any(z => !string.IsNullOrEmpty(z)))
                        {
                            loadedData.History.Remove(key);
                            releasedCount++;
                        }
                    }
                    
                    if (releasedCount > 0)
                    {
                        LogHelper.LogWarning($"[预测历史-自愈] 已自动剔除 {releasedCount} 条虚假的超前判定记录(脏数据)。");
                    }
                }
                
                // The loaded data replaces the current data in one assignment, after all repairs.
                // If reading or parsing throws, the catch logs, the previous data stays in use,
                // and saves are held back so the file is not overwritten.
                _historyData = loadedData;
                // A successful load clears the flag, so a failure from an earlier load no longer
                // blocks saves.
                _loadFailed = false;

            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史] 加载失败(重置数据): {ex.Message}");
                // From now on SaveHistory returns early. That lasts until a later load succeeds or
                // ClearAllHistory resets the flag.
                _loadFailed = true;
            }
        }
        
        /// <summary>
        /// 保存历史记录 (原子化写入)
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                // Waiting first stops a save from writing the empty placeholder over the file
                // while it is still loading, and makes _loadFailed reflect the latest load.
                _loadTask.Wait();
                if (_loadFailed)
                {
                    LogHelper.LogWarning($"[预测历史] 历史文件未能加载，跳过保存: {_historyFilePath}");
                    return;
                }
                // Old records are pruned before the statistics are recomputed, so the totals
                // written to the file match the history that is actually saved.
                _historyData.LastUpdated = DateTime.Now;
                
                // 清理过期记录
                CleanupOldRecords();
                
                // 更新统计信息
                UpdateStatistics();

                // 序列化
                var jsonContent = JsonConvert.SerializeObject(_historyData, Newtonsoft.Json.Formatting.Indented);

                // 确保目录存在 (防止 Directory not found 异常)
                var directory = Path.GetDirectoryName(_historyFilePath);
                // Covers a Data folder deleted after construction, or a path for a lottery type
                // chosen later.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // 原子化写入 (Write to Temp, then Move)
                var tempPath = _historyFilePath + ".tmp";
                // The full JSON goes to a sibling file ending in ".tmp" first, so a failed write
                // leaves the existing history file untouched.
                File.WriteAllText(tempPath, jsonContent);

                // 目标文件已存在时先删除，避免 Move 失败 (IOException: File already exists)
                if (File.Exists(_historyFilePath))
                {
                    // File.Move does not overwrite an existing file, so the old file is deleted
                    // first; a .tmp left from a failed attempt is overwritten by the next write.
                    File.Delete(_historyFilePath);
                }
                File.Move(tempPath, _historyFilePath);

            }
            catch (Exception ex)
            {
                // Failures are only logged; callers get no signal, and the in-memory changes stay
                // in place for the next save.
                LogHelper.LogError($"[预测历史] 文件持久化失败(致命): {ex.Message}");
                LogHelper.LogError($"  - 目标路径: {_historyFilePath}");
                // 写文件失败不抛出异常，避免影响主流程
            }
        }

        /// <summary>
        /// 归一化期号为纯数字格式 (带 "-" 时取最后两段的数字)
        /// </summary>
        public static string NormalizeIssue(string issue)
        {
            // Null or empty input gives "", which is also what a string without digits produces.
            if (string.IsNullOrEmpty(issue)) return "";
            // With a hyphen, only the last two segments are kept. For example "A-12-345" splits
            // into A, 12 and 345, and becomes "12345". Without one, "No.12345" becomes "12345".
            if (issue.Contains("-"))
            {
                var parts = issue.Split('-');
                // Splitting a string that contains '-' always gives at least two parts, so this
                // branch is taken whenever the hyphen test passes; "12-" gives "12".
                if (parts.Length >= 2)
                    return new string((parts[parts.Length - 2] + parts[parts.Length - 1]).Where(char.IsDigit).ToArray());
            }
            return new string(issue.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// 注册卡片（首次使用时）
        /// </summary>
        public string RegisterCard(string cardName, string source, string? customName = null)
        {
            // Waits for the load so the lookup sees the file's cards and a new card is not added
            // to data that is about to be replaced.
            _loadTask.Wait();
            // 按名称查找卡片，而不是按来源（因为所有卡片来源都是 "formula"）
            var existingCard = _historyData.Cards.FirstOrDefault(c => c.CardName == cardName);
            if (existingCard != null)
            {
                // 如果提供了自定义名称且不同，更新自定义名称
                if (!string.IsNullOrEmpty(customName) && existingCard.CustomName != customName)
                {
                    existingCard.CustomName = customName;
                }
                // For an existing card only the in-memory copy changes; the next save persists it.
                existingCard.LastActiveTime = DateTime.Now;
                return existingCard.CardId;
            }
            
            // 新卡片 - 如果没有指定自定义名称，使用系统名称
            var newCard = new CardInfo
            {
                CardId = $"card_{Guid.NewGuid():N}",
                CardName = cardName,
                CustomName = customName ?? cardName,
                Source = source,
                CreatedTime = DateTime.Now,
                LastActiveTime = DateTime.Now
            };
            
            _historyData.Cards.Add(newCard);
            // Each new card causes a full save, including cleanup and statistics, so a batch in
            // RecordPrediction may save several times.
            SaveHistory();
            
            LogHelper.LogInfo($"[预测历史] 注册新卡片: {cardName} ({customName}) (ID: {newCard.CardId})");
            return newCard.CardId;
        }
        
        /// <summary>
        /// 卡片重命名
        /// </summary>
        public bool RenameCard(string cardId, string newName)
        {
            // Returns false without saving when no card has the ID.
            _loadTask.Wait();
            var card = _historyData.Cards.FirstOrDefault(c => c.CardId == cardId);
            if (card != null)
            {
                card.CustomName = newName;
                SaveHistory();
                LogHelper.LogInfo($"[预测历史] 卡片重命名: {cardId} -> {newName}");
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// 获取卡片的持久化自定义名称
        /// </summary>
        public string? GetStoredCustomName(string cardName)
        {
            // Looks up by CardName, not CardId, and returns null when no card matches.
            return _historyData.Cards.FirstOrDefault(c => c.CardName == cardName)?.CustomName;
        }
        
        /// <summary>
        /// 获取所有已注册的卡片（用于算法管理页面的显示）
        /// </summary>
        public List<CardInfo> GetRegisteredCards()
        {
            // 返回所有卡片，算法管理界面需要展示完整卡片列表
            return _historyData.Cards.ToList();
        }
        
        /// <summary>
        /// 记录本期的预测（支持批量或单期增量）
        /// </summary>
        public void RecordPrediction(string issueNumber, string lotteryType, 
            List<(string cardName, string source, string customName, string predictedZodiac, string predictedZodiacEmoji, bool isHit, string hitType, 
                  (double confidence, int rank, double score, int currentStreak, int maxStreak, int recent5Hits, int recommendationFrequency) param)> predictions,
            List<string>? actualZodiacs = null, int actualSpecialCode = 0, List<int>? actualNumbers = null)
        {
            try
            {
                // Everything runs inside the try, so a failure is logged and swallowed; records
                // already changed in memory stay changed.
                _loadTask.Wait();
                // The History key is the normalized issue, while the record itself keeps the
                // caller's original IssueNumber.
                string normalizedIssue = NormalizeIssue(issueNumber);
                PredictionHistoryRecord record;
                bool isNewRecord = false;

                // An existing issue is extended: results may be backfilled, and only cards without
                // a prediction for this issue are added.
                if (_historyData.History.ContainsKey(normalizedIssue))
                {
                    record = _historyData.History[normalizedIssue];
                    LogHelper.LogInfo($"[预测历史] ☁️ 这期({issueNumber})已有记录，进入增量追加模式...");
                    
                    // 🔥 [优化] 如果是历史回填(带实际号码且旧记录为空)，更新记录并触发判定
                    if (actualZodiacs != null && actualZodiacs.Count > 0 && (record.ActualZodiacs == null || record.ActualZodiacs.Count == 0))
                    {
                        LogHelper.LogInfo($"[预测历史] 🔄 检测到历史数据回填: {issueNumber}");
                        record.ActualZodiacs = actualZodiacs;
                        // The last drawn zodiac becomes the special one; for the list [A, B, C] it
                        // is C.
                        record.ActualZodiac = actualZodiacs.LastOrDefault() ?? "";
                        record.ActualSpecialCode = actualSpecialCode;
                        
                        // 立即进行判定
                        JudgeRecordPredictions(record);
                        // Reusing the new-record flag makes sure a save happens even if no
                        // prediction is added; the later reassignment to the same key is harmless.
                        isNewRecord = true; // 标记为需要保存
                    }
                }
                else
                {
                    isNewRecord = true;
                    // A new record without results keeps an empty zodiac list and stays pending
                    // until a later update fills it.
                    string lastActual = (actualZodiacs != null && actualZodiacs.Count > 0) ? actualZodiacs.Last() : "";
                    record = new PredictionHistoryRecord
                    {
                        IssueNumber = issueNumber,
                        LotteryType = lotteryType,
                        ActualZodiac = lastActual,
                        ActualZodiacs = actualZodiacs ?? new List<string>(),
                        ActualSpecialCode = actualSpecialCode,
                        ActualNumbers = actualNumbers ?? new List<int>(),
                        RecordTime = DateTime.Now
                    };
                }
                
                int addedCount = 0;
                foreach (var p in predictions)
                {
                    // RegisterCard may already save the file for a new card, before this record
                    // has been stored in History.
                    string cardId = RegisterCard(p.cardName, p.source, p.customName);

                    // 🔥 [严苛增量写入] 检查 record 中是否已有该卡片的预测结果
                    if (record.Predictions.Any(p2 => p2.CardId == cardId))
                    {
                        // 该卡片本期已有记录
                        continue; 
                    }

                    // 🔥 过滤规则：如果该卡片该期 frequency 为 1，强制判定为不命中 (isHit = false)
                    bool finalIsHit = p.isHit;
                    // For example, isHit true with recommendationFrequency 1 and hitType "special"
                    // is stored as IsHit false, while HitType stays "special". Other hit types are
                    // not filtered.
                    if (finalIsHit && p.param.recommendationFrequency == 1)
                    {
                        // 只有对【特码】预测应用此过滤
                        if (p.hitType == "特码" || p.hitType == "special")
                        {
                            finalIsHit = false;
                            LogHelper.LogInfo($"[命中判定] ⚠️ 卡片 {p.cardName} 在当期频次为1，触发过滤规则，标记为不命中。");
                        }
                    }
                    
                    // 🔥 [最终判别层] 记录卡片明细
                    record.Predictions.Add(new CardPrediction
                    {
                        CardId = cardId,
                        CardName = p.cardName,
                        CustomName = p.customName,
                        PredictedZodiac = p.predictedZodiac,
                        PredictedZodiacEmoji = p.predictedZodiacEmoji,
                        IsHit = finalIsHit,
                        HitType = p.hitType,
                        Confidence = p.param.confidence,
                        Rank = p.param.rank,
                        Score = p.param.score,
                        CurrentStreak = p.param.currentStreak,
                        MaxStreak = p.param.maxStreak,
                        Recent5Hits = p.param.recent5Hits,
                        RecommendationFrequency = p.param.recommendationFrequency,
                        SourceType = p.source,
                        OriginalSourceModule = p.source == "aggregation" ? p.cardName : string.Empty
                    });
                    
                    // 更新卡片统计
                    var card = _historyData.Cards.FirstOrDefault(c => c.CardId == cardId);
                    // The card always exists right after RegisterCard. Its counters change only
                    // here and in ClearCardHistory; JudgeRecordPredictions does not adjust them.
                    if (card != null)
                    {
                        card.TotalPredictions++;
                        if (finalIsHit) card.TotalHits++;
                        card.LastActiveTime = DateTime.Now;
                    }

                    addedCount++;
                }

                // 只有在有新增预测或者有新记录时才保存磁盘
                if (isNewRecord || addedCount > 0)
                {
                    // 统计
                    record.TotalPredictions = record.Predictions.Count;
                    // Both counts are recomputed over the record's whole list, not only over the
                    // predictions added in this call.
                    record.HitCount = record.Predictions.Count(p => p.IsHit);

                    if (isNewRecord)
                    {
                        // A new issue is stored even when every incoming prediction was skipped or
                        // the list was empty.
                        _historyData.History[normalizedIssue] = record;
                    }
                    
                    // Saves once more for the record, after any saves RegisterCard made for new
                    // cards.
                    SaveHistory();
                    LogHelper.LogInfo($"[预测历史] ✅ {issueNumber}期 成功写入/追加 {addedCount} 条新记录。");
                }
                else
                {
                    // Reached only for an existing issue with no backfill and no new card
                    // predictions; nothing is written.
                    LogHelper.LogInfo($"[预测历史] ⚠️ {issueNumber}期 所有传入预测均已存在，无数据更新。");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史] 记录失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 批量更新预测历史 (供自动回溯使用)
        /// 直接在 Service 层进行批量原子化操作
        /// </summary>
        public void BatchUpdatePredictionResults(Dictionary<string, (List<string> actualZodiacs, int actualSpecialCode)> batchData)
        {
            // Null or empty input returns at once, without waiting for the load.
            if (batchData == null || batchData.Count == 0) return;

            bool hasUpdates = false;
            try
            {
                _loadTask.Wait();
                // 预计算 batchData 的归一化键，用于快速匹配
                var normalizedBatch = batchData.ToDictionary(kv => NormalizeIssue(kv.Key), kv => kv.Value);

                // Only record contents change inside the loop, never the dictionary itself, so
                // enumerating it directly is fine.
                foreach (var pair in _historyData.History)
                {
                    var record = pair.Value;
                    // Normalizing the stored IssueNumber gives the same string as the key for
                    // records written by RecordPrediction.
                    string normalizedIssue = NormalizeIssue(record.IssueNumber);
                    
                    // 如果历史记录还没开奖(ActualZodiac为空 或 任何卡片结果为pending)
                    if ((record.ActualZodiacs == null || record.ActualZodiacs.Count == 0 || 
                        record.Predictions.Any(p => p.HitType == "pending")) &&
                        normalizedBatch.ContainsKey(normalizedIssue))
                    {
                        var actual = normalizedBatch[normalizedIssue];
                        
                        // An entry with an empty zodiac list is ignored and the record stays
                        // pending.
                        if (actual.actualZodiacs != null && actual.actualZodiacs.Count > 0)
                        {
                            LogHelper.LogInfo($"[预测历史-批量] 正在回溯判奖: {record.IssueNumber} (归一化: {normalizedIssue})");
                            record.ActualZodiacs = actual.actualZodiacs;
                            record.ActualZodiac = actual.actualZodiacs.LastOrDefault() ?? "";
                            record.ActualSpecialCode = actual.actualSpecialCode;
                            
                            // 调用统一判定逻辑
                            JudgeRecordPredictions(record);
                            // A single save happens after the loop, and only if at least one
                            // record was judged.
                            hasUpdates = true;
                        }
                    }
                }

                if (hasUpdates)
                {
                    SaveHistory();
                    LogHelper.LogInfo($"[预测历史-批量] 批量判定完成并已保存。");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史-批量] 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 独立判定逻辑：计算每张卡片的命中情况和命中数量
        /// </summary>
        private void JudgeRecordPredictions(PredictionHistoryRecord record)
        {
            // With no results nothing changes, not even the record's counts.
            if (record.ActualZodiacs == null || record.ActualZodiacs.Count == 0) return;

            foreach (var card in record.Predictions)
            {
                // Predictions with a blank zodiac keep their previous IsHit and HitType.
                string predictedZodiac = card.PredictedZodiac?.Trim() ?? "";
                if (string.IsNullOrEmpty(predictedZodiac)) continue;

                // 清理实际开出的生肖数组，去除其中的所有空格和空元素
                var cleanActuals = record.ActualZodiacs.Select(s => s?.Trim() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();
                
                bool isRegularHit = false;
                // 任意一个开出的生肖与预测相互包含即视为命中
                foreach (var actualZodiac in cleanActuals)
                {
                    // Matching is by ordinal containment in either direction. A predicted "XY"
                    // hits an actual "Y", and a predicted "Y" hits an actual "XY".
                    if (actualZodiac.Contains(predictedZodiac) || predictedZodiac.Contains(actualZodiac))
                    {
                        isRegularHit = true;
                        break;
                    }
                }
                
                // The stored result is overwritten, including any value forced by the frequency
                // filter in RecordPrediction.
                card.IsHit = isRegularHit;

                if (card.IsHit)
                {
                    // 🔥 特码判定必须同时满足：1. 命中了开出的 ActualZodiacs 2. 匹配了 ActualZodiac (开奖实际的特码生肖)
                    // 如果开奖记录中的特码 ActualZodiac 存在，则只有命中特码的才能被判定为 special
                    string specialZodiac = record.ActualZodiac?.Trim() ?? "";
                    // Every update path sets ActualZodiac to the last drawn zodiac, so a hit on
                    // that zodiac is "special" and a hit on any other is "regular"; if
                    // ActualZodiac is empty, every hit is "regular".
                    if (!string.IsNullOrEmpty(specialZodiac) && (specialZodiac.Contains(predictedZodiac) || predictedZodiac.Contains(specialZodiac)))
                    {
                        card.HitType = "special";
                    }
                    else
                    {
                        card.HitType = "regular";
                    }
                }
                else
                {
                    // Misses get HitType "miss", which also takes them out of the batch method's
                    // "pending" check.
                    card.HitType = "miss";
                }
            }
            
            // 同步统计数
            record.HitCount = record.Predictions.Count(p => p.IsHit);
            record.TotalPredictions = record.Predictions.Count;
        }
        
        /// <summary>
        /// 更新上一期的预测结果（在看到开奖号码后调用）
        /// </summary>
        public void UpdatePreviousPredictionResult(string previousIssueNumber, List<string> actualZodiacs, int actualSpecialCode)
        {
            try
            {
                _loadTask.Wait();
                // 🔥 [逻辑拦截] 绝对禁止更新超出数据源最新期数的记录
                var latestKnown = GlobalDataManager.LatestKnownIssueNumber;
                // The raw issue string is compared with the latest known issue as a string; an
                // issue that sorts after it is rejected without any change.
                if (!string.IsNullOrEmpty(latestKnown) && string.Compare(previousIssueNumber, latestKnown) > 0)
                {
                    LogHelper.LogWarning($"[预测历史-拦截] 拒绝更新未来期号{previousIssueNumber}的对错判定");
                    return;
                }

                // 只有在实际生肖存在且本地已有该期预测记录时才更新
                if (actualZodiacs == null || actualZodiacs.Count == 0) return;

                // The issue is looked up as given, without NormalizeIssue, so it only matches when
                // the caller passes the normalized form used for the keys.
                if (!_historyData.History.ContainsKey(previousIssueNumber))
                {
                    // 如果历史记录中完全没有这一期，直接忽略，绝对不创建“假数据”记录
                    return;
                }

                var record = _historyData.History[previousIssueNumber];
                // Unlike the backfill in RecordPrediction, any existing results are overwritten
                // here.
                record.ActualZodiacs = actualZodiacs;
                record.ActualZodiac = actualZodiacs.LastOrDefault() ?? "";
                record.ActualSpecialCode = actualSpecialCode;
                
                // 使用统一的独立判定逻辑
                JudgeRecordPredictions(record);
                
                // Saves even when judging changed nothing.
                SaveHistory();
                
                LogHelper.LogInfo($"[预测历史-更新] ✅ 已更新{previousIssueNumber}期的对错: 开奖={string.Join(",", record.ActualZodiacs)}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史-更新] 更新失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取卡片的历史预测数据（按卡片名称查询，用于显示历史命中点）
        /// 只返回最近N期中实际存在预测记录的期数
        /// </summary>
        public List<(string issueNumber, string prediction, string actual, bool isHit, string hitType)> GetCardHistoryByName(string cardName, int count = 10)
        {
            var history = new List<(string, string, string, bool, string)>();
            
            try
            {
                // Matches either the system name or the custom name, taking the first card in
                // registry order.
                var card = _historyData.Cards.FirstOrDefault(c => c.CardName == cardName || c.CustomName == cardName);
                if (card == null) return history;
                
                // 按期号降序排列（最新的在前），筛选包含此卡片预测的记录，然后取最近的count期
                var allRecordsWithCard = _historyData.History
                    .OrderByDescending(kv => kv.Key)
                    .Select(kv => kv.Value)
                    .Where(r => r.Predictions.Any(p => p.CardId == card.CardId))
                    .GroupBy(r => r.IssueNumber) // 防止重复期数
                    .Select(g => g.First())
                    .Take(count)
                    .ToList();
                
                foreach (var record in allRecordsWithCard)
                {
                    var prediction = record.Predictions.FirstOrDefault(p => p.CardId == card.CardId);
                    if (prediction != null)
                    {
                        // The actual value is all drawn zodiacs joined with commas. Any exception
                        // is caught below, and the entries gathered so far are returned.
                        history.Add((
                            record.IssueNumber,
                            prediction.PredictedZodiac,
                            string.Join(",", record.ActualZodiacs),
                            prediction.IsHit,
                            prediction.HitType
                        ));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史] 获取卡片历史失败: {ex.Message}");
            }
            
            return history;
        }

        /// <summary>
        /// 获取卡片的历史预测数据（按ID查询，用于显示历史命中点）
        /// </summary>
        public List<(string issueNumber, string prediction, string actual, bool isHit)> GetCardHistory(string cardId, int count = 10)
        {
            // The same query as GetCardHistoryByName, keyed directly by card ID and without a hit
            // type.
            var history = new List<(string, string, string, bool)>();
            
            try
            {
                var records = _historyData.History
                    .OrderByDescending(kv => kv.Key)
                    .Select(kv => kv.Value)
                    .Where(r => r.Predictions.Any(p => p.CardId == cardId))
                    .GroupBy(r => r.IssueNumber)
                    .Select(g => g.First())
                    .Take(count)
                    .ToList();
                
                foreach (var record in records)
                {
                    var prediction = record.Predictions.FirstOrDefault(p => p.CardId == cardId);
                    if (prediction != null)
                    {
                        // Unlike the by-name variant, the actual value here is only the special
                        // zodiac in ActualZodiac.
                        history.Add((
                            record.IssueNumber,
                            prediction.PredictedZodiac,
                            record.ActualZodiac,
                            prediction.IsHit
                        ));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史] 获取卡片历史失败: {ex.Message}");
            }
            
            return history;
        }

        /// <summary>
        /// 历史回填入口
        /// </summary>
        public void BackfillHistory(List<CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult> results)
        {
            // 已在预测算法循环中由 RecordPrediction 自动实现
        }
        
        /// <summary>
        /// 获取某一期的预测记录
        /// </summary>
        public List<CardPrediction> GetIssuePredictions(string issueNumber)
        {
            // The key is used as given, without normalization. The returned list belongs to the
            // record, so changing it changes stored history.
            if (_historyData.History.ContainsKey(issueNumber))
            {
                return _historyData.History[issueNumber].Predictions;
            }
            return new List<CardPrediction>();
        }
        
        /// <summary>
        /// 获取卡片信息
        /// </summary>
        public CardInfo? GetCardInfo(string cardId)
        {
            // Returns null when no card has the ID.
            return _historyData.Cards.FirstOrDefault(c => c.CardId == cardId);
        }
        
        /// <summary>
        /// 删除卡片及其所有预测记录
        /// </summary>
        public void DeleteCard(string uniqueIdOrName)
        {
            try
            {
                _loadTask.Wait();
                // 优先使用唯一ID查找，兼容名称匹配（向后兼容）
                var card = _historyData.Cards.FirstOrDefault(c => 
                    c.CardId == uniqueIdOrName || 
                    c.CardName == uniqueIdOrName || 
                    c.CustomName == uniqueIdOrName);
                
                if (card == null)
                {
                    LogHelper.LogWarning($"[删除卡片] 未找到匹配的卡片: {uniqueIdOrName}");
                    return;
                }
                
                string cardId = card.CardId;
                string cardName = card.CardName;
                int deletedRecords = 0;
                
                // 删除历史记录中的预测
                foreach (var record in _historyData.History.Values)
                {
                    int before = record.Predictions.Count;
                    // Predictions are removed if either the ID or the card name matches, so
                    // predictions stored under another ID with the same card name go too.
                    record.Predictions.RemoveAll(p => p.CardId == cardId || p.CardName == cardName);
                    deletedRecords += (before - record.Predictions.Count);
                    
                    // 重新计算统计
                    if (before != record.Predictions.Count)
                    {
                        // Counts are recomputed only for records that actually lost predictions.
                        record.TotalPredictions = record.Predictions.Count;
                        record.HitCount = record.Predictions.Count(p => p.IsHit);
                    }
                }
                
                // 删除卡片
                _historyData.Cards.Remove(card);
                
                // Records left with no predictions stay in History; only the card and its
                // predictions are removed.
                SaveHistory();
                LogHelper.LogInfo($"[删除卡片] 成功删除卡片 {cardName} (ID: {cardId}) 及其 {deletedRecords} 条历史预测记录");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[删除卡片] 失败: {ex.Message}");
                // Unlike most methods here, the error is rethrown after logging, so callers see
                // the failure.
                throw;
            }
        }
        
        /// <summary>
        /// 获取所有注册的卡片列表
        /// </summary>
        public List<CardInfo> GetAllCards()
        {
            // Same as GetRegisteredCards: a new list sharing the stored CardInfo objects.
            return _historyData.Cards.ToList();
        }
        
        /// <summary>
        /// 清理过期记录
        /// </summary>
        private void CleanupOldRecords()
        {
            try
            {
                // Age is measured by RecordTime, set when the record was created. With 180 days, a
                // record is removed at the first save more than 180 days later, even if its
                // results were filled in recently.
                var cutoffDate = DateTime.Now.AddDays(-RetentionDays);
                // Keys are gathered first because entries cannot be removed from the dictionary
                // while it is being enumerated.
                var issuesToRemove = _historyData.History
                    .Where(kv => kv.Value.RecordTime < cutoffDate)
                    .Select(kv => kv.Key)
                    .ToList();
                
                if (issuesToRemove.Count > 0)
                {
                    foreach (var issue in issuesToRemove)
                    {
                        _historyData.History.Remove(issue);
                    }
                    LogHelper.LogInfo($"[预测历史] 清理了{issuesToRemove.Count}条过期记录（保留{RetentionDays}天）");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史] 清理过期记录失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 更新统计信息
        /// </summary>
        private void UpdateStatistics()
        {
            try
            {
                // Record totals come from each record's stored counts, which the writing methods
                // keep in sync.
                _historyData.Statistics.TotalRecords = _historyData.History.Count;
                _historyData.Statistics.TotalCards = _historyData.Cards.Count;
                
                int totalPredictions = _historyData.History.Sum(h => h.Value.TotalPredictions);
                int totalHits = _historyData.History.Sum(h => h.Value.HitCount);
                // Given as a percentage: 30 hits out of 120 predictions gives 25; with no
                // predictions it is 0.
                _historyData.Statistics.OverallHitRate = totalPredictions > 0 
                    ? (totalHits / (double)totalPredictions) * 100 
                    : 0;
                
                // 找出最佳卡片
                var bestCard = _historyData.Cards
                    .Where(c => c.TotalPredictions >= 10)
                    .OrderByDescending(c => c.HistoricalHitRate)
                    .FirstOrDefault();
                
                if (bestCard != null)
                {
                    _historyData.Statistics.BestCardId = bestCard.CardId;
                    _historyData.Statistics.BestCardHitRate = bestCard.HistoricalHitRate;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测历史] 更新统计信息失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取统计信息
        /// </summary>
        public HistoryStatistics GetStatistics()
        {
            // Returns the live object, which the next save updates in place.
            return _historyData.Statistics;
        }
        
        /// <summary>
        /// 设置记录保留期限
        /// </summary>
        public void SetRetentionDays(int days)
        {
            // Zero or negative values are ignored. A new value takes effect at the next save's
            // cleanup.
            if (days > 0)
            {
                RetentionDays = days;
                LogHelper.LogInfo($"[预测历史] 设置记录保留期限: {days}天");
            }
        }
        
        /// <summary>
        /// 清除单个卡片的历史记录（不删除卡片本身）
        /// </summary>
        public void ClearCardHistory(string uniqueId)
        {
            try
            {
                _loadTask.Wait();
                // 按名称或自定义名称查找卡片
                var card = _historyData.Cards.FirstOrDefault(c => c.CardName == uniqueId || c.CustomName == uniqueId);
                if (card == null)
                {
                    LogHelper.LogWarning($"[清除历史] 未找到卡片: {uniqueId}");
                    return;
                }
                
                string cardId = card.CardId;
                int deletedRecords = 0;
                
                // 删除历史记录中该卡片的预测
                foreach (var record in _historyData.History.Values)
                {
                    int before = record.Predictions.Count;
                    // Removes by card ID only, unlike DeleteCard, which also matches by name.
                    record.Predictions.RemoveAll(p => p.CardId == cardId);
                    deletedRecords += (before - record.Predictions.Count);
                    
                    // 重新计算统计
                    record.TotalPredictions = record.Predictions.Count;
                    record.HitCount = record.Predictions.Count(p => p.IsHit);
                }
                
                // 重置卡片统计
                card.TotalPredictions = 0;
                card.TotalHits = 0;
                
                SaveHistory();
                LogHelper.LogInfo($"[清除历史] 已清除卡片 {uniqueId} 的 {deletedRecords} 条历史记录");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[清除历史] 失败: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 清除所有历史记录
        /// </summary>
        public void ClearAllHistory()
        {
            try
            {
                // Waiting first stops a running load from putting the old data back after the
                // clear.
                _loadTask.Wait();
                int totalRecords = _historyData.History.Count;
                int totalCards = _historyData.Cards.Count;
                
                // The collections are cleared in place, so lists and dictionaries returned earlier
                // by this service become empty too.
                _historyData.History.Clear();
                _historyData.Cards.Clear();
                _historyData.Statistics = new HistoryStatistics();
                // Clearing everything replaces even a history file that could not be loaded.
                _loadFailed = false;
                
                // Writes an empty history that replaces the file on disk.
                SaveHistory();
                LogHelper.LogInfo($"[清除历史] 已清除所有历史: {totalRecords}期记录, {totalCards}张卡片");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[清除所有历史] 失败: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 获取所有预测历史
        /// </summary>
        public Dictionary<string, PredictionHistoryRecord> GetAllHistory()
        {
            // Returns the live dictionary; changes made by callers are saved with the next save.
            return _historyData.History;
        }
    }
}
