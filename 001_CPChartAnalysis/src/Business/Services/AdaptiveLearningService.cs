/*
 * Tunes a set of named feature weights against a backtest and persists the outcome as two JSON
 * files under the local application data folder. The constructor creates that folder and loads any
 * saved progress and weights. RunAdaptiveLearning repeats a momentum update driven by
 * finite-difference gradients, re-normalises the weights, scores them with SimulateAccuracy and
 * keeps the best-scoring set. The best weights and a LearningProgress summary then replace the
 * in-memory state and are written back by SaveProgress. Other callers can read the weights as a
 * copy, reset them to a fixed default set, or copy them into a ZodiacFeatureConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 自适应学习服务
    /// </summary>
    public class AdaptiveLearningService
    {
        /// <summary>
        /// 单例实例
        /// </summary>
        public static AdaptiveLearningService Instance => _lazy.Value;

        private static readonly Lazy<AdaptiveLearningService> _lazy = new Lazy<AdaptiveLearningService>(() => new AdaptiveLearningService());
        private readonly string _storageDirectory;
        private readonly string _learningProgressFile;
        private readonly string _optimizedWeightsFile;
        /// <summary>
        /// Replaced wholesale by LoadProgress, RunAdaptiveLearning and ResetLearning.
        /// GetCurrentProgress hands out this same object, not a copy.
        /// </summary>
        private LearningProgress _currentProgress = new LearningProgress();
        /// <summary>
        /// Stays empty when no weights file exists, and RunAdaptiveLearning takes an empty set as
        /// the signal to seed from the caller's config.
        /// </summary>
        private Dictionary<string, double> _currentWeights = new Dictionary<string, double>();
        private readonly object _lock = new object();
        /// <summary>
        /// Also serves as the lower clamp for every weight before normalisation, alongside the
        /// upper clamp of 0.5.
        /// </summary>
        private const double LearningRate = 0.05;
        /// <summary>
        /// Besides decaying the velocity, this value is used by CalculateConvergenceSpeed as the
        /// 90% share of the accuracy gain that counts as reached.
        /// </summary>
        private const double Momentum = 0.9;
        private const int MaxIterations = 100;
        /// <summary>
        /// Learning stops when the simulated accuracy differs by less than 0.001 from the snapshot
        /// ten iterations earlier.
        /// </summary>
        private const double ConvergenceThreshold = 0.001;
        private AdaptiveLearningService()
        {
            // Resolves to the LocalApplicationData folder plus Data/AdaptiveLearning, and both
            // JSON files live there.
            _storageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data", "AdaptiveLearning");
            _learningProgressFile = Path.Combine(_storageDirectory, "LearningProgress.json");
            _optimizedWeightsFile = Path.Combine(_storageDirectory, "OptimizedWeights.json");
            
            // The directory must exist before SaveProgress writes. A failure here is only logged,
            // so a later save may fail and be logged as well.
            InitializeStorage();
            LoadProgress();
        }
        /// <summary>
        /// 初始化存储
        /// </summary>
        private void InitializeStorage()
        {
            try
            {
                if (!Directory.Exists(_storageDirectory))
                {
                    Directory.CreateDirectory(_storageDirectory);
                    LogHelper.LogInfo("[自适应学习] 存储目录已创建");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[自适应学习] 初始化存储失败");
            }
        }

        /// <summary>
        /// 加载学习进度
        /// </summary>
        private void LoadProgress()
        {
            try
            {
                if (File.Exists(_learningProgressFile))
                {
                    var json = File.ReadAllText(_learningProgressFile);
                    // A file that parses to null falls back to an empty progress object.
                    _currentProgress = JsonConvert.DeserializeObject<LearningProgress>(json) ?? new LearningProgress();
                }
                
                if (File.Exists(_optimizedWeightsFile))
                {
                    var json = File.ReadAllText(_optimizedWeightsFile);
                    // The default set is used only when the file content parses to null. A missing
                    // file leaves the weights empty instead.
                    _currentWeights = JsonConvert.DeserializeObject<Dictionary<string, double>>(json) ?? new Dictionary<string, double>
                    {
                        {"Frequency", 0.3},
                        {"Trend", 0.25},
                        {"Missing", 0.2},
                        {"Combination", 0.15},
                        {"Stability", 0.1}
                    };
                }
                
                LogHelper.LogInfo("[自适应学习] 学习进度已加载");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[自适应学习] 加载进度失败");
                // Any read or parse error resets both progress and weights to their defaults, so
                // construction still completes.
                _currentProgress = new LearningProgress();
                _currentWeights = new Dictionary<string, double>
                {
                    {"Frequency", 0.3},
                    {"Trend", 0.25},
                    {"Missing", 0.2},
                    {"Combination", 0.15},
                    {"Stability", 0.1}
                };
            }
        }

        /// <summary>
        /// 保存学习进度
        /// </summary>
        private void SaveProgress()
        {
            try
            {
                lock (_lock)
                {
                    var json = JsonConvert.SerializeObject(_currentProgress, Formatting.Indented);
                    File.WriteAllText(_learningProgressFile, json);
                    
                    json = JsonConvert.SerializeObject(_currentWeights, Formatting.Indented);
                    File.WriteAllText(_optimizedWeightsFile, json);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[自适应学习] 保存进度失败");
            }
        }

        /// <summary>
        /// 执行自适应学习优化
        /// </summary>
        /// <param name="backtestResult">回测结果</param>
        /// <param name="initialConfig">初始配置</param>
        /// <returns>优化后的学习进度</returns>
        public LearningProgress RunAdaptiveLearning(BacktestResult backtestResult, ZodiacFeatureConfig initialConfig)
        {
            LogHelper.LogInfo("[自适应学习] 开始自适应学习优化");
            // 尚无已学权重（无权重文件）时，从给定配置的特征权重起步
            if (_currentWeights.Count == 0) _currentWeights = new Dictionary<string, double>(initialConfig.FeatureWeights);
            
            // The backtest's own accuracy is the baseline that any new best score must strictly
            // exceed.
            var progress = new LearningProgress
            {
                InitialAccuracy = backtestResult.Accuracy,
                CurrentAccuracy = backtestResult.Accuracy
            };
            
            var bestWeights = new Dictionary<string, double>(_currentWeights);
            var bestAccuracy = backtestResult.Accuracy;
            
            // 初始化动量
            var velocity = new Dictionary<string, double>();
            // Velocity keys come from the same weight set that every iteration copies, so the
            // velocity lookups in the update loop always find their key.
            foreach (var key in _currentWeights.Keys)
            {
                velocity[key] = 0;
            }
            
            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                try
                {
                    // 计算梯度（简化实现）
                    var currentWeights = new Dictionary<string, double>(_currentWeights);
                    var gradients = CalculateGradients(backtestResult, currentWeights);
                    
                    // 更新权重（带动量）
                    foreach (var key in currentWeights.Keys.ToList())
                    {
                        // Each step keeps 90% of the previous velocity and subtracts 0.05 times
                        // the gradient, and a key without a gradient gets 0. For a weight of 0.3,
                        // a zero velocity and a gradient of 1, velocity becomes −0.05 and the
                        // weight 0.25 before clamping and normalisation.
                        velocity[key] = Momentum * velocity[key] - LearningRate * (gradients.TryGetValue(key, out var grad) ? grad : 0);
                        // Clamping to [0.05, 0.5] happens before normalisation, so the final
                        // values can leave that range once they are divided by their sum.
                        currentWeights[key] = Math.Max(LearningRate, Math.Min(0.5, currentWeights[key] + velocity[key]));
                    }
                    
                    // 归一化权重
                    NormalizeWeights(currentWeights);
                    
                    // 模拟预测（简化实现）
                    var simulatedAccuracy = SimulateAccuracy(backtestResult, currentWeights);
                    
                    // 记录快照
                    progress.Snapshots.Add(new LearningSnapshot
                    {
                        Iteration = iteration + 1,
                        Accuracy = simulatedAccuracy,
                        Timestamp = DateTime.Now,
                        Weights = new Dictionary<string, double>(currentWeights)
                    });
                    
                    // 更新最佳权重
                    if (simulatedAccuracy > bestAccuracy)
                    {
                        // Only a strictly higher score replaces the best. Ties keep the earlier
                        // set, and if nothing improves, the starting weights are kept.
                        bestAccuracy = simulatedAccuracy;
                        bestWeights = new Dictionary<string, double>(currentWeights);
                    }
                    
                    // 检查收敛
                    if (iteration > 10 && Math.Abs(simulatedAccuracy - progress.Snapshots[iteration - 10].Accuracy) < ConvergenceThreshold)
                    {
                        // The check reads the snapshot stored ten iterations back, so the earliest
                        // possible stop is in the twelfth iteration. Breaking here skips the
                        // assignment to _currentWeights below, and the best set is applied after
                        // the loop either way.
                        LogHelper.LogInfo($"[自适应学习] 已收敛，迭代次数: {iteration + 1}");
                        break;
                    }
                    
                    // Carries this iteration's weights into the next one, so each gradient is
                    // measured around the latest point rather than the best one.
                    _currentWeights = currentWeights;
                }
                catch (Exception ex)
                {
                    // A failed iteration is logged and adds no snapshot, and the loop continues
                    // from the previous weights.
                    LogHelper.LogException(ex, $"[自适应学习] 迭代 {iteration} 失败");
                }
            }
            
            // 应用最佳权重
            _currentWeights = bestWeights;
            _currentProgress = progress;
            _currentProgress.CurrentAccuracy = bestAccuracy;
            _currentProgress.AccuracyImprovement = bestAccuracy - progress.InitialAccuracy;
            // This is the relative change in error rate: an initial 0.4 and a best 0.5 give 0.5 /
            // 0.6 − 1 ≈ −0.167, where a negative value means fewer errors.
            _currentProgress.ErrorRateReduction = (1 - bestAccuracy) / (1 - progress.InitialAccuracy) - 1;
            // Counts recorded snapshots, so iterations that threw are not included.
            _currentProgress.LearningIterations = progress.Snapshots.Count;
            _currentProgress.OptimizedWeights = new Dictionary<string, double>(bestWeights);
            // Must run after CurrentAccuracy holds the best value, because the speed is measured
            // against it.
            _currentProgress.ConvergenceSpeed = CalculateConvergenceSpeed(progress);
            
            SaveProgress();
            
            LogHelper.LogInfo($"[自适应学习] 优化完成: 准确率从 {progress.InitialAccuracy:P2} 提升到 {bestAccuracy:P2}");
            
            return _currentProgress;
        }

        /// <summary>
        /// 计算梯度（简化实现）
        /// </summary>
        private Dictionary<string, double> CalculateGradients(BacktestResult backtestResult, Dictionary<string, double> weights)
        {
            var gradients = new Dictionary<string, double>();
            const double delta = 0.01;
            
            foreach (var key in weights.Keys.ToList())
            {
                // The unperturbed copy is left as given, while the nudged copy is renormalised
                // after its clamp.
                var currentWeights = new Dictionary<string, double>(weights);
                var adjustedWeights = new Dictionary<string, double>(weights);
                // One weight at a time is raised by 0.01 and clamped to [0.05, 0.5], giving a
                // forward difference.
                adjustedWeights[key] = Math.Max(LearningRate, Math.Min(0.5, adjustedWeights[key] + delta));
                
                NormalizeWeights(adjustedWeights);
                
                var currentAccuracy = SimulateAccuracy(backtestResult, currentWeights);
                var adjustedAccuracy = SimulateAccuracy(backtestResult, adjustedWeights);
                
                // Divides by the nominal 0.01 step, so accuracies of 0.42 and 0.43 give a gradient
                // of 1.0.
                gradients[key] = (adjustedAccuracy - currentAccuracy) / delta;
            }
            
            return gradients;
        }

        /// <summary>
        /// 模拟准确率（简化实现）
        /// </summary>
        private double SimulateAccuracy(BacktestResult backtestResult, Dictionary<string, double> weights)
        {
            int correctCount = 0;
            
            foreach (var periodResult in backtestResult.PeriodResults)
            {
                var adjustedPrediction = AdjustPredictionWithWeights(periodResult, weights);
                // A period counts as a hit when any of the three chosen keys is among
                // ActualZodiacs. The result is hits divided by periods, or 0 for a backtest with
                // no periods.
                if (adjustedPrediction.Any(z => periodResult.ActualZodiacs.Contains(z)))
                {
                    correctCount++;
                }
            }
            
            return backtestResult.PeriodResults.Count > 0 ? (double)correctCount / backtestResult.PeriodResults.Count : 0;
        }

        /// <summary>
        /// 根据权重调整预测
        /// </summary>
        private List<string> AdjustPredictionWithWeights(PeriodBacktestResult periodResult, Dictionary<string, double> weights)
        {
            // The multiplier is computed from the whole weight set, so every key gets the same
            // factor, which is 1.1 when the weights sum to 1. Keys are ranked by their
            // FeatureScores value times that factor, and the top three are kept.
            return periodResult.FeatureScores
                .OrderByDescending(kv => kv.Value * (1 + (weights.Sum(w => w.Value * 0.1))))
                .Take(3)
                .Select(kv => kv.Key)
                .ToList();
        }

        /// <summary>
        /// 归一化权重
        /// </summary>
        private void NormalizeWeights(Dictionary<string, double> weights)
        {
            var sum = weights.Values.Sum();
            // A zero or negative sum leaves the weights unchanged and avoids a division by zero.
            if (sum > 0)
            {
                foreach (var key in weights.Keys.ToList())
                {
                    weights[key] /= sum;
                }
            }
        }

        /// <summary>
        /// 计算收敛速度
        /// </summary>
        private double CalculateConvergenceSpeed(LearningProgress progress)
        {
            if (progress.Snapshots.Count < 2)
            {
                return 0;
            }
            
            var finalAccuracy = progress.CurrentAccuracy;
            var initialAccuracy = progress.InitialAccuracy;
            // The target is the initial accuracy plus 90% of the gain, so going from 0.4 to 0.5
            // gives a target of 0.49.
            var targetAccuracy = initialAccuracy + (finalAccuracy - initialAccuracy) * Momentum;
            
            if (finalAccuracy - initialAccuracy <= 0)
            {
                // No gain returns 1, the same value as reaching the target at the first snapshot.
                return 1;
            }
            
            for (int i = 0; i < progress.Snapshots.Count; i++)
            {
                if (progress.Snapshots[i].Accuracy >= targetAccuracy)
                {
                    // Earlier hits score higher: reaching the target at snapshot index 20 gives 1
                    // − 0.2 = 0.8, and the result never drops below 0.
                    return Math.Max(0, 1 - (i / 100.0));
                }
            }
            
            return 0.5;
        }

        /// <summary>
        /// 获取优化后的权重
        /// </summary>
        /// <returns>优化后的权重字典</returns>
        public Dictionary<string, double> GetOptimizedWeights()
        {
            // Returns a copy, so callers cannot change the service's weights through it.
            return new Dictionary<string, double>(_currentWeights);
        }

        /// <summary>
        /// 获取学习进度
        /// </summary>
        /// <returns>当前学习进度</returns>
        public LearningProgress GetCurrentProgress()
        {
            return _currentProgress;
        }

        /// <summary>
        /// 重置学习
        /// </summary>
        public void ResetLearning()
        {
            _currentProgress = new LearningProgress();
            // Restores the fixed default of five weights summing to 1 and saves it. A later start
            // then loads these weights instead of starting with an empty set.
            _currentWeights = new Dictionary<string, double>
            {
                {"Frequency", 0.3},
                {"Trend", 0.25},
                {"Missing", 0.2},
                {"Combination", 0.15},
                {"Stability", 0.1}
            };
            SaveProgress();
            LogHelper.LogInfo("[自适应学习] 已重置学习状态");
        }

        /// <summary>
        /// 应用优化后的权重到配置
        /// </summary>
        /// <param name="config">配置对象</param>
        public void ApplyOptimizedWeights(ZodiacFeatureConfig config)
        {
            foreach (var kvp in _currentWeights)
            {
                // Only keys already present in the config are overwritten. Learned keys the config
                // lacks are ignored, and the config's other keys keep their values.
                if (config.FeatureWeights.ContainsKey(kvp.Key))
                {
                    config.FeatureWeights[kvp.Key] = kvp.Value;
                }
            }
            LogHelper.LogInfo("[自适应学习] 已应用优化权重");
        }
    }
}
