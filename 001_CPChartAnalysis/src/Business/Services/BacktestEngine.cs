/*
 * Replays past draws one period at a time and scores a feature-weighted zodiac predictor against
 * what was actually drawn. RunBacktest walks the rows of the shared main table from the oldest
 * tested index down to row 0. For each row, RunPeriodBacktest copies the rows after it as history,
 * the Calculate* helpers turn that history into per-sign features, and the three highest weighted
 * scores become the prediction. A working copy of the configured weights is passed through every
 * period and, when adaptive learning is on, nudged after each one. After all periods,
 * CalculateFinalMetrics turns the per-period hits into accuracy, precision, recall, F1 and a
 * rolling-window stability figure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 回测引擎 - 用于验证生肖预测准确率
    /// </summary>
    public class BacktestEngine
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, and its default mode lets
        /// only one thread run the constructor.
        /// </summary>
        private static readonly Lazy<BacktestEngine> _lazy = new Lazy<BacktestEngine>(() => new BacktestEngine());
        public static BacktestEngine Instance => _lazy.Value;

        /// <summary>
        /// The twelve valid sign names in a fixed order. GetActualZodiacs drops drawn values
        /// outside this list, and on equal scores PredictZodiacs keeps this order because
        /// OrderByDescending is a stable sort.
        /// </summary>
        private readonly string[] _allZodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };

        private BacktestEngine() { }

        /// <summary>
        /// 执行回测
        /// </summary>
        public BacktestResult RunBacktest(BacktestConfiguration config)
        {
            var sw = Stopwatch.StartNew();
            // TotalPeriods starts as the requested count and is replaced by the number of periods
            // actually recorded once CalculateFinalMetrics runs.
            var result = new BacktestResult
            {
                ConfigName = config.ConfigName,
                TotalPeriods = config.BacktestPeriods
            };

            try
            {
                LogHelper.LogInfo($"[回测引擎] 开始回测: {config.ConfigName}, 周期: {config.BacktestPeriods}");

                // 获取数据
                var data = GlobalDataManager.MainData;
                // Both early returns hand back the result before any metrics or ExecutionTime are
                // filled in.
                if (data == null || data.Rows.Count == 0)
                {
                    LogHelper.LogError("[回测引擎] 无可用数据");
                    return result;
                }

                // One row is held back so the oldest tested period still has at least one
                // later-index row as history. Example: 100 rows and 200 requested periods give 99,
                // so indexes 98 down to 0 are tested and index 98 takes its history from row 99
                // alone.
                var totalPeriods = Math.Min(config.BacktestPeriods, data.Rows.Count - 1);
                if (totalPeriods <= 0)
                {
                    LogHelper.LogError("[回测引擎] 数据不足");
                    return result;
                }

                // 初始化当前权重
                var currentWeights = new Dictionary<string, double>(config.FeatureConfig.FeatureWeights);
                double initialAccuracy = 0;

                // 逐期回测
                for (int i = totalPeriods - 1; i >= 0; i--)
                {
                    // Periods run from the highest index down to row 0, so each period's history
                    // (the rows after it) has already been tested, and adjusted weights carry
                    // forward in that order. A period that throws is logged and skipped, and the
                    // loop goes on.
                    try
                    {
                        var periodResult = RunPeriodBacktest(data, i, config, currentWeights);
                        result.PeriodResults.Add(periodResult);

                        // 自适应学习：根据当期结果动态调整权重
                        if (config.EnableAdaptiveLearning && i < totalPeriods - 1)
                        {
                            // Weights change only after this period has been predicted, so the
                            // change affects later periods alone. Example: with totalPeriods 5, i
                            // = 4 runs without an update, and updates follow i = 3, 2, 1 and 0.
                            UpdateWeightsBasedOnResult(currentWeights, periodResult);
                        }

                        // 记录第一期的准确率作为基准
                        if (i == totalPeriods - 1)
                        {
                            // Set only for the first tested period, as 1 or 0.
                            initialAccuracy = periodResult.IsPredictionCorrect ? 1.0 : 0.0;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogException(ex, $"[回测引擎] 期数 {i} 回测失败");
                    }
                }

                // 计算汇总指标
                CalculateFinalMetrics(result, initialAccuracy);
                // Copies the configured weights, not the adjusted working copy, into the result.
                CalculateFeatureImportance(result, config.FeatureConfig);

                sw.Stop();
                result.ExecutionTime = sw.Elapsed;

                LogHelper.LogInfo($"[回测引擎] 回测完成: 准确率={result.Accuracy:P2}, 耗时={result.ExecutionTime.TotalSeconds:F2}s");
            }
            catch (Exception ex)
            {
                // A failure outside the per-period loop is logged, and the partly filled result is
                // still returned below.
                LogHelper.LogException(ex, "[回测引擎] 回测执行失败");
            }

            return result;
        }

        /// <summary>
        /// 执行单期回测
        /// </summary>
        private PeriodBacktestResult RunPeriodBacktest(DataTable data, int periodIndex, BacktestConfiguration config, Dictionary<string, double> currentWeights)
        {
            // Builds one period's record: the drawn signs of row periodIndex, a top-three
            // prediction from features of the rows after it, and the hit count. Exceptions are
            // caught here, so the caller receives whatever fields were set before the failure.
            var result = new PeriodBacktestResult();

            try
            {
                var row = data.Rows[periodIndex];
                
                // 获取实际开奖生肖
                if (int.TryParse(row["displayissue"]?.ToString(), out int issueNum))
                {
                    // When displayissue does not parse as an integer, IssueNumber is left unset; a
                    // table without that column throws on the read and the period ends in the
                    // catch below.
                    result.IssueNumber = issueNum;
                }

                result.ActualZodiacs = GetActualZodiacs(row);

                // 构建历史数据（当前期数之前的数据）
                var historicalData = GetHistoricalDataSlice(data, periodIndex + 1, config.FeatureConfig.AnalysisPeriod);

                // 特征提取
                var features = ExtractZodiacFeatures(historicalData, config.FeatureConfig);

                // 预测
                result.PredictedZodiacs = PredictZodiacs(features, currentWeights, 3);

                // 计算特征得分
                result.FeatureScores = features.ToDictionary(f => f.ZodiacName, f => CalculateOverallScore(f, currentWeights));

                // 判断预测是否正确（预测的生肖出现在实际开奖中）
                result.CorrectCount = result.PredictedZodiacs.Count(z => result.ActualZodiacs.Contains(z));
                // A period counts as correct when at least one of the three predicted signs was
                // drawn; CorrectCount keeps the exact number of hits, from 0 to 3.
                result.IsPredictionCorrect = result.CorrectCount >= 1;

                // 计算预测置信度
                result.PredictionConfidence = CalculateConfidence(result.PredictedZodiacs, features, currentWeights);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[回测引擎] 期数回测失败");
            }

            return result;
        }

        /// <summary>
        /// 获取实际开奖的生肖
        /// </summary>
        private List<string> GetActualZodiacs(DataRow row)
        {
            // Reads columns sx1 to sx7 where present, keeps only names from _allZodiacs and
            // removes repeats, so a sign drawn twice in one period counts once in CorrectCount and
            // in the recall totals.
            var zodiacs = new List<string>();
            
            for (int i = 1; i <= 7; i++)
            {
                var colName = $"sx{i}";
                if (row.Table.Columns.Contains(colName))
                {
                    var zodiac = row[colName]?.ToString();
                    if (!string.IsNullOrEmpty(zodiac) && _allZodiacs.Contains(zodiac))
                    {
                        zodiacs.Add(zodiac);
                    }
                }
            }

            return zodiacs.Distinct().ToList();
        }

        /// <summary>
        /// 获取历史数据切片
        /// </summary>
        private DataTable GetHistoricalDataSlice(DataTable fullData, int startIndex, int periodCount)
        {
            // Clone copies only the schema, so the slice starts empty and ImportRow adds copies of
            // at most periodCount rows, beginning at startIndex.
            var analysisData = fullData.Clone();
            // Example: startIndex 11, periodCount 50 and 40 rows give endIndex 40, so only 29 rows
            // are copied; a startIndex at or past the row count gives an empty slice.
            var endIndex = Math.Min(startIndex + periodCount, fullData.Rows.Count);

            for (int i = startIndex; i < endIndex; i++)
            {
                analysisData.ImportRow(fullData.Rows[i]);
            }

            return analysisData;
        }

        /// <summary>
        /// 提取生肖特征
        /// </summary>
        private List<ZodiacFeature> ExtractZodiacFeatures(DataTable historicalData, ZodiacFeatureConfig config)
        {
            // Produces one feature record per sign, in _allZodiacs order, with every value
            // computed from the same history slice.
            var features = new List<ZodiacFeature>();

            foreach (var zodiac in _allZodiacs)
            {
                var feature = new ZodiacFeature { ZodiacName = zodiac };

                // 频率特征：近期出现频率
                feature.FrequencyWeight = CalculateFrequencyWeight(historicalData, zodiac);

                // 趋势特征：上升/下降趋势
                feature.TrendWeight = CalculateTrendWeight(historicalData, zodiac);

                // 遗漏特征：距离上次出现的间隔
                feature.MissingWeight = CalculateMissingWeight(historicalData, zodiac);

                // 组合特征：与其他生肖的共同出现
                feature.CombinationWeight = CalculateCombinationWeight(historicalData, zodiac);

                // 稳定性评分
                feature.StabilityScore = CalculateStabilityScore(historicalData, zodiac);

                // 冷热分析
                feature.HotColdScore = feature.FrequencyWeight; // 简化：复用频率值

                // 关联分析：计算与同期其他生肖的关联度
                feature.Correlations = CalculateZodiacCorrelations(historicalData, zodiac);

                features.Add(feature);
            }

            return features;
        }

        /// <summary>
        /// 计算频率权重
        /// </summary>
        private double CalculateFrequencyWeight(DataTable data, string zodiac)
        {
            // count tallies every non-empty sx cell, valid sign or not, and occurrences counts the
            // cells equal to this sign; the share is scaled by 12 so an even share comes out near
            // 1. Example: 20 rows of 7 filled cells give count 140, and 14 matches give 14 / 140 ×
            // 12 = 1.2; an empty slice gives 0.
            int count = 0;
            int occurrences = 0;

            foreach (DataRow row in data.Rows)
            {
                for (int i = 1; i <= 7; i++)
                {
                    var col = $"sx{i}";
                    if (row.Table.Columns.Contains(col))
                    {
                        var val = row[col]?.ToString();
                        if (!string.IsNullOrEmpty(val))
                        {
                            count++;
                            if (val == zodiac) occurrences++;
                        }
                    }
                }
            }

            // 频率越高权重越高（12个生肖平均频率约8.33%）
            return count > 0 ? (double)occurrences / count * 12 : 0;
        }

        /// <summary>
        /// 计算趋势权重
        /// </summary>
        private double CalculateTrendWeight(DataTable data, string zodiac)
        {
            // 分析前半段和后半段的出现频率差异
            if (data.Rows.Count < 10) return 0.5; // 默认值

            // In the slice order RunPeriodBacktest builds, lower indexes are the more recent
            // periods, so firstHalf counts recent rows holding the sign and secondHalf older ones.
            // Each row counts once however many columns match. Slices under 10 rows have already
            // returned 0.5, and with an odd count the older half gets the extra row.
            var halfPoint = data.Rows.Count / 2;
            int firstHalf = 0, secondHalf = 0;

            for (int i = 0; i < data.Rows.Count; i++)
            {
                var row = data.Rows[i];
                var found = false;
                for (int j = 1; j <= 7; j++)
                {
                    var col = $"sx{j}";
                    if (row.Table.Columns.Contains(col) && row[col]?.ToString() == zodiac)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    if (i < halfPoint) firstHalf++;
                    else secondHalf++;
                }
            }

            // 趋势系数：后一半比前一半高则趋势向上
            var trend = Math.Max(secondHalf, firstHalf) > 0 ? (double)(firstHalf - secondHalf) / Math.Max(secondHalf, firstHalf) : 0;
            // Maps the trend from -1..1 onto 0..1. Example: secondHalf 2 and firstHalf 6 give (6 -
            // 2) / 6 = 0.67, which becomes 0.83. When neither half holds the sign the result is 0.5.
            return Math.Max(0, Math.Min(1, (trend + 1) / 2)); // 归一化到0-1
        }

        /// <summary>
        /// 计算遗漏权重
        /// </summary>
        private double CalculateMissingWeight(DataTable data, string zodiac)
        {
            // Counts rows from the start of the slice up to the first one holding the sign, which
            // in this slice order is the gap since its latest appearance. Example: a first match
            // at row 6 gives 6 / 30 = 0.2; no match in a 40-row slice gives 40 / 30, capped at
            // 1.0; an empty slice gives 0.
            int missingPeriods = 0;
            
            foreach (DataRow row in data.Rows)
            {
                bool found = false;
                for (int j = 1; j <= 7; j++)
                {
                    var col = $"sx{j}";
                    if (row.Table.Columns.Contains(col) && row[col]?.ToString() == zodiac)
                    {
                        found = true;
                        break;
                    }
                }

                if (found) break;
                missingPeriods++;
            }

            // 遗漏越久，权重越高（但有上限）
            double maxMissing = 30; // 假设最大遗漏为30期
            return Math.Min(1.0, missingPeriods / maxMissing);
        }

        /// <summary>
        /// 计算组合权重
        /// </summary>
        private double CalculateCombinationWeight(DataTable data, string zodiac)
        {
            var cooccurrenceCount = new Dictionary<string, int>();

            // Example: in 20 rows where this sign appears in 4, companions seen in 4, 2 and 1 of
            // those periods average 7 / 3 ≈ 2.33, giving 2.33 / 20 ≈ 0.117.
            foreach (DataRow row in data.Rows)
            {
                var periodZodiacs = new List<string>();
                bool hasZodiac = false;
                for (int i = 1; i <= 7; i++)
                {
                    var col = $"sx{i}";
                    if (row.Table.Columns.Contains(col))
                    {
                        // Values are not checked against _allZodiacs here, so any non-empty text
                        // counts as a companion.
                        var val = row[col]?.ToString();
                        if (!string.IsNullOrEmpty(val) && val != zodiac)
                        {
                            periodZodiacs.Add(val);
                        }
                        if (val == zodiac) hasZodiac = true;
                    }
                }

                if (!hasZodiac) continue;

                // Distinct makes a value that fills two columns of one row count once for that
                // period.
                foreach (var other in periodZodiacs.Distinct())
                {
                    if (!cooccurrenceCount.ContainsKey(other))
                        cooccurrenceCount[other] = 0;
                    cooccurrenceCount[other]++;
                }
            }

            // For each other value this counts the periods it appears in together with this sign.
            // The result is the mean of those counts over the row count. An empty slice gives 0.5
            // without dividing by zero, and a slice without this sign gives 0.
            return cooccurrenceCount.Count > 0 ? cooccurrenceCount.Values.Average() / data.Rows.Count : (data.Rows.Count > 0 ? 0 : 0.5);
        }

        /// <summary>
        /// 计算稳定性评分
        /// </summary>
        private double CalculateStabilityScore(DataTable data, string zodiac)
        {
            // 计算每期出现频率的方差，方差越小越稳定
            var periodFrequencies = new List<int>();
            // Rows are grouped into blocks of 5, and each block records how many of its rows hold
            // the sign, from 0 to 5; a final short block keeps its smaller count.
            const int period = 5;

            for (int i = 0; i < data.Rows.Count; i += period)
            {
                int count = 0;
                for (int j = i; j < Math.Min(i + period, data.Rows.Count); j++)
                {
                    var row = data.Rows[j];
                    for (int k = 1; k <= 7; k++)
                    {
                        var col = $"sx{k}";
                        if (row.Table.Columns.Contains(col) && row[col]?.ToString() == zodiac)
                        {
                            count++;
                            break;
                        }
                    }
                }
                periodFrequencies.Add(count);
            }

            // A single block, meaning 5 rows or fewer, has no spread to measure, so 0.5 is
            // returned.
            if (periodFrequencies.Count < 2) return 0.5;

            var mean = periodFrequencies.Average();
            // Takes the population standard deviation of the block counts, divides it by the mean
            // but never by less than 1, and clamps the result to 0..1. Example: counts 2, 0, 1, 1
            // have mean 1 and deviation √0.5 ≈ 0.71, giving 0.29; equal counts give 1.
            var stdDev = Math.Sqrt(periodFrequencies.Sum(x => Math.Pow(x - mean, 2)) / periodFrequencies.Count);

            // 稳定性评分：方差越小，评分越高
            return Math.Max(0, Math.Min(1, 1 - (stdDev / Math.Max(mean, 1))));
        }

        /// <summary>
        /// 计算生肖间的关联度
        /// </summary>
        private Dictionary<string, double> CalculateZodiacCorrelations(DataTable data, string zodiac)
        {
            // For each of the other eleven signs, stores the share of rows holding this sign that
            // also hold the other one. Example: this sign in 8 rows and both in 2 gives 0.25; a
            // sign absent from the slice gets 0 in every entry.
            var correlations = new Dictionary<string, double>();

            // 计算当前生肖与每个其他生肖的共同出现频率
            foreach (var otherZodiac in _allZodiacs.Where(z => z != zodiac))
            {
                int bothAppear = 0;
                int zodiacAppear = 0;

                foreach (DataRow row in data.Rows)
                {
                    bool hasZodiac = false;
                    bool hasOther = false;

                    for (int j = 1; j <= 7; j++)
                    {
                        var col = $"sx{j}";
                        if (row.Table.Columns.Contains(col))
                        {
                            var val = row[col]?.ToString();
                            if (val == zodiac) hasZodiac = true;
                            if (val == otherZodiac) hasOther = true;
                        }
                    }

                    if (hasZodiac)
                    {
                        zodiacAppear++;
                        if (hasOther) bothAppear++;
                    }
                }

                // 计算共现概率（当zodiac出现时，otherZodiac出现的概率）
                correlations[otherZodiac] = zodiacAppear > 0 ? (double)bothAppear / zodiacAppear : 0;
            }

            return correlations;
        }

        /// <summary>
        /// 计算综合得分
        /// </summary>
        private double CalculateOverallScore(ZodiacFeature feature, Dictionary<string, double> weights)
        {
            // Weighted sum of five features. A weight name missing from the dictionary falls back
            // to its fixed default (0.3, 0.25, 0.2, 0.15, 0.1, which add up to 1), and other keys
            // are ignored. Example: features 1.2, 0.5, 0.2, 0.1, 0.8 with the defaults score 0.36
            // + 0.125 + 0.04 + 0.015 + 0.08 = 0.62.
            double score = 0;

            score += feature.FrequencyWeight * (weights.TryGetValue("Frequency", out var v1) ? v1 : 0.3);
            score += feature.TrendWeight * (weights.TryGetValue("Trend", out var v2) ? v2 : 0.25);
            score += feature.MissingWeight * (weights.TryGetValue("Missing", out var v3) ? v3 : 0.2);
            score += feature.CombinationWeight * (weights.TryGetValue("Combination", out var v4) ? v4 : 0.15);
            score += feature.StabilityScore * (weights.TryGetValue("Stability", out var v5) ? v5 : 0.1);

            return score;
        }

        /// <summary>
        /// 预测生肖
        /// </summary>
        private List<string> PredictZodiacs(List<ZodiacFeature> features, Dictionary<string, double> weights, int count)
        {
            // Sorts all features by CalculateOverallScore and keeps the names of the first count
            // of them.
            var predictions = features
                .OrderByDescending(f => CalculateOverallScore(f, weights))
                .Take(count)
                .Select(f => f.ZodiacName)
                .ToList();

            return predictions;
        }

        /// <summary>
        /// 计算预测置信度
        /// </summary>
        private double CalculateConfidence(List<string> predictedZodiacs, List<ZodiacFeature> features, Dictionary<string, double> weights)
        {
            // Averages the scores of the predicted signs. First always finds a match because every
            // predicted name came from this same features list, and no predictions gives 0.
            var scores = predictedZodiacs.Select(z => 
            {
                var feature = features.First(f => f.ZodiacName == z);
                return CalculateOverallScore(feature, weights);
            }).ToList();

            return scores.Count > 0 ? scores.Average() : 0;
        }

        /// <summary>
        /// 根据当期结果更新权重（自适应学习）
        /// </summary>
        private void UpdateWeightsBasedOnResult(Dictionary<string, double> weights, PeriodBacktestResult result)
        {
            // 学习率
            const double learningRate = 0.01;
            
            // 如果预测正确，增加相关特征权重
            // 如果预测错误，减少相关特征权重
            var adjustment = result.IsPredictionCorrect ? learningRate : -learningRate;
            
            // Every weight moves by the same ±0.01 and is clamped to 0.05..0.5 before rescaling to
            // a sum of 1, so the step acts on all features alike.
            foreach (var key in weights.Keys.ToList())
            {
                weights[key] = Math.Max(0.05, Math.Min(0.5, weights[key] + adjustment));
            }

            // 归一化权重
            var total = weights.Values.Sum();
            // Example: 0.3, 0.25, 0.2, 0.15, 0.1 after a hit become 0.31 to 0.11 with sum 1.05,
            // then about 0.295, 0.248, 0.2, 0.152, 0.105. The 0.05 floor keeps the total above
            // zero whenever the dictionary has entries, and an empty dictionary skips both loops.
            foreach (var key in weights.Keys.ToList())
            {
                weights[key] /= total;
            }
        }

        /// <summary>
        /// 计算最终指标
        /// </summary>
        private void CalculateFinalMetrics(BacktestResult result, double initialAccuracy)
        {
            // With no recorded periods, every metric keeps its prior value.
            if (result.PeriodResults.Count == 0) return;

            // 基础准确率
            result.CorrectPredictions = result.PeriodResults.Count(r => r.IsPredictionCorrect);
            // Accuracy is the share of periods with at least one hit, so it is per period, while
            // Precision and Recall below are per sign.
            result.Accuracy = (double)result.CorrectPredictions / result.PeriodResults.Count;
            result.TotalPeriods = result.PeriodResults.Count;

            // 计算精确率、召回率、F1得分
            int truePositives = result.PeriodResults.Sum(r => r.CorrectCount);
            // Counted per sign: truePositives are predicted signs that were drawn,
            // falsePositives predicted signs that were not, and falseNegatives drawn signs that
            // were not predicted. Example: 10 periods of 3 predicted and 7 drawn signs with 12
            // hits give Precision 12 / 30 = 0.4 and Recall 12 / 70, about 0.17.
            int falsePositives = result.PeriodResults.Sum(r => r.PredictedZodiacs.Count - r.CorrectCount);
            int falseNegatives = result.PeriodResults.Sum(r => r.ActualZodiacs.Count - r.CorrectCount);

            result.Precision = (truePositives + falsePositives) > 0 ? (double)truePositives / (truePositives + falsePositives) : 0;
            result.Recall = (truePositives + falseNegatives) > 0 ? (double)truePositives / (truePositives + falseNegatives) : 0;
            // F1 is the harmonic mean of Precision and Recall, and 0 when both are 0.
            result.F1Score = (result.Precision + result.Recall) > 0 
                ? 2 * (result.Precision * result.Recall) / (result.Precision + result.Recall) 
                : 0;

            // 计算稳定性系数（基于滚动窗口的方差）
            var windowSize = Math.Min(10, result.PeriodResults.Count);
            var stabilityScores = new List<double>();
            
            // Windows of windowSize consecutive periods slide by one, in the order the periods
            // were tested. Example: 12 periods give windows starting at 0, 1 and 2, and 10 or
            // fewer periods give a single window.
            for (int i = 0; i <= result.PeriodResults.Count - windowSize; i++)
            {
                var windowResults = result.PeriodResults.Skip(i).Take(windowSize);
                var windowAccuracy = (double)windowResults.Count(r => r.IsPredictionCorrect) / windowSize;
                stabilityScores.Add(windowAccuracy);
            }

            if (stabilityScores.Count >= 2)
            {
                var mean = stabilityScores.Average();
                var stdDev = Math.Sqrt(stabilityScores.Sum(x => Math.Pow(x - mean, 2)) / stabilityScores.Count);
                // Window accuracies lie in 0..1, so their population standard deviation is at most
                // 0.5 and the coefficient stays between 0.5 and 1.
                result.StabilityCoefficient = Math.Max(0, 1 - stdDev);
            }
            else
            {
                // A single window has no spread, so the neutral 0.5 is used.
                result.StabilityCoefficient = 0.5;
            }
        }

        /// <summary>
        /// 计算特征重要性
        /// </summary>
        private void CalculateFeatureImportance(BacktestResult result, ZodiacFeatureConfig config)
        {
            result.FeatureImportance = new Dictionary<string, double>(config.FeatureWeights);
        }
    }
}
