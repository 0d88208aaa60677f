/*
 * Turns three kinds of evidence about one number into a confidence value and a text level: how
 * many prediction sources list it, its frequency and gap statistics, and how often sequence
 * patterns were followed by it. Calculate weights each available factor, sums the weighted terms,
 * divides by the number of factors used and records supporting and risk messages along the way.
 * CalculateBatch runs Calculate for each number and sorts the results, and GetConfidenceLevel maps
 * the final value to one of five bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 置信度计算器
    /// 计算每个预测的置信度和支持因素
    /// </summary>
    public class ConfidenceCalculator
    {
        /// <summary>
        /// 计算号码的置信度
        /// </summary>
        /// <param name="number">号码</param>
        /// <param name="sources">预测源</param>
        /// <param name="frequency">频率模式</param>
        /// <param name="patterns">序列模式</param>
        /// <returns>预测置信度</returns>
        public PredictionConfidence Calculate(
            int number,
            List<PredictionSource> sources,
            FrequencyPattern frequency,
            List<SequencePattern> patterns)
        {
            // These defaults are what the caller gets if an exception is thrown before the level
            // is assigned.
            var confidence = new PredictionConfidence
            {
                Number = number,
                Confidence = 0.0,
                Level = "Low"
            };

            try
            {
                double totalConfidence = 0.0;
                int factorCount = 0;

                double sourceConsensus = CalculateSourceConsensus(number, sources);
                // The source factor is always counted, even when sources is null or empty and so
                // contributes 0.
                totalConfidence += sourceConsensus * 0.4;
                factorCount++;

                if (sourceConsensus > 0.7)
                {
                    confidence.SupportingFactors.Add($"多个预测源一致推荐（一致性: {sourceConsensus:P0}）");
                }
                else if (sourceConsensus < 0.3)
                {
                    confidence.RiskFactors.Add($"预测源一致性较低（{sourceConsensus:P0}）");
                }

                if (frequency != null)
                {
                    double frequencyScore = CalculateFrequencyScore(frequency);
                    totalConfidence += frequencyScore * 0.3;
                    factorCount++;

                    if (frequency.IsOverdue)
                    {
                        confidence.SupportingFactors.Add(
                            $"号码已超期 {frequency.CurrentGap} 期（平均 {frequency.AverageGap:F1} 期）");
                    }

                    if (frequency.HotColdScore > 1.0)
                    {
                        confidence.SupportingFactors.Add($"热号（冷热度: {frequency.HotColdScore:F2}）");
                    }
                    else if (frequency.HotColdScore < -1.0)
                    {
                        confidence.RiskFactors.Add($"冷号（冷热度: {frequency.HotColdScore:F2}）");
                    }
                }

                if (patterns != null && patterns.Count > 0)
                {
                    double patternScore = CalculatePatternScore(number, patterns);
                    totalConfidence += patternScore * 0.3;
                    factorCount++;

                    // Counts every pattern with Strength above 50, whether or not its
                    // FollowingNumbers include this number.
                    var strongPatterns = patterns.Where(p => p.Strength > 50).ToList();
                    if (strongPatterns.Count > 0)
                    {
                        confidence.SupportingFactors.Add(
                            $"发现 {strongPatterns.Count} 个强模式支持");
                    }
                }

                if (factorCount > 0)
                {
                    // Weighted terms are averaged over the factors used. Consensus 0.5 alone gives
                    // 0.2 / 1 = 0.2 (Low). Consensus 0.5, frequency 0.6 and pattern 0.4 give (0.2
                    // + 0.18 + 0.12) / 3 ≈ 0.167 (Very Low).
                    confidence.Confidence = totalConfidence / factorCount;
                }

                confidence.Level = GetConfidenceLevel(confidence.Confidence);

                LogHelper.LogInfo($"【置信度】- 号码 {number:D2} 置信度: {confidence.Confidence:P0} ({confidence.Level})");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; whatever was filled in before the throw
                // is returned.
                LogHelper.LogException(ex, $"【置信度】- 计算号码 {number} 的置信度失败");
            }

            return confidence;
        }

        /// <summary>
        /// 计算预测源一致性
        /// </summary>
        private double CalculateSourceConsensus(int number, List<PredictionSource> sources)
        {
            if (sources == null || sources.Count == 0)
                return 0.0;

            int supportingSources = 0;
            double weightedConsensus = 0.0;

            foreach (var source in sources)
            {
                if (source.Predictions != null && source.Predictions.Contains(number))
                {
                    supportingSources++;
                    weightedConsensus += source.Weight * source.HistoricalAccuracy;
                }
            }

            // Mixes the share of sources naming the number with their summed Weight ×
            // HistoricalAccuracy, both divided by the total source count. Example: four sources,
            // two of them naming the number with weight 1.0 and accuracy 0.5 each, give 0.5 × 0.7
            // + (1.0 / 4) × 0.3 = 0.425. The result can exceed 1 if weights or accuracies do.
            double consensusRatio = (double)supportingSources / sources.Count;
            double weightedRatio = sources.Count > 0 ? weightedConsensus / sources.Count : 0.0;

            return consensusRatio * 0.7 + weightedRatio * 0.3;
        }

        /// <summary>
        /// 计算频率评分
        /// </summary>
        private double CalculateFrequencyScore(FrequencyPattern frequency)
        {
            // Starts neutral at 0.5; being overdue adds up to 0.3, and the hot/cold term moves the
            // score by up to 0.2 either way. Example: a gap of 20 against an average of 10 adds
            // min(0.3, 2 × 0.1) = 0.2, and HotColdScore 1.5 adds 0.15, giving 0.85.
            double score = 0.5;

            if (frequency.IsOverdue)
            {
                // The average is floored at 1, so an average gap of 0 or less cannot divide by
                // zero or flip the sign.
                double overdueRatio = frequency.CurrentGap / Math.Max(1.0, frequency.AverageGap);
                score += Math.Min(0.3, overdueRatio * 0.1);
            }

            if (frequency.HotColdScore > 0)
            {
                score += Math.Min(0.2, frequency.HotColdScore * 0.1);
            }
            else
            {
                score -= Math.Min(0.2, Math.Abs(frequency.HotColdScore) * 0.1);
            }

            return Math.Max(0, Math.Min(1, score));
        }

        /// <summary>
        /// 计算模式评分
        /// </summary>
        private double CalculatePatternScore(int number, List<SequencePattern> patterns)
        {
            double maxScore = 0.0;

            foreach (var pattern in patterns)
            {
                if (pattern.FollowingNumbers != null && pattern.FollowingNumbers.ContainsKey(number))
                {
                    // The share of the pattern's occurrences that were followed by this number,
                    // scaled by the pattern's confidence; only the best pattern counts. Example:
                    // followed 3 times in 10 occurrences with confidence 0.8 gives 0.24.
                    double probability = (double)pattern.FollowingNumbers[number] / pattern.Occurrences;
                    double weightedScore = pattern.Confidence * probability;

                    if (weightedScore > maxScore)
                    {
                        maxScore = weightedScore;
                    }
                }
            }

            return maxScore;
        }

        /// <summary>
        /// 获取置信度等级
        /// </summary>
        /// <param name="confidence">置信度 (0-1)</param>
        /// <returns>置信度等级</returns>
        public string GetConfidenceLevel(double confidence)
        {
            // Each band includes its lower bound, so exactly 0.8 is Very High and exactly 0.2 is
            // Low.
            if (confidence >= 0.8)
                return "Very High";
            else if (confidence >= 0.6)
                return "High";
            else if (confidence >= 0.4)
                return "Medium";
            else if (confidence >= 0.2)
                return "Low";
            else
                return "Very Low";
        }

        /// <summary>
        /// 批量计算多个号码的置信度
        /// </summary>
        public List<PredictionConfidence> CalculateBatch(
            List<int> numbers,
            List<PredictionSource> sources,
            Dictionary<int, FrequencyPattern> frequencyPatterns,
            List<SequencePattern> sequencePatterns)
        {
            var results = new List<PredictionConfidence>();

            foreach (var number in numbers)
            {
                // A number missing from frequencyPatterns, or a null dictionary, drops the
                // frequency factor for that number only.
                var frequency = frequencyPatterns != null && frequencyPatterns.ContainsKey(number)
                    ? frequencyPatterns[number]
                    : null;

                var confidence = Calculate(number, sources, frequency, sequencePatterns);
                results.Add(confidence);
            }

            // Highest confidence first; OrderByDescending is stable, so tied numbers keep their
            // input order.
            return results.OrderByDescending(c => c.Confidence).ToList();
        }
    }
}
