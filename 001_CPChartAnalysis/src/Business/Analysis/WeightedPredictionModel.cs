/*
 * Combines the number picks of several named prediction sources into one ranked list. Each source
 * carries a weight, a historical accuracy and its list of predicted codes. The constructor seeds
 * five sources whose weights add up to 1.0. Predictions must be placed on the sources before
 * GenerateWeightedPrediction or CalculateEnsembleConfidence produce anything other than empty
 * results or 0. UpdateWeights (or WeightAdjuster.ApplyWeights) reshapes the weights by name, and
 * names are also the lookup key for GetSource and AddSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 加权预测模型
    /// </summary>
    public class WeightedPredictionModel
    {
        /// <summary>
        /// 预测方法来源
        /// </summary>
        public List<PredictionSource> Sources { get; set; }

        public WeightedPredictionModel()
        {
            Sources = new List<PredictionSource>();
            InitializeDefaultSources();
        }

        /// <summary>
        /// 初始化默认预测来源
        /// </summary>
        private void InitializeDefaultSources()
        {
            // The weights 0.25+0.25+0.2+0.15+0.15 add up to 1.0. These names are the keys that
            // accuracy and weight dictionaries must use to reach each source.
            Sources.Add(new PredictionSource { Name = "序列模式预测", Weight = 0.25, HistoricalAccuracy = 0 });
            Sources.Add(new PredictionSource { Name = "频率模式预测", Weight = 0.25, HistoricalAccuracy = 0 });
            Sources.Add(new PredictionSource { Name = "时间序列预测", Weight = 0.2, HistoricalAccuracy = 0 });
            Sources.Add(new PredictionSource { Name = "生肖趋势预测", Weight = 0.15, HistoricalAccuracy = 0 });
            Sources.Add(new PredictionSource { Name = "甲乙平肖预测", Weight = 0.15, HistoricalAccuracy = 0 });
        }

        /// <summary>
        /// 生成加权预测结果
        /// </summary>
        public List<int> GenerateWeightedPrediction(int topN = 7)
        {
            try
            {
                // 统计每个号码的加权得分
                var codeScores = new Dictionary<int, double>();

                foreach (var source in Sources)
                {
                    if (source.Predictions == null || source.Predictions.Count == 0)
                        continue;

                    // 每个预测方法的权重分配到其预测的号码上
                    foreach (var code in source.Predictions)
                    {
                        // A code's score is the sum of the weights of every source that lists it.
                        // For example, code 12 picked by sources weighted 0.25 and 0.2 scores
                        // 0.45. A code listed twice by one source is counted twice.
                        if (!codeScores.ContainsKey(code))
                            codeScores[code] = 0;

                        codeScores[code] += source.Weight;
                    }
                }

                // 按得分排序
                var sortedCodes = codeScores.OrderByDescending(kvp => kvp.Value)
                                            .Take(topN)
                                            .Select(kvp => kvp.Key)
                                            .ToList();

                // Fewer than topN codes are returned when fewer distinct codes were predicted.
                LogHelper.LogInfo($"【加权预测】- 生成了 {sortedCodes.Count} 个预测号码");

                return sortedCodes;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【加权预测】- 生成加权预测失败");
                // Any failure yields an empty list rather than propagating.
                return new List<int>();
            }
        }

        /// <summary>
        /// 更新预测方法权重（根据历史准确率）
        /// </summary>
        public void UpdateWeights(Dictionary<string, double> accuracies)
        {
            try
            {
                // 更新每个来源的历史准确率
                foreach (var source in Sources)
                {
                    // Sources without an entry keep their previous accuracy, but they are still
                    // included in the renormalization below.
                    if (accuracies.ContainsKey(source.Name))
                    {
                        source.HistoricalAccuracy = accuracies[source.Name];
                    }
                }

                // 根据准确率重新分配权重
                double totalAccuracy = Sources.Sum(s => Math.Max(0.1, s.HistoricalAccuracy));

                // Each accuracy is floored at 0.1, so the total is at least 0.1 per source and
                // positive whenever a source exists. All weights are overwritten: with five
                // sources all at accuracy 0, each gets 0.1/0.5 = 0.2.
                if (totalAccuracy > 0)
                {
                    foreach (var source in Sources)
                    {
                        source.Weight = Math.Max(0.1, source.HistoricalAccuracy) / totalAccuracy;
                    }
                }

                LogHelper.LogInfo("【加权预测】- 权重已更新");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【加权预测】- 更新权重失败");
            }
        }

        /// <summary>
        /// 计算集成预测置信度（基于一致性和准确率）
        /// </summary>
        public double CalculateEnsembleConfidence()
        {
            try
            {
                if (Sources.Count == 0)
                    return 0;

                // 计算一致性（投票度）
                var voteCounts = new Dictionary<int, int>();

                foreach (var source in Sources)
                {
                    if (source.Predictions != null)
                    {
                        foreach (var code in source.Predictions)
                        {
                            if (!voteCounts.ContainsKey(code))
                                voteCounts[code] = 0;
                            voteCounts[code]++;
                        }
                    }
                }

                // No predictions anywhere means no agreement to measure, so the confidence is 0.
                if (voteCounts.Count == 0)
                    return 0;

                // 最高票占比
                double maxVoteRatio = (double)voteCounts.Values.Max() / Sources.Count;

                // 平均准确率
                double avgAccuracy = Sources.Average(s => s.HistoricalAccuracy);

                // 综合置信度：一致性60% + 准确率40%
                double ensembleConfidence = maxVoteRatio * 0.6 + avgAccuracy * 0.4;

                // Agreement is the top vote count divided by the number of sources, including
                // sources with no predictions. For example, 3 of 5 sources sharing a code gives
                // 0.6, and an average accuracy of 0.5 gives 0.6*0.6+0.5*0.4 = 0.56.
                return ensembleConfidence;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【加权预测】- 计算集成置信度失败");
                return 0;
            }
        }

        /// <summary>
        /// 获取预测来源
        /// </summary>
        public PredictionSource GetSource(string name)
        {
            // Returns null if no source has the name.
            return Sources.FirstOrDefault(s => s.Name == name);
        }

        /// <summary>
        /// 添加预测来源
        /// </summary>
        public void AddSource(PredictionSource source)
        {
            // Null sources and names already in the list are ignored without notice, which keeps
            // names unique.
            if (source != null && !Sources.Any(s => s.Name == source.Name))
            {
                Sources.Add(source);
            }
        }
    }
}
