/*
 * Predicts the next special code from a selected number sequence by finding similar stretches of
 * history and ranking the codes that came right after them. PredictNext passes the sequence and
 * history to PatternSearchEngine.SearchAdvanced and weights each match's following code by that
 * match's Similarity. It then turns the totals into shares and confidences, stored in a
 * SequencePredictionResult with at most seven NumberPrediction entries, best first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Extensions;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    // 分析结果
    public class SequencePredictionResult
    {
        public List<int> SelectedSequence { get; set; } = new List<int>();
        /// <summary>
        /// Counts every match the search returns, including matches that have no following issue.
        /// </summary>
        public int SimilarPatternCount { get; set; }
        public List<NumberPrediction> Predictions { get; set; } = new List<NumberPrediction>();
    }

    // 每个号码的分析详情
    public class NumberPrediction
    {
        public int Number { get; set; }
        public int Count { get; set; } // 在样本中出现次数
        public double Probability { get; set; } // 基于序列匹配的概率
        public double Confidence { get; set; } // 置信度
    }

    // 智能预测引擎
    public class SmartPredictionEngine
    {
        public SequencePredictionResult PredictNext(List<int> selectedSequence, List<RoadmapIssue> allIssues)
        {
            var result = new SequencePredictionResult { SelectedSequence = selectedSequence, Predictions = new List<NumberPrediction>() };

            // Null or fewer than two numbers returns the result with an empty Predictions list and
            // SimilarPatternCount 0, without searching.
            if (selectedSequence == null || selectedSequence.Count < 2)
            {
                return result;
            }

            // 1. 寻找历史上所有包含该完整序列的片段
            var engine = new PatternSearchEngine();
            var similarPatterns = engine.SearchAdvanced(selectedSequence, allIssues, tolerance: 1); // 近似匹配，提高命中率
            result.SimilarPatternCount = similarPatterns.Count;

            if (similarPatterns.Count == 0)
            {
                return result;
            }

            // 2. 统计后续号码
            var followOns = new Dictionary<int, double>();
            double totalWeight = 0;

            foreach (var pattern in similarPatterns)
            {
                // Matches at the end of history have no following issue and add no weight, but
                // they still count toward SimilarPatternCount and the confidence sample size
                // below.
                if (pattern.NextIssue != null)
                {
                    var num = pattern.NextIssue.SpecialCode;
                    // E.g. three matches followed by 8 (Similarity 1.0), 8 (0.5) and 12 (0.5) give
                    // weights 8 → 1.5 and 12 → 0.5 with a total of 2.0, so the probabilities below
                    // are 0.75 and 0.25.
                    var weight = pattern.Similarity; // 使用相似度作为权重

                    if (!followOns.ContainsKey(num)) followOns[num] = 0;
                    followOns[num] += weight;
                    totalWeight += weight;
                }
            }

            // Prevents dividing by zero below when no match has a next issue or all similarities
            // are zero.
            if (totalWeight <= 0) return result;

            // 3. 生成概率排行
            result.Predictions = followOns
                .Select(kv => new NumberPrediction
                {
                    Number = kv.Key,
                    Count = similarPatterns.Count(p => p.NextIssue?.SpecialCode == kv.Key),
                    Probability = kv.Value / totalWeight,
                    Confidence = (kv.Value / totalWeight) * Math.Min(1.0, similarPatterns.Count / 5.0) // 样本越多置信度越高
                })
                .OrderByDescending(p => p.Probability)
                .Take(7) 
                .ToList();

            // Confidence scales the probability by min(1, matches / 5): with the three matches
            // above, 8 gets 0.75 × 0.6 = 0.45. Count is the raw number of matches followed by that
            // code (2 for 8), regardless of Similarity.
            return result;
        }

        /// <summary>
        /// Share of count in total times a sample factor that reaches 1 at ten samples: count 3 of
        /// total 5 gives 0.6 × 0.5 = 0.3.
        /// </summary>
        private double CalculateConfidence(int count, int total)
        {
            double ratio = (double)count / total;
            double sampleFactor = Math.Min(1.0, total / 10.0); // 样本足够多时置信度高
            return ratio * sampleFactor;
        }
    }
}
