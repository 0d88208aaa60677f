/*
 * Keeps an in-memory, process-wide log of model predictions per issue, scores each one once the
 * drawn numbers for that issue are supplied, and summarises the scores. RecordPrediction stores a
 * prediction for an issue, and VerifyPrediction later fills in every still-open record with that
 * issue number. Only verified records feed the accuracy queries. All reads and writes of the
 * shared record list go through one lock object, and the list is trimmed to the newest 1000
 * entries. The statistics methods build on GetModelAccuracy and return a small result type or
 * formatted text.
 */
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 准确率追踪统计结果
    /// </summary>
    public class TrackerStatistics
    {
        /// <summary>
        /// 总记录数
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// 已验证记录数
        /// </summary>
        public int VerifiedRecords { get; set; }

        /// <summary>
        /// 待验证记录数
        /// </summary>
        public int PendingRecords { get; set; }

        /// <summary>
        /// 平均命中率（百分比）
        /// </summary>
        public double AverageHitRate { get; set; }

        /// <summary>
        /// 各模型准确率
        /// </summary>
        public Dictionary<string, double> ModelAccuracies { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>
    /// 模型统计结果
    /// </summary>
    public class ModelStatistics
    {
        /// <summary>
        /// 最近命中率（百分比）
        /// </summary>
        public double RecentHitRate { get; set; }
    }

    /// <summary>
    /// 准确率追踪器 - 记录和分析模型准确率
    /// </summary>
    public class AccuracyTracker
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first access to Instance, and in its default
        /// mode the constructor runs once even when the first calls are concurrent.
        /// </summary>
        private static readonly Lazy<AccuracyTracker> _lazy = new Lazy<AccuracyTracker>(() =>
            new AccuracyTracker());

        public static AccuracyTracker Instance => _lazy.Value;

        /// <summary>
        /// Kept in insertion order, so index 0 is the oldest prediction, which is what the trimming
        /// in RecordPrediction removes first.
        /// </summary>
        private readonly List<AccuracyRecord> _records;
        /// <summary>
        /// Guards _records. A C# lock is reentrant for the thread that holds it, so methods already
        /// inside it can call GetAllModelAccuracies and GetModelAccuracy without deadlocking.
        /// </summary>
        private readonly object _lock = new object();

        private AccuracyTracker()
        {
            _records = new List<AccuracyRecord>();
        }

        /// <summary>
        /// 记录模型预测结果
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <param name="issueNumber">期号</param>
        /// <param name="predicted">预测号码列表</param>
        public void RecordPrediction(string modelName, string issueNumber, List<int> predicted)
        {
            // Only the model name and the list are checked. An empty issue number is still stored,
            // and the same model may record the same issue more than once, each call giving its
            // own record.
            if (string.IsNullOrWhiteSpace(modelName) || predicted == null)
                return;

            try
            {
                lock (_lock)
                {
                    // The predicted numbers are copied, so later changes to the caller's list do
                    // not alter a stored prediction.
                    var record = new AccuracyRecord
                    {
                        ModelName = modelName,
                        IssueNumber = issueNumber,
                        Predicted = new List<int>(predicted),
                        PredictedAt = DateTime.Now
                    };

                    _records.Add(record);

                    // 限制历史记录数量（保留最近1000条）
                    if (_records.Count > 1000)
                    {
                        // Records arrive one at a time, so the count is normally 1001 here and
                        // just the single oldest record is dropped. Pending records are removed
                        // just like verified ones.
                        _records.RemoveRange(0, _records.Count - 1000);
                    }
                }

                LogHelper.LogInfo($"【准确率追踪】- 记录预测: {modelName} - {issueNumber}");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【准确率追踪】- 记录预测失败");
            }
        }

        /// <summary>
        /// 验证预测结果（开奖后调用）
        /// </summary>
        /// <param name="issueNumber">期号</param>
        /// <param name="actual">实际开出号码</param>
        public void VerifyPrediction(string issueNumber, List<int> actual)
        {
            if (string.IsNullOrWhiteSpace(issueNumber) || actual == null)
                return;

            try
            {
                lock (_lock)
                {
                    // Every unverified record with this issue number is updated, across all
                    // models. Records already verified are left as they are, so a second call for
                    // the same issue changes nothing.
                    var unverifiedRecords = _records
                        .Where(r => r.IssueNumber == issueNumber && r.Actual == null)
                        .ToList();

                    foreach (var record in unverifiedRecords)
                    {
                        record.Actual = new List<int>(actual);
                        record.VerifiedAt = DateTime.Now;

                        // Intersect yields distinct values while the divisor counts every
                        // predicted entry: predicted [3, 3, 5] against actual [3, 7] gives
                        // CorrectCount 1 and Accuracy 1/3.
                        int correctCount = record.Predicted.Intersect(actual).Count();
                        record.CorrectCount = correctCount;
                        // An empty prediction scores 0 instead of dividing by zero.
                        record.Accuracy = record.Predicted.Count > 0
                            ? (double)correctCount / record.Predicted.Count
                            : 0;
                    }

                    if (unverifiedRecords.Count > 0)
                    {
                        LogHelper.LogInfo($"【准确率追踪】- 验证预测: {issueNumber}, 更新了 {unverifiedRecords.Count} 条记录");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【准确率追踪】- 验证预测失败");
            }
        }

        /// <summary>
        /// 获取模型准确率（最近N期）
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <param name="recentN">最近N期（默认100）</param>
        /// <returns>准确率(0-1)</returns>
        public double GetModelAccuracy(string modelName, int recentN = 100)
        {
            try
            {
                lock (_lock)
                {
                    // Sorts newest verification first and keeps at most recentN records. A recentN
                    // of 0 or less leaves the list empty, so the method returns 0.
                    var verifiedRecords = _records
                        .Where(r => r.ModelName == modelName && r.Actual != null)
                        .OrderByDescending(r => r.VerifiedAt)
                        .Take(recentN)
                        .ToList();

                    if (verifiedRecords.Count == 0)
                        return 0;

                    // This is the mean of per-record ratios, not pooled hits: records scoring 2/5
                    // and 1/2 give (0.4 + 0.5) / 2 = 0.45, not 3/7.
                    return verifiedRecords.Average(r => r.Accuracy);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【准确率追踪】- 获取模型 {modelName} 准确率失败");
                return 0;
            }
        }

        /// <summary>
        /// 获取所有模型准确率
        /// </summary>
        /// <param name="recentN">最近N期</param>
        /// <returns>模型名称 -> 准确率(0-1)</returns>
        public Dictionary<string, double> GetAllModelAccuracies(int recentN = 100)
        {
            var result = new Dictionary<string, double>();

            try
            {
                lock (_lock)
                {
                    // Names come from all records, so a model with only pending predictions
                    // appears with accuracy 0.
                    var modelNames = _records.Select(r => r.ModelName).Distinct().ToList();

                    foreach (var modelName in modelNames)
                    {
                        result[modelName] = GetModelAccuracy(modelName, recentN);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【准确率追踪】- 获取所有模型准确率失败");
            }

            return result;
        }

        /// <summary>
        /// 获取准确率趋势
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <param name="count">数据点数量</param>
        /// <returns>准确率列表（按时间顺序）</returns>
        public List<double> GetAccuracyTrend(string modelName, int count = 20)
        {
            try
            {
                lock (_lock)
                {
                    // The newest count records are taken and then reversed, so the returned list
                    // runs from oldest to newest.
                    var verifiedRecords = _records
                        .Where(r => r.ModelName == modelName && r.Actual != null)
                        .OrderByDescending(r => r.VerifiedAt)
                        .Take(count)
                        .Select(r => r.Accuracy)
                        .Reverse()
                        .ToList();

                    return verifiedRecords;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【准确率追踪】- 获取模型 {modelName} 准确率趋势失败");
                return new List<double>();
            }
        }

        /// <summary>
        /// 清空历史记录
        /// </summary>
        public void ClearHistory()
        {
            lock (_lock)
            {
                // Drops pending and verified records alike, and nothing is logged.
                _records.Clear();
            }
        }

        /// <summary>
        /// 获取结构化使用统计信息（推荐使用）
        /// </summary>
        public TrackerStatistics GetGlobalStats()
        {
            try
            {
                lock (_lock)
                {
                    var totalCount = _records.Count;
                    var verifiedCount = _records.Count(r => r.Actual != null);
                    var pendingCount = totalCount - verifiedCount;
                    // Uses the default window of the 100 most recent verified records per model.
                    var modelAccuracies = GetAllModelAccuracies();

                    // AverageHitRate is the unweighted mean of the per-model 0–1 values. A model
                    // with one verified record counts as much as one with a hundred, and
                    // pending-only models pull the mean down with their 0.
                    return new TrackerStatistics
                    {
                        TotalRecords = totalCount,
                        VerifiedRecords = verifiedCount,
                        PendingRecords = pendingCount,
                        AverageHitRate = modelAccuracies.Count > 0 ? modelAccuracies.Values.Average() : 0,
                        ModelAccuracies = modelAccuracies
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【准确率追踪】- 获取结构化统计失败");
                // On failure a default object is returned; its ModelAccuracies is an empty
                // dictionary, not null.
                return new TrackerStatistics();
            }
        }

        /// <summary>
        /// 获取指定模型的统计信息
        /// </summary>
        public ModelStatistics GetAccuracyStats(string modelName)
        {
            // Scales the 0–1 accuracy over the last 100 verified records to a percentage, so 0.45
            // becomes 45.
            var accuracy = GetModelAccuracy(modelName);
            return new ModelStatistics
            {
                RecentHitRate = accuracy * 100
            };
        }

        /// <summary>
        /// 获取统计信息（字符串格式，兼容旧代码）
        /// </summary>
        /// <returns>统计文本</returns>
        public string GetStatistics()
        {
            try
            {
                lock (_lock)
                {
                    var totalCount = _records.Count;
                    var verifiedCount = _records.Count(r => r.Actual != null);
                    var pendingCount = totalCount - verifiedCount;
                    var modelAccuracies = GetAllModelAccuracies();

                    var text = $"总记录: {totalCount}, 已验证: {verifiedCount}, 待验证: {pendingCount}\n";
                    text += "模型准确率:\n";

                    // Models are listed from highest accuracy down, and the P1 format prints each
                    // 0–1 value as a percentage with one decimal.
                    foreach (var kv in modelAccuracies.OrderByDescending(x => x.Value))
                    {
                        text += $"  {kv.Key}: {kv.Value:P1}\n";
                    }

                    return text;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【准确率追踪】- 获取统计信息失败");
                return "统计信息获取失败";
            }
        }
    }
}
