/*
 * Turns per-method accuracies into a new set of weights that sum to 1, using one of four
 * strategies. Only the keys of currentWeights matter: their values are never read, keys missing
 * from accuracies count as accuracy 0, and extra accuracy keys are ignored. ApplyWeights then
 * copies the result onto the sources of a WeightedPredictionModel, matching by source name.
 * Adjusting and applying are separate calls, so a caller must run both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 预测权重调整器
    /// </summary>
    public class WeightAdjuster
    {
        /// <summary>
        /// 根据历史准确率调整权重
        /// </summary>
        public Dictionary<string, double> AdjustWeights(
            Dictionary<string, double> currentWeights,
            Dictionary<string, double> accuracies,
            string strategy = "Exponential")
        {
            // If either input is null, the input dictionary itself comes back (or a new empty
            // one), not a copy.
            if (currentWeights == null || accuracies == null)
                return currentWeights ?? new Dictionary<string, double>();

            try
            {
                Dictionary<string, double> adjustedWeights = new Dictionary<string, double>();

                // Strategy names are matched exactly. Any unknown name falls back to Exponential,
                // the same as the default.
                switch (strategy)
                {
                    case "Linear":
                        adjustedWeights = AdjustLinear(currentWeights, accuracies);
                        break;
                    case "Exponential":
                        adjustedWeights = AdjustExponential(currentWeights, accuracies);
                        break;
                    case "Softmax":
                        adjustedWeights = AdjustSoftmax(currentWeights, accuracies);
                        break;
                    case "Threshold":
                        adjustedWeights = AdjustThreshold(currentWeights, accuracies, 0.3);
                        break;
                    default:
                        adjustedWeights = AdjustExponential(currentWeights, accuracies);
                        break;
                }

                LogHelper.LogInfo($"【权重调整】- 使用策略: {strategy}");
                return adjustedWeights;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【权重调整】- 调整权重失败");
                // On failure, the caller's own dictionary is returned unchanged.
                return currentWeights;
            }
        }

        /// <summary>
        /// 线性调整（基于准确率）
        /// </summary>
        private Dictionary<string, double> AdjustLinear(
            Dictionary<string, double> currentWeights,
            Dictionary<string, double> accuracies)
        {
            var adjustedWeights = new Dictionary<string, double>();

            // 计算总准确率
            double totalAccuracy = 0;
            foreach (var name in currentWeights.Keys)
            {
                double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                // Each accuracy is floored at 0.1, so a missing or zero-accuracy method keeps a
                // small share. For example, A=0.5 and B=0 give a total of 0.6, so the weights are
                // A≈0.833 and B≈0.167. With no keys the result is empty.
                totalAccuracy += Math.Max(0.1, accuracy);
            }

            // 按准确率比例分配权重
            if (totalAccuracy > 0)
            {
                foreach (var name in currentWeights.Keys)
                {
                    double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                    adjustedWeights[name] = Math.Max(0.1, accuracy) / totalAccuracy;
                }
            }

            return adjustedWeights;
        }

        /// <summary>
        /// 指数调整（基于准确率的指数）
        /// </summary>
        private Dictionary<string, double> AdjustExponential(
            Dictionary<string, double> currentWeights,
            Dictionary<string, double> accuracies)
        {
            var adjustedWeights = new Dictionary<string, double>();

            // 使用指数函数放大准确率差异
            double totalWeight = 0;
            foreach (var name in currentWeights.Keys)
            {
                double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                // Weight is proportional to e^(2·accuracy). For example, A=0.5 and B=0 give e and
                // 1, so A≈0.731 and B≈0.269. Exp is always positive, so any non-empty input is
                // normalized.
                totalWeight += Math.Exp(accuracy * 2.0);
            }

            if (totalWeight > 0)
            {
                foreach (var name in currentWeights.Keys)
                {
                    double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                    adjustedWeights[name] = Math.Exp(accuracy * 2.0) / totalWeight;
                }
            }

            return adjustedWeights;
        }

        /// <summary>
        /// Softmax调整
        /// </summary>
        private Dictionary<string, double> AdjustSoftmax(
            Dictionary<string, double> currentWeights,
            Dictionary<string, double> accuracies)
        {
            var adjustedWeights = new Dictionary<string, double>();

            // Softmax函数
            double expSum = 0;
            foreach (var name in currentWeights.Keys)
            {
                double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                // Same form as the exponential strategy with factor 5, which separates methods
                // more sharply: A=0.5 and B=0 give e^2.5≈12.18 and 1, so A≈0.924 and B≈0.076.
                expSum += Math.Exp(accuracy * 5.0);
            }

            if (expSum > 0)
            {
                foreach (var name in currentWeights.Keys)
                {
                    double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                    adjustedWeights[name] = Math.Exp(accuracy * 5.0) / expSum;
                }
            }

            return adjustedWeights;
        }

        /// <summary>
        /// 阈值调整（只保留高准确率方法）
        /// </summary>
        private Dictionary<string, double> AdjustThreshold(
            Dictionary<string, double> currentWeights,
            Dictionary<string, double> accuracies,
            double threshold)
        {
            var adjustedWeights = new Dictionary<string, double>();

            double totalWeight = 0;
            foreach (var name in currentWeights.Keys)
            {
                double accuracy = accuracies.ContainsKey(name) ? accuracies[name] : 0;
                // Methods at or above the threshold keep their accuracy as a raw weight. For
                // example, with the threshold 0.3 that the caller passes, A=0.5, B=0.4 and C=0.1
                // end up as about 0.556, 0.444 and 0.
                if (accuracy >= threshold)
                {
                    adjustedWeights[name] = accuracy;
                    totalWeight += accuracy;
                }
                else
                {
                    adjustedWeights[name] = 0; // 低于阈值的方法权重为0
                }
            }

            // 归一化
            if (totalWeight > 0)
            {
                // Takes a snapshot of the keys before their values are rewritten. If no method
                // reached the threshold, the total is 0, this step is skipped, and every weight
                // stays 0.
                foreach (var name in adjustedWeights.Keys.ToList())
                {
                    adjustedWeights[name] /= totalWeight;
                }
            }

            return adjustedWeights;
        }

        /// <summary>
        /// 应用调整后的权重
        /// </summary>
        public void ApplyWeights(WeightedPredictionModel model, Dictionary<string, double> weights)
        {
            if (model == null || weights == null)
                return;

            try
            {
                // Sources with no entry keep their old weight, and names with no matching source
                // are ignored. The applied weights are not renormalized against the untouched
                // sources.
                foreach (var source in model.Sources)
                {
                    if (weights.ContainsKey(source.Name))
                    {
                        source.Weight = weights[source.Name];
                    }
                }

                LogHelper.LogInfo($"【权重调整】- 权重已应用到模型");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【权重调整】- 应用权重失败");
            }
        }
    }
}
