/*
 * Turns a backtest result into a set of evaluation metrics: accuracy, error rate, stability,
 * average confidence, trend, calibration, per-zodiac accuracy and a moving-accuracy series. Each
 * set is appended to an in-memory history, and the whole history is then rewritten as indented
 * JSON under the local application data folder. The single instance is built on first use of
 * Instance. Its constructor creates the storage folder and then loads any saved history, so the
 * list is ready before any public call. CalculateMetrics is the only method that adds history
 * entries, and every change to the list is followed by a full save.
 */
namespace CP_ChartAnalysis.Business.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;

/// <summary>
/// 评估指标服务 - 负责计算和管理系统评估指标
/// </summary>
public class EvaluationMetricsService
{
    /// <summary>
    /// Lazy&lt;T&gt; delays construction, and with it the directory creation and file load, until
    /// Instance is first read. In its default mode the constructor runs at most once, even when the
    /// first reads happen at the same time.
    /// </summary>
    private static readonly Lazy<EvaluationMetricsService> _lazy = new Lazy<EvaluationMetricsService>(() => new EvaluationMetricsService());
    public static EvaluationMetricsService Instance => _lazy.Value;

    private readonly string _storageDirectory;
    private readonly string _metricsHistoryFile;
    /// <summary>
    /// Newest entries are at the end, which GetLatestMetrics relies on. LoadMetricsHistory replaces
    /// the whole list, and ClearMetricsHistory empties it in place.
    /// </summary>
    private List<EvaluationMetrics> _metricsHistory = new List<EvaluationMetrics>();
    /// <summary>
    /// Taken only around serialization and the file write in SaveMetricsHistory.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// 私有构造函数
    /// </summary>
    private EvaluationMetricsService()
    {
        // Resolves to LocalApplicationData\Data\EvaluationMetrics, and the JSON file sits directly
        // inside it.
        _storageDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Data", "EvaluationMetrics"
        );
        _metricsHistoryFile = Path.Combine(_storageDirectory, "MetricsHistory.json");

