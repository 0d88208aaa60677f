/*
 * Keeps a list of learning-history records in memory and mirrors it to LearningHistory.json in a
 * Data folder under the local application-data directory. The private constructor creates that
 * folder, then the parameterless LoadHistory fills the list from the file. SaveHistory,
 * ImportFromJson and ClearHistory change the list, and each rewrites the whole file through
 * SaveToFile. The query methods sort the in-memory list by Timestamp or OverallAccuracy and return
 * new lists; failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 学习历史查看服务（单例）
    /// </summary>
    public class LearningHistoryService
    {
        // ==================== 单例访问 ====================

        private static readonly Lazy<LearningHistoryService> _lazy = new Lazy<LearningHistoryService>(() => new LearningHistoryService());
        public static LearningHistoryService Instance => _lazy.Value;
        private readonly string _historyFilePath;
        /// <summary>
        /// Insertion order is kept; SaveHistory trims from the front of this list, so the records
        /// it drops are the earliest added, not necessarily the oldest by Timestamp.
        /// </summary>
        private readonly List<LearningHistory> _history;

        private LearningHistoryService()
        {
            string dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Data");
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            _historyFilePath = Path.Combine(dataFolder, "LearningHistory.json");
            // The list must exist before LoadHistory runs, since loading fills it in place.
            _history = new List<LearningHistory>();
            // With no arguments, C# overload resolution picks the private parameterless overload
            // over the public one with an optional parameter, so this call reads the file.
            LoadHistory();
        }

        /// <summary>
        /// 保存学习历史记录
        /// </summary>
        public void SaveHistory(LearningHistory history)
        {
            if (history == null)
            {
                return;
            }

            try
            {
                _history.Add(history);

                // 限制历史记录数量，保留最近500条
                if (_history.Count > 500)
                {
                    // Example: with 501 records, RemoveRange(0, 1) drops the first one, leaving
                    // 500.
                    _history.RemoveRange(0, _history.Count - 500);
                }

                // SaveToFile catches and logs its own errors, so a failed write leaves the record
                // in memory and never reaches the catch below.
                SaveToFile();

                LogHelper.LogInfo($"【学习历史】- 保存学习历史，总预测: {history.TotalPredictions}, 准确率: {history.OverallAccuracy:P1}");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 保存学习历史失败");
            }
        }

        /// <summary>
        /// 获取历史记录（最近N条）
        /// </summary>
        public List<LearningHistory> LoadHistory(int recentN = 100)
        {
            try
            {
                // Newest first by Timestamp; when there are fewer than recentN records, all of
                // them are returned.
                return _history
                    .OrderByDescending(h => h.Timestamp)
                    .Take(recentN)
                    .ToList();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 加载历史记录失败");
                return new List<LearningHistory>();
            }
        }

        /// <summary>
        /// 从文件加载历史记录
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                // A missing file leaves the list empty, JSON that deserializes to null leaves it
                // untouched, and read or parse errors are only logged.
                if (!File.Exists(_historyFilePath))
                {
                    return;
                }

                string json = File.ReadAllText(_historyFilePath);
                var loaded = JsonConvert.DeserializeObject<List<LearningHistory>>(json);

                if (loaded != null)
                {
                    _history.Clear();
                    _history.AddRange(loaded);
                    LogHelper.LogInfo($"【学习历史】- 加载了 {_history.Count} 条历史记录");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 从文件加载失败");
            }
        }

        /// <summary>
        /// 保存到文件
        /// </summary>
        private void SaveToFile()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_history, Formatting.Indented);
                // The whole list is written each time, replacing the file's previous contents.
                File.WriteAllText(_historyFilePath, json);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 保存到文件失败");
            }
        }

        /// <summary>
        /// 导出历史记录到JSON文件
        /// </summary>
        public void ExportToJson(string filePath)
        {
            try
            {
                string json = JsonConvert.SerializeObject(_history, Formatting.Indented);
                File.WriteAllText(filePath, json);
                LogHelper.LogInfo($"【学习历史】- 导出到: {filePath}");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 导出失败");
            }
        }

        /// <summary>
        /// 导入历史记录
        /// </summary>
        public void ImportFromJson(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    LogHelper.LogWarning($"【学习历史】- 文件不存在: {filePath}");
                    return;
                }

                string json = File.ReadAllText(filePath);
                var imported = JsonConvert.DeserializeObject<List<LearningHistory>>(json);

                if (imported != null)
                {
                    // Imported records are appended without removing duplicates, and the
                    // 500-record trim is not applied here; it happens only on the next
                    // SaveHistory.
                    _history.AddRange(imported);
                    SaveToFile();
                    LogHelper.LogInfo($"【学习历史】- 导入了 {imported.Count} 条记录");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 导入失败");
            }
        }

        /// <summary>
        /// 获取准确率趋势（用于图表）
        /// </summary>
        public List<double> GetAccuracyTrend(int count = 50)
        {
            try
            {
                // Takes the count newest records, then reorders them oldest first for plotting.
                // For example, with records at times 1, 2 and 3 and count 2, the result is the
                // accuracy of 2, then of 3.
                return _history
                    .OrderByDescending(h => h.Timestamp)
                    .Take(count)
                    .OrderBy(h => h.Timestamp)
                    .Select(h => h.OverallAccuracy)
                    .ToList();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 获取准确率趋势失败");
                return new List<double>();
            }
        }

        /// <summary>
        /// 获取最佳权重配置
        /// </summary>
        public Dictionary<string, double> GetBestWeights()
        {
            try
            {
                // OrderByDescending is stable, so among equal top accuracies the earliest in list
                // order wins; an empty history gives an empty dictionary.
                var best = _history?
                    .OrderByDescending(h => h.OverallAccuracy)
                    .FirstOrDefault();

                return best?.ModelWeights ?? new Dictionary<string, double>();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【学习历史】- 获取最佳权重失败");
                return new Dictionary<string, double>();
            }
        }

        /// <summary>
        /// 清空历史记录
        /// </summary>
        public void ClearHistory()
        {
            _history.Clear();
            // The file is rewritten as an empty JSON array, not deleted.
            SaveToFile();
        }
    }
}
