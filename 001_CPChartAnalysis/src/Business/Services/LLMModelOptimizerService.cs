/*
 * Turns per-source prediction statistics from the self-learning service's history into text
 * advice, recommendation lists and a bounded numeric weight per source, and persists its own
 * settings as JSON. A single lazily created instance loads its config in the constructor, falling
 * back to fixed defaults and writing them out when no file exists. PerformOptimizationAsync gates
 * a run on the configured interval and on a minimum count of historical sessions, sums each
 * source's metrics across all sessions, and turns hit rates into messages through fixed bands. A
 * successful run records its time in the config and saves it. NotifyDataUpdated starts that same
 * gated run in the background.
 */
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// LLM模型优化服务
    /// 功能：
    /// 1. 基于学习数据生成优化建议
    /// 2. 评估源可靠性并推荐禁用效果差的源
    /// </summary>
    public class LLMModelOptimizerService
    {
        /// <summary>
        /// Created on first access of Instance; the private constructor means this property is the
        /// only way to get an object.
        /// </summary>
        private static LLMModelOptimizerService? _instance;
        public static LLMModelOptimizerService Instance
        {
            get
            {
                _instance ??= new LLMModelOptimizerService();
                return _instance;
            }
        }

        /// <summary>
        /// Replaced in the constructor, since every branch of LoadConfig assigns a new config.
        /// </summary>
        private OptimizerConfig _config = new();
        private string _optimizerConfigPath;

        private LLMModelOptimizerService()
        {
            // Resolves to a "config" folder under the user's local application data, so each
            // Windows user keeps separate settings.
            _optimizerConfigPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "config",
                "LLMModelOptimizerConfig.json");
            LoadConfig();
        }

        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_optimizerConfigPath))
                {
                    var json = File.ReadAllText(_optimizerConfigPath);
                    // A file that parses to null, such as the literal "null", gets the defaults
                    // here but is not rewritten on disk.
                    _config = Newtonsoft.Json.JsonConvert.DeserializeObject<OptimizerConfig>(json) ?? new OptimizerConfig
                    {
                        EnableAutoOptimization = true,
                        OptimizationIntervalDays = 7,
                        MinLearningSessionsForOptimization = 10,
                        WeightDecay = 0.95,
                        SuccessThreshold = 0.6
                    };
                }
                else
                {
                    // A missing file gets the defaults and is written straight away, so later runs
                    // read these values back.
                    _config = new OptimizerConfig
                    {
                        EnableAutoOptimization = true,
                        OptimizationIntervalDays = 7,
                        MinLearningSessionsForOptimization = 10,
                        WeightDecay = 0.95,
                        SuccessThreshold = 0.6
                    };
                    SaveConfig();
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure also falls back to the defaults but does not save,
                // leaving the bad file in place for inspection.
                _config = new OptimizerConfig
                {
                    EnableAutoOptimization = true,
                    OptimizationIntervalDays = 7,
                    MinLearningSessionsForOptimization = 10,
                    WeightDecay = 0.95,
                    SuccessThreshold = 0.6
                };
                LogHelper.LogException(ex, "【LLM优化器】- 加载配置失败");
            }
        }

        private void SaveConfig()
        {
            try
            {
                // The directory is created first because File.WriteAllText fails when the folder
                // does not exist; any write error is only logged.
                var directory = Path.GetDirectoryName(_optimizerConfigPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(_config, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(_optimizerConfigPath, json);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【LLM优化器】- 保存配置失败");
            }
        }

        /// <summary>
        /// 执行模型优化
        /// </summary>
        public async Task<OptimizationResult> PerformOptimizationAsync(bool force = false)
        {
            // Forces the rest of the method to run as a continuation, so the caller gets its Task
            // back before any file or learning-data work starts.
            await Task.Yield();

            var result = new OptimizationResult
            {
                Success = false,
                Timestamp = DateTime.Now,
                Changes = new List<string>()
            };

            try
            {
                // 检查是否需要优化
                if (!force)
                {
                    // A null time means no run has ever finished, so the interval check is
                    // skipped. With a 7-day interval and a last run 3.5 days ago, the method
                    // returns here with Success false and an empty Message.
                    var lastOptimization = _config.LastOptimizationTime;
                    if (lastOptimization.HasValue)
                    {
                        var daysSinceLastOptimization = (DateTime.Now - lastOptimization.Value).TotalDays;
                        if (daysSinceLastOptimization < _config.OptimizationIntervalDays)
                        {
                            return result; // 未到优化时间
                        }
                    }
                }

                LogHelper.LogInfo("【LLM优化器】- 开始执行模型优化...");

                // 获取所有学习数据
                var learningService = LLMSelfLearningService.Instance;
                var learningData = learningService.GetAllLearningData();
                
                // Unlike the interval skip, this skip fills in Message. It does not update
                // LastOptimizationTime, so the next call checks again at once.
                if (learningData.HistoricalSessions.Count < _config.MinLearningSessionsForOptimization)
                {
                    result.Message = $"学习会话不足({learningData.HistoricalSessions.Count}/{_config.MinLearningSessionsForOptimization})，跳过优化";
                    LogHelper.LogInfo($"【LLM优化器】- {result.Message}");
                    return result;
                }

                // 优化建议1：基于命中率评估各源
                var sourcesToOptimize = learningData.HistoricalSessions
                    .SelectMany(s => s.SourceMetrics.Values)
                    .GroupBy(m => m.SourceName)
                    .Select(g => new
                    {
                        SourceName = g.Key,
                        TotalPredictions = g.Sum(m => m.TotalPredictions),
                        TotalHits = g.Sum(m => m.TotalHits),
                        AvgCurrentWeight = g.Average(m => m.CurrentWeight),
                        LastPredictionTime = g.Max(m => m.LastPredictionTime)
                    }).ToList();

                // Each aggregated source is passed as an anonymous object, and OptimizeSource
                // reads its members back by property name.
                foreach (var source in sourcesToOptimize)
                {
                    var optimizationChanges = OptimizeSource(source);
                    if (optimizationChanges != null)
                    {
                        result.Changes.AddRange(optimizationChanges);
                    }
                }

                // 优化建议2：基于有效模式和学习迭代给出建议
                var patternOptimizations = OptimizePatterns(learningData);
                if (patternOptimizations != null)
                {
                    result.Changes.AddRange(patternOptimizations);
                }

                // Only this path sets Success and stamps LastOptimizationTime; early returns and
                // exceptions leave the saved time unchanged.
                result.Success = true;
                result.Message = $"优化完成，共{result.Changes.Count}项改进";
                
                // 更新优化配置
                _config.LastOptimizationTime = DateTime.Now;
                SaveConfig();

                LogHelper.LogInfo($"【LLM优化器】- {result.Message}");
            }
            catch (Exception ex)
            {
                result.Message = $"优化失败: {ex.Message}";
                LogHelper.LogException(ex, "【LLM优化器】- 优化异常");
            }

            return result;
        }

        /// <summary>
        /// 优化单个源
        /// </summary>
        private List<string>? OptimizeSource(object sourceData)
        {
            var changes = new List<string>();
            
            try
            {
                // Reflection by name means renaming a property of the anonymous type silently
                // yields "未知源" or 0. A non-int value makes the unboxing cast throw, which the
                // catch below logs.
                var sourceName = sourceData.GetType().GetProperty("SourceName")?.GetValue(sourceData) as string ?? "未知源";
                var totalPredictions = (int)(sourceData.GetType().GetProperty("TotalPredictions")?.GetValue(sourceData) ?? 0);
                var totalHits = (int)(sourceData.GetType().GetProperty("TotalHits")?.GetValue(sourceData) ?? 0);
                // Hit rate is a percentage, not a fraction: 45 hits out of 60 predictions gives
                // 75.0, which lands in the high-priority band.
                var hitRate = totalPredictions > 0 ? totalHits / (double)totalPredictions * 100 : 0;

                // Under 10 predictions the source gets only the insufficient-data message,
                // whatever its hit rate.
                if (totalPredictions < 10)
                {
                    changes.Add($"{sourceName}: 数据不足({totalPredictions}次预测)，需要更多数据");
                    return changes;
                }

                // Bands are at least 70, at least 50, at least 30, and below 30.
                // GetRecommendationText uses the same cut-offs and must be kept in step.
                if (hitRate >= 70)
                {
                    changes.Add($"{sourceName}: 命中率高({hitRate:F1}%)，标记为高优先级源");
                }
                else if (hitRate >= 50)
                {
                    changes.Add($"{sourceName}: 命中率良好({hitRate:F1}%)，保持当前权重");
                }
                else if (hitRate >= 30)
                {
                    changes.Add($"{sourceName}: 命中率一般({hitRate:F1}%)，建议降低权重");
                }
                else
                {
                    changes.Add($"{sourceName}: 命中率低({hitRate:F1}%)，不推荐使用");
                }

                if (changes.Count > 0)
                {
                    LogHelper.LogInfo($"【LLM优化器】- {sourceName} 优化: {string.Join(", ", changes)}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【LLM优化器】- 优化源失败");
            }

            // Returns the list even after an exception, so the caller receives whatever messages
            // were added before the failure.
            return changes;
        }

        /// <summary>
        /// 优化学习模式
        /// </summary>
        private List<string>? OptimizePatterns(LLMSelfLearningData learningData)
        {
            var optimizations = new List<string>();
            
            try
            {
                // 获取有效模式
                var effectivePatterns = LLMSelfLearningService.Instance.GetEffectivePatterns(minSuccessCount: 2);
                
                if (effectivePatterns.Count > 0)
                {
                    var topPattern = effectivePatterns.First();
                    optimizations.Add($"发现有效模式: {topPattern.Description} (观察{topPattern.ObservationCount}次)");
                    LogHelper.LogInfo($"【LLM优化器】- 发现有效学习模式");
                }

                // 统计历史会话的学习迭代数
                var totalIterations = learningData.HistoricalSessions.Sum(s => s.Iterations.Count);
                if (totalIterations > 0)
                {
                    optimizations.Add($"总学习迭代数: {totalIterations}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【LLM优化器】- 优化模式失败");
            }

            return optimizations;
        }

        /// <summary>
        /// 基于学习数据动态计算源权重
        /// </summary>
        public double CalculateDynamicWeight(string sourceName)
        {
            try
            {
                var learningData = LLMSelfLearningService.Instance.GetAllLearningData();
                // Matches the name exactly with ==, so sources differing only in case are counted
                // separately. Each call reloads the whole learning data.
                var sourceMetrics = learningData.HistoricalSessions
                    .SelectMany(s => s.SourceMetrics.Values)
                    .Where(m => m.SourceName == sourceName)
                    .ToList();

                if (sourceMetrics.Count == 0)
                {
                    // An unknown source gets the neutral weight 1.0, the same value returned on
                    // error.
                    return 1.0; // 默认权重
                }

                double totalWeight = 0;
                var totalPredictions = sourceMetrics.Sum(m => m.TotalPredictions);
                var totalHits = sourceMetrics.Sum(m => m.TotalHits);
                // Here the hit rate is a 0–1 fraction, unlike the percentage used for messages and
                // recommendations.
                var avgHitRate = totalPredictions > 0 ? totalHits / (double)totalPredictions : 0;
                var lastUpdateTime = sourceMetrics.Max(m => m.LastPredictionTime);

                // 时间因子（近7天有预测则提高）
                var timeDecay = lastUpdateTime > DateTime.Now.AddDays(-7) ? 1.2 : 1.0;
                
                // 数据充分度因子
                var dataSufficiency = Math.Min(1.0 + (totalPredictions / 100.0), 2.0);

                // 最终权重计算
                totalWeight = 1.0 * avgHitRate * timeDecay * dataSufficiency;
                
                // Worked example: 60 hits of 80 gives 0.75 × 1.2 (recent) × 1.8 = 1.62. By
                // contrast, 10 of 50 with no recent use gives 0.2 × 1.0 × 1.5 = 0.3, which is
                // raised to the 0.5 floor.
                return Math.Max(0.5, Math.Min(totalWeight, 3.0)); // 限制在0.5-3.0之间
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【LLM优化器】- 计算动态权重失败: {sourceName}");
                return 1.0;
            }
        }

        /// <summary>
        /// 获取优化推荐列表
        /// </summary>
        public List<SourceRecommendation> GetSourceRecommendations()
        {
            var recommendations = new List<SourceRecommendation>();

            try
            {
                var learningData = LLMSelfLearningService.Instance.GetAllLearningData();
                // Uses the same per-source grouping as PerformOptimizationAsync, but needs no
                // session minimum, so it works on any amount of history.
                var sourceMetricsList = learningData.HistoricalSessions
                    .SelectMany(s => s.SourceMetrics.Values)
                    .GroupBy(m => m.SourceName)
                    .Select(g => new
                    {
                        SourceName = g.Key,
                        TotalPredictions = g.Sum(m => m.TotalPredictions),
                        TotalHits = g.Sum(m => m.TotalHits),
                        LastUpdateTime = g.Max(m => m.LastPredictionTime)
                    })
                    .ToList();

                foreach (var source in sourceMetricsList)
                {
                    var hitRate = source.TotalPredictions > 0 ? source.TotalHits / (double)source.TotalPredictions * 100 : 0;
                    var recommendation = new SourceRecommendation
                    {
                        SourceName = source.SourceName,
                        TotalPredictions = source.TotalPredictions,
                        TotalHits = source.TotalHits,
                        HitRate = hitRate,
                        DynamicWeight = CalculateDynamicWeight(source.SourceName),
                        Recommendation = GetRecommendationText(source.TotalPredictions, hitRate)
                    };
                    recommendations.Add(recommendation);
                }

                // 按命中率排序推荐
                recommendations = recommendations.OrderByDescending(r => r.HitRate).ThenByDescending(r => r.TotalPredictions).ToList();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【LLM优化器】- 获取源推荐失败");
            }

            return recommendations;
        }

        private string GetRecommendationText(int totalPredictions, double hitRate)
        {
            // The data-sufficiency check comes before the bands, so a source with 5 predictions
            // and a 100% rate still reads as insufficient data.
            if (totalPredictions < 10)
            {
                return "数据不足，需要更多预测";
            }
            
            if (hitRate >= 70)
            {
                return "强烈推荐使用";
            }
            
            if (hitRate >= 50)
            {
                return "推荐使用";
            }
            
            if (hitRate >= 30)
            {
                return "谨慎使用";
            }
            
            return "不推荐使用";
        }

        /// <summary>
        /// 更新优化配置
        /// </summary>
        public void UpdateConfig(OptimizerConfig config)
        {
            // Stores the caller's object itself, so later changes the caller makes to it affect
            // this service. It also replaces LastOptimizationTime, and a null there lets the next
            // non-forced run start at once.
            _config = config;
            SaveConfig();
            LogHelper.LogInfo("【LLM优化器】- 配置已更新");
        }
        
        /// <summary>
        /// 外部触发：学习数据已更新，可以执行优化评估
        /// </summary>
        public void NotifyDataUpdated()
        {
            // When auto-optimization is off, the method returns without reading any learning data.
            if (!_config.EnableAutoOptimization) return;
            
            // 异步触发，但不等待
            _ = Task.Run(async () =>
            {
                // Fire-and-forget on the thread pool: callers are never blocked and never see the
                // result. The call is non-forced, so the interval check in
                // PerformOptimizationAsync still applies after this session-count pre-check.
                try
                {
                    var data = LLMSelfLearningService.Instance.GetAllLearningData();
                    if (data.HistoricalSessions.Count >= _config.MinLearningSessionsForOptimization)
                    {
                        await PerformOptimizationAsync();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(ex, "【LLM优化器】- 自动触发评估失败");
                }
            });
        }
    }

    /// <summary>
    /// Persisted as JSON at the path built in the service constructor. LastOptimizationTime is null
    /// until the first successful run.
    /// </summary>
    public class OptimizerConfig
    {
        public bool EnableAutoOptimization { get; set; }
        public int OptimizationIntervalDays { get; set; }
        public int MinLearningSessionsForOptimization { get; set; }
        public double WeightDecay { get; set; }
        public double SuccessThreshold { get; set; }
        public DateTime? LastOptimizationTime { get; set; }
    }

    /// <summary>
    /// Success false with an empty Message means the interval gate skipped the run; a non-empty
    /// Message explains the other outcomes.
    /// </summary>
    public class OptimizationResult
    {
        public bool Success { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<string> Changes { get; set; } = new();
    }

    public class SourceRecommendation
    {
        public string SourceName { get; set; } = string.Empty;
        public int TotalPredictions { get; set; }
        public int TotalHits { get; set; }
        /// <summary>
        /// HitRate is a 0–100 percentage, while DynamicWeight is the 0.5–3.0 value from
        /// CalculateDynamicWeight.
        /// </summary>
        public double HitRate { get; set; }
        public double DynamicWeight { get; set; }
        public string Recommendation { get; set; } = string.Empty;
    }
}