        // The storage folder must exist before loading. Both steps log I/O failures instead of
        // throwing, so at worst the service starts with an empty history.
        InitializeStorage();
        LoadMetricsHistory();
    }

    /// <summary>
    /// 初始化存储目录
    /// </summary>
    private void InitializeStorage()
    {
        try
        {
            if (!Directory.Exists(_storageDirectory))
            {
                Directory.CreateDirectory(_storageDirectory);
                LogHelper.LogInfo("[评估指标] 存储目录已创建");
            }
        }
        catch (Exception ex)
        {
            LogHelper.LogException(ex, "[评估指标] 初始化存储失败");
        }
    }

    /// <summary>
    /// 加载评估指标历史
    /// </summary>
    private void LoadMetricsHistory()
    {
        try
        {
            // A missing file leaves the field's initial empty list in place. A file holding the
            // JSON literal null deserializes to null and is replaced by an empty list.
            if (File.Exists(_metricsHistoryFile))
            {
                var json = File.ReadAllText(_metricsHistoryFile);
                _metricsHistory = JsonConvert.DeserializeObject<List<EvaluationMetrics>>(json) ?? new List<EvaluationMetrics>();
            }
            
            if (_metricsHistory == null)
            {
                _metricsHistory = new List<EvaluationMetrics>();
            }

            LogHelper.LogInfo("[评估指标] 历史记录已加载");
        }
        catch (Exception ex)
        {
            // Unreadable or malformed JSON is dropped in memory only. The file itself stays as it
            // is until the next save overwrites it with the in-memory list.
            LogHelper.LogException(ex, "[评估指标] 加载历史失败");
            _metricsHistory = new List<EvaluationMetrics>();
        }
    }

    /// <summary>
    /// 保存评估指标历史
    /// </summary>
    private void SaveMetricsHistory()
    {
        try
        {
            lock (_lock)
            {
                // The whole list is written each time, so file size and save cost grow with the
                // number of stored entries.
                var json = JsonConvert.SerializeObject(_metricsHistory, Formatting.Indented);
                File.WriteAllText(_metricsHistoryFile, json);
            }
        }
        catch (Exception ex)
        {
            LogHelper.LogException(ex, "[评估指标] 保存历史失败");
        }
    }

    /// <summary>
    /// 计算回测结果的评估指标
    /// </summary>
    public EvaluationMetrics CalculateMetrics(BacktestResult backtestResult)
    {
        // Created before the try so the caller always gets an object back. If a step throws,
        // fields set earlier keep their values, later ones stay at their defaults, and the object
        // is not added to history.
        var metrics = new EvaluationMetrics();

        try
        {
            LogHelper.LogInfo("[评估指标] 开始计算评估指标");

            // 计算整体准确率
            metrics.OverallAccuracy = backtestResult.Accuracy;
            
            // 计算错误率
            metrics.ErrorRate = 1.0 - backtestResult.Accuracy;

            // 计算预测稳定性
            metrics.PredictionStability = backtestResult.StabilityCoefficient;

            // 计算平均置信度
            if (backtestResult.PeriodResults.Count > 0)
            {
                // Computed only when there are period results; with none, AverageConfidence keeps
                // the default EvaluationMetrics gives it. ErrorRate above is the complement of
                // Accuracy, so 0.62 gives 0.38.
                metrics.AverageConfidence = backtestResult.PeriodResults.Average(r => r.PredictionConfidence);
            }

            // 计算准确率趋势
            metrics.AccuracyTrend = CalculateAccuracyTrend(backtestResult);

            // 计算置信度校准
            metrics.ConfidenceCalibration = CalculateConfidenceCalibration(backtestResult);

            // 计算生肖特定准确率
            metrics.ZodiacSpecificAccuracy = CalculateZodiacSpecificAccuracy(backtestResult);

            // 生成准确率历史
            metrics.AccuracyHistory = GenerateAccuracyHistory(backtestResult);

            // Appended even for results with no periods. SaveMetricsHistory then writes the full
            // list, including this entry.
            _metricsHistory.Add(metrics);
            SaveMetricsHistory();

            // P2 multiplies by 100, so 0.625 is logged as 62.50%.
            LogHelper.LogInfo($"[评估指标] 计算完成: 准确率={metrics.OverallAccuracy:P2}, 稳定性={metrics.PredictionStability:F2}");
        }
        catch (Exception ex)
        {
            LogHelper.LogException(ex, "[评估指标] 计算失败");
        }

        return metrics;
    }

    /// <summary>
    /// 计算准确率趋势
    /// </summary>
    private double CalculateAccuracyTrend(BacktestResult backtestResult)
    {
        // Fewer than 10 periods gives a neutral 0. Otherwise the list is split at Count / 2
        // (integer division), and the result is second-half accuracy minus first-half accuracy, so
        // a positive value means improving. Example: 11 periods split 5/6; 2 of 5 correct, then 4
        // of 6, gives 0.667 - 0.4 = +0.267.
        if (backtestResult.PeriodResults.Count < 10) return 0.0;

        // 将数据分为两半，比较准确率
        var halfPoint = backtestResult.PeriodResults.Count / 2;
        var firstHalf = backtestResult.PeriodResults.Take(halfPoint);
        var secondHalf = backtestResult.PeriodResults.Skip(halfPoint);

        // Each half is divided by its own size, so an odd count still gives true per-half rates.
        var firstHalfAccuracy = (double)firstHalf.Count(r => r.IsPredictionCorrect) / halfPoint;
        var secondHalfAccuracy = (double)secondHalf.Count(r => r.IsPredictionCorrect) / (backtestResult.PeriodResults.Count - halfPoint);

        return secondHalfAccuracy - firstHalfAccuracy;
    }

    /// <summary>
    /// 计算置信度校准
    /// </summary>
    private double CalculateConfidenceCalibration(BacktestResult backtestResult)
    {
        // No periods gives a neutral 0.5.
        if (backtestResult.PeriodResults.Count == 0) return 0.5;

        // 按置信度分组，计算每组的实际准确率
        var confidenceGroups = new Dictionary<double, (int total, int correct)>();

        foreach (var result in backtestResult.PeriodResults)
        {
            // Math.Round uses banker's rounding by default, so confidences go to the nearest tenth
            // and exact .5 ties go to the even digit. For example, 0.73 lands in bucket 0.7 and
            // 0.96 in bucket 1.0.
            var confidenceBucket = Math.Round(result.PredictionConfidence * 10) / 10; // 分成0.1的区间
            if (!confidenceGroups.ContainsKey(confidenceBucket))
            {
                confidenceGroups[confidenceBucket] = (0, 0);
            }

            var current = confidenceGroups[confidenceBucket];
            confidenceGroups[confidenceBucket] = (
                current.total + 1,
                result.IsPredictionCorrect ? current.correct + 1 : current.correct
            );
        }

        // 计算校准误差（预期准确率与实际准确率的差异）
        double totalError = 0;
        foreach (var group in confidenceGroups)
        {
            var expectedAccuracy = group.Key;
            var actualAccuracy = group.Value.total > 0 ? (double)group.Value.correct / group.Value.total : 0;
            // Each bucket's label serves as its expected accuracy, and the gap to the observed
            // rate is weighted by the bucket's size. Example: bucket 0.7 with 6 of 10 correct adds
            // 1.0 and bucket 0.9 with 9 of 10 adds 0, so the score is 1 - 1/20 = 0.95.
            totalError += Math.Abs(expectedAccuracy - actualAccuracy) * group.Value.total;
        }

        var totalTests = confidenceGroups.Values.Sum(v => v.total);
        // Clamped at 0 so very poor calibration cannot go negative. A score of 1 means every
        // bucket's hit rate matches its label.
        return totalTests > 0 ? Math.Max(0, 1.0 - (totalError / totalTests)) : 0.5;
    }

    /// <summary>
    /// 计算生肖特定准确率
    /// </summary>
    private Dictionary<string, double> CalculateZodiacSpecificAccuracy(BacktestResult backtestResult)
    {
        var zodiacAccuracy = new Dictionary<string, double>();
        var zodiacStats = new Dictionary<string, (int total, int correct)>();

        // A fixed set of twelve keys. Predicted names outside it are ignored, and every name in it
        // appears in the result, with 0.0 when it was never predicted.
        var zodiacs = new[] { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };

        // 初始化统计
        foreach (var zodiac in zodiacs)
        {
            zodiacStats[zodiac] = (0, 0);
        }

        // 统计每个生肖的预测表现
        foreach (var result in backtestResult.PeriodResults)
        {
            foreach (var zodiac in result.PredictedZodiacs)
            {
                if (zodiacStats.ContainsKey(zodiac))
                {
                    var stat = zodiacStats[zodiac];
                    // A prediction counts as correct when the same name appears anywhere in that
                    // period's actual list. A name repeated in PredictedZodiacs is counted once
                    // per repeat.
                    var isCorrect = result.ActualZodiacs.Contains(zodiac);
                    zodiacStats[zodiac] = (stat.total + 1, isCorrect ? stat.correct + 1 : stat.correct);
                }
            }
        }

        // 计算准确率
        foreach (var zodiac in zodiacs)
        {
            var stat = zodiacStats[zodiac];
            zodiacAccuracy[zodiac] = stat.total > 0 ? (double)stat.correct / stat.total : 0.0;
        }

        return zodiacAccuracy;
    }

    /// <summary>
    /// 生成准确率历史
    /// </summary>
    private List<MetricTrendPoint> GenerateAccuracyHistory(BacktestResult backtestResult)
    {
        var history = new List<MetricTrendPoint>();
        
        // 计算移动准确率（基于最近N期）
        var windowSize = Math.Min(5, backtestResult.PeriodResults.Count);
        
        for (int i = 0; i <= backtestResult.PeriodResults.Count - windowSize; i++)
        {
            var window = backtestResult.PeriodResults.Skip(i).Take(windowSize).ToList();
            var accuracy = (double)window.Count(r => r.IsPredictionCorrect) / windowSize;
            
            // Timestamps come from the current clock, one minute apart and ending window-size
            // minutes before now, not from the data. Period is the 1-based start index of the
            // window.
            history.Add(new MetricTrendPoint
            {
                Timestamp = DateTime.Now.AddMinutes(-(backtestResult.PeriodResults.Count - i)), // 模拟时间序列
                Value = accuracy,
                Period = i + 1
            });
        }

        return history;
    }

    /// <summary>
    /// 生成评估报告
    /// </summary>
    public string GenerateMetricsReport(EvaluationMetrics metrics)
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine("📊 系统评估指标报告");
        report.AppendLine("==================================");
        report.AppendLine($"📈 整体准确率: {metrics.OverallAccuracy:P2}");
        report.AppendLine($"📉 错误率: {metrics.ErrorRate:P2}");
        report.AppendLine($"⚖\uFE0F 预测稳定性: {metrics.PredictionStability:F2}");
        report.AppendLine($"📊 平均置信度: {metrics.AverageConfidence:F2}");
        // A three-section custom format: positive, negative and zero. The % specifier multiplies
        // by 100, so 0.0333 prints as +3.33% and -0.05 as -5.00%.
        report.AppendLine($"🎯 准确率趋势: {metrics.AccuracyTrend:+0.00%;-0.00%;0.00%}");
        report.AppendLine($"✅ 置信度校准: {metrics.ConfidenceCalibration:F2}");
        report.AppendLine();
        
        report.AppendLine("🐲 各生肖准确率:");
        // Sorted by accuracy, highest first.
        foreach (var zodiac in metrics.ZodiacSpecificAccuracy.OrderByDescending(kv => kv.Value))
        {
            report.AppendLine($"  {zodiac.Key}: {zodiac.Value:P2}");
        }
        
        if (metrics.AccuracyHistory.Count > 0)
        {
            report.AppendLine();
            report.AppendLine("📈 准确率历史 (最近5期):");
            // Shows the last five points, or all when there are fewer; 12 points skip 7 and show
            // periods 8 to 12.
            var recentHistory = metrics.AccuracyHistory.Skip(Math.Max(0, metrics.AccuracyHistory.Count - 5)).ToList();
            foreach (var point in recentHistory)
            {
                report.AppendLine($"  第{point.Period}期: {point.Value:P2}");
            }
        }
        
        return report.ToString();
    }

    /// <summary>
    /// 获取历史评估指标
    /// </summary>
    public List<EvaluationMetrics> GetMetricsHistory()
    {
        // A shallow copy: callers can add or remove items without touching the stored list, but
        // the EvaluationMetrics objects themselves are shared.
        return new List<EvaluationMetrics>(_metricsHistory);
    }

    /// <summary>
    /// 获取最新的评估指标
    /// </summary>
    public EvaluationMetrics GetLatestMetrics()
    {
        // Null when the history is empty.
        return _metricsHistory.LastOrDefault();
    }

    /// <summary>
    /// 清除历史记录
    /// </summary>
    public void ClearMetricsHistory()
    {
        // The clear is saved right away, so the file ends up holding an empty JSON array.
        _metricsHistory.Clear();
        SaveMetricsHistory();
        LogHelper.LogInfo("[评估指标] 历史记录已清除");
    }

    /// <summary>
    /// 计算特征重要性（模拟）
    /// </summary>
    public Dictionary<string, double> GetFeatureImportance(BacktestResult backtestResult)
    {
        // Uses the backtest's own values when it has any. Otherwise five named features get an
        // equal 0.2 each, summing to 1.0.
        var featureImportance = new Dictionary<string, double>();

        // 基于回测结果计算各特征的重要性
        if (backtestResult.FeatureImportance.Count > 0)
        {
            // Returned as a new dictionary, so editing the result leaves the backtest's dictionary
            // unchanged.
            return new Dictionary<string, double>(backtestResult.FeatureImportance);
        }

        // 如果没有现有数据，提供默认值
        featureImportance["Frequency"] = 1.0 / 5.0;  // 平均权重
        featureImportance["Trend"] = 1.0 / 5.0;
        featureImportance["Missing"] = 1.0 / 5.0;
        featureImportance["Combination"] = 1.0 / 5.0;
        featureImportance["Stability"] = 1.0 / 5.0;

        return featureImportance;
    }
}
