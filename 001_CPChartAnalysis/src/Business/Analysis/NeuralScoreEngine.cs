/*
 * Scores a QuantumPath against target numbers as a weighted sum of eight sub-scores, and writes
 * derived metrics back onto the path. CalculateQuantumScore computes each sub-score times a
 * ScoringWeights factor (Default when none is given) and copies several weighted values onto the
 * path. It then returns 0 for paths whose matched numbers step by exactly 1, boosts spatial
 * density for paths spanning three or more ball indices, and calls CalculateDecisionMetrics. The
 * path is the shared state: CalculateLogicSurvivability sets momentum, DNA label, narrative and
 * survival rate while the dictionary is built, and CalculateDecisionMetrics later reads these
 * together with the copied weighted values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 神经元评分引擎 - 处理量子路径的 8 维依据评分
    /// </summary>
    public class NeuralScoreEngine
    {
        public double CalculateQuantumScore(QuantumPath path, List<int> targetNumbers, ScoringWeights weights = null)
        {
            if (weights == null) weights = ScoringWeights.Default;
            
            var scores = new Dictionary<string, double>
            {
                ["pattern_match"] = PatternSimilarity(path, targetNumbers) * weights.PatternWeight,
                ["temporal_coherence"] = TemporalCoherence(path) * weights.TemporalWeight,
                ["spatial_density"] = SpatialDensity(path) * weights.SpatialWeight,
                ["frequency_resonance"] = FrequencyResonance(path) * weights.FrequencyWeight,
                ["entropy_measure"] = EntropyMeasure(path) * weights.EntropyWeight,
                ["trend_alignment"] = TrendAlignment(path) * weights.TrendWeight,
                ["arithmetic_logic"] = ArithmeticConsistency(path) * weights.ArithmeticWeight,
                ["logic_backtest"] = CalculateLogicSurvivability(path, targetNumbers) * weights.LogicWebWeight
            };

            // [AI Math] 最终质量指标反馈
            path.TemporalCoherence = scores["temporal_coherence"];
            // These are weighted values, not the raw 0..1 sub-scores, and CalculateDecisionMetrics
            // reads them as they are.
            path.SpatialDensity = scores["spatial_density"];
            path.FrequencyResonance = scores["frequency_resonance"];
            path.ArithmeticConsistency = scores["arithmetic_logic"];
            // This replaces the unweighted SurvivalRate that CalculateLogicSurvivability stored
            // with the weighted value, so the decision index uses the weighted figure.
            path.SurvivalRate = scores.ContainsKey("logic_backtest") ? scores["logic_backtest"] : 0.0;

            // [Data Rule] "123" 绝杀逻辑：如果路径由相邻号码构成且步长固定为 1
            if (path.Nodes.Count >= 2)
            {
                // The numbers keep node order and are not sorted; the rule applies only when some
                // node has BallIndex 0 or less.
                var nums = path.Nodes.SelectMany(n => n.MatchedNumbers).ToList();
                if (path.Nodes.Any(n => n.BallIndex <= 0) && nums.Count >= 2)
                {
                    bool isSequential = true;
                    for (int i = 1; i < nums.Count; i++)
                    {
                        // Every neighbouring pair must differ by exactly 1 in either direction, so
                        // 3,4,5 and 9,8,7 are rejected while 3,4,6 passes.
                        if (Math.Abs(nums[i] - nums[i-1]) != 1) { isSequential = false; break; }
                    }
                    if (isSequential)
                    {
                        path.LogicNarrative += " [🛑 绝杀: 123顺序偏见]";
                        // Returning here skips CalculateDecisionMetrics, so DecisionIndex,
                        // RiskLevel and ActionAdvice are not updated for a rejected path.
                        return 0; // 直接清退
                    }
                }
            }

            // 时空压缩：强制要求跨球观察
            if (path.Nodes.Select(n => n.BallIndex).Distinct().Count() >= 3)
            {
                // Only the dictionary entry is boosted; path.SpatialDensity was already copied and
                // keeps the unboosted value, so the boost affects only the returned sum.
                scores["spatial_density"] *= 1.8;
                path.LogicNarrative += " [跨维联动]";
            }

            // [AI Math] 计算决策建议指数 (0-100)
            CalculateDecisionMetrics(path, targetNumbers);

            // The result is the sum of all eight weighted entries, including the possibly boosted
            // spatial density.
            return scores.Values.Sum();
        }

        private double PatternSimilarity(QuantumPath path, List<int> targetNumbers)
        {
            var matchedNumbers = path.Nodes.SelectMany(n => n.MatchedNumbers).Distinct().ToList();
            var exactMatches = targetNumbers.Count(n => matchedNumbers.Contains(n));
            
            var boost = exactMatches == targetNumbers.Count ? 0.2 : 0.0;
            // This is the share of targets covered, plus 0.2 when all are covered: 3 of 4 gives
            // 0.75, while 4 of 4 gives 1.2.
            return (double)exactMatches / targetNumbers.Count + boost;
        }

        private double TemporalCoherence(QuantumPath path)
        {
            if (path.Nodes.Count <= 1) return 0.0;
            
            // The first node's gap is skipped. For example, gaps 2 and 4 give a mean of 3 and a
            // variance of 1, so 0.25*0.6 + 0.5*0.4 = 0.35.
            var gaps = path.Nodes.Skip(1).Select(n => n.GapFromPrevious).ToList();
            var avgGap = gaps.Average();
            var variance = gaps.Select(g => Math.Pow(g - avgGap, 2)).Average();
            
            // [AI Math] 融合：间隔越小越好，方差越小越稳
            var gapScore = 1.0 / (1.0 + avgGap);
            var varianceScore = 1.0 / (1.0 + variance);
            
            return gapScore * 0.6 + varianceScore * 0.4;
        }

        private double SpatialDensity(QuantumPath path)
        {
            var matchedNumbers = path.Nodes.SelectMany(n => n.MatchedNumbers).ToList();
            if (matchedNumbers.Count <= 1) return 0.0;
            
            // Duplicates are kept, so repeated numbers add zero gaps and pull the score toward 1.
            // For example, 3,8,13 has a mean gap of 5, giving 1/1.5 ≈ 0.667.
            var sorted = matchedNumbers.OrderBy(n => n).ToList();
            var gaps = new List<int>();
            for (int i = 1; i < sorted.Count; i++)
            {
                gaps.Add(sorted[i] - sorted[i - 1]);
            }
            var avgGap = gaps.Average();
            return 1.0 / (1.0 + avgGap / 10.0);
        }

        private double FrequencyResonance(QuantumPath path)
        {
            var matchedNumbers = path.Nodes.SelectMany(n => n.MatchedNumbers).ToList();
            var frequency = matchedNumbers.GroupBy(n => n)
                .ToDictionary(g => g.Key, g => g.Count());
            
            if (frequency.Count == 0) return 0.0;
            
            var avgFreq = frequency.Values.Average();
            var variance = frequency.Values.Select(f => Math.Pow(f - avgFreq, 2)).Average();
            // This measures how evenly the distinct numbers repeat: all unique gives variance 0
            // and a score of 1.0, while counts of 1 and 3 give variance 1 and a score of 0.5.
            return 1.0 / (1.0 + variance);
        }

        private double EntropyMeasure(QuantumPath path)
        {
            var nodeCount = path.Nodes.Count;
            var optimalCount = 5;
            var nodeScore = Math.Abs(nodeCount - optimalCount);
            
            var totalSpan = path.TotalSpan;
            var idealSpan = 10;
            var spanScore = Math.Abs(totalSpan - idealSpan);
            
            var nodeCalc = 1.0 / (1.0 + nodeScore * 0.2);
            var spanCalc = 1.0 / (1.0 + spanScore * 0.1);
            
            // The score peaks at 1.0 with five nodes and a span of 10. For example, three nodes
            // spanning 15 give (1/1.4 + 1/1.5)/2 ≈ 0.69.
            return (nodeCalc + spanCalc) / 2.0;
        }

        private double TrendAlignment(QuantumPath path)
        {
            if (path.Nodes.Count <= 2) return 0.5;
            
            var matchedNumbers = path.Nodes.SelectMany(n => n.MatchedNumbers).ToList();
            var increaseCount = 0;
            var decreaseCount = 0;
            
            for (int i = 1; i < matchedNumbers.Count; i++)
            {
                if (matchedNumbers[i] > matchedNumbers[i - 1])
                    increaseCount++;
                else if (matchedNumbers[i] < matchedNumbers[i - 1])
                    decreaseCount++;
            }
            
            // Equal neighbours count toward neither direction. For example, 1,5,3,7 has two rises
            // and one fall, giving 2/3.
            return (double)Math.Max(increaseCount, decreaseCount) / (matchedNumbers.Count - 1);
        }

        private double ArithmeticConsistency(QuantumPath path)
        {
            if (path.Nodes.Count <= 2) return 0.5;
            
            var consistencyCount = 0;
            var ops = path.Nodes.Where(n => !string.IsNullOrEmpty(n.ArithmeticOp)).Select(n => n.ArithmeticOp).ToList();
            if (ops.Count < 2) return 0.5;

            for (int i = 1; i < ops.Count; i++)
            {
                if (ops[i] == ops[i - 1]) consistencyCount++;
            }
            // Ops with null or empty text are ignored. For example, "+2","+2","-1" has one equal
            // adjacent pair out of two, giving 0.5.
            return (double)consistencyCount / (ops.Count - 1);
        }

        /// <summary>
        /// 逻辑回溯：计算该逻辑最后一步的存活率
        /// </summary>
        private double CalculateLogicSurvivability(QuantumPath path, List<int> targetNumbers)
        {
            // The early returns at 0.5 and 0.6 leave PatternDna, MomentumScore, LogicNarrative and
            // SurvivalRate on the path untouched.
            if (path.Nodes.Count < 2) return 0.5;

            // 获取最后一个算式“拼图块”
            var lastBlock = path.Nodes.Last();
            if (string.IsNullOrEmpty(lastBlock.ArithmeticOp)) return 0.6;

            int step = 0;
            string op = lastBlock.ArithmeticOp;
            // TrimStart strips every leading sign, so "+3", "-3" and "3" all parse to 3, and the
            // sign comes back only from a leading "-".
            bool isNumeric = int.TryParse(op.TrimStart('+', '-'), out step);

            if (isNumeric)
            {
                if (op.StartsWith("-")) step = -step;

                // 1. 计算动量 (Momentum)
                var historyOps = path.Nodes.Where(n => !string.IsNullOrEmpty(n.ArithmeticOp)).Select(n => { int s; return int.TryParse(n.ArithmeticOp.TrimStart('+', '-'), out s) ? (n.ArithmeticOp.StartsWith("-") ? -s : s) : 0; }).ToList();
                // Non-numeric ops count as 0 in this history. Momentum is 0.9 only when the last
                // two entries are equal; otherwise it is 0.6.
                path.MomentumScore = historyOps.Count > 1 && historyOps.Last() == historyOps[historyOps.Count - 2] ? 0.9 : 0.6;

                // 2. 模式认知 (DNA)
                if (Math.Abs(step) == 1) path.PatternDna = "蚕食模型";
                else if (Math.Abs(step) == 5 || Math.Abs(step) == 10) path.PatternDna = "金桥模型";
                else if (historyOps.Count >= 3 && historyOps.All(s => s > 0)) path.PatternDna = "潜龙出海";
                else path.PatternDna = "惯性寻踪";

                // 3. 生成逻辑叙事 (Narrative)
                path.LogicNarrative = $"检测到 {path.PatternDna}，主逻辑为 [{op}]。";
            }
            else if (op == "镜")
            {
                path.PatternDna = "双凤镜像";
                path.LogicNarrative = "检测到镜像对称逻辑，当前处于平衡映射期。";
            }
            else if (op == "补")
            {
                path.PatternDna = "倒悬补数";
                path.LogicNarrative = "检测到数轴翻转逻辑，当前处于补数回归期。";
            }

            // 算式一致性 + 步长合理性为基础的存活率
            double consistency = ArithmeticConsistency(path);
            // A numeric op with consistency 0.5 gives 0.6+0.15+0.05 = 0.80. A non-numeric op with
            // full consistency reaches 0.98, which is the cap. The returned value is unweighted,
            // and the caller applies LogicWebWeight.
            double survival = 0.6 + (consistency * 0.3) + (isNumeric ? 0.05 : 0.08);
            path.SurvivalRate = Math.Min(0.98, survival);
            return path.SurvivalRate;
        }

        /// <summary>
        /// 计算决策建议指数 (0-100)
        /// </summary>
        private void CalculateDecisionMetrics(QuantumPath path, List<int> targetNumbers)
        {
            // The 50/20/20/10 split totals 100 when all four inputs are 1, and Min caps larger
            // weighted inputs. For example, 0.8, 0.9, 0.5 and 0.6 give 40+18+10+6 = 74.
            double s = path.SurvivalRate * 50;           // 50% 权重给存活率
            double m = path.MomentumScore * 20;          // 20% 权重给动量
            double c = path.ArithmeticConsistency * 20;  // 20% 权重给一致性
            double spatial = path.SpatialDensity * 10;   // 10% 权重给分布密度

            path.DecisionIndex = Math.Min(100, s + m + c + spatial);
            path.PsychologicalScore = (path.SurvivalRate * 0.6) + (path.MomentumScore * 0.4);

            // 风险等级
            if (path.DecisionIndex >= 75) path.RiskLevel = "Low";
            else if (path.DecisionIndex >= 50) path.RiskLevel = "Medium";
            else path.RiskLevel = "High";

            // AI 建议语
            path.ActionAdvice = GenerateActionAdvice(path);
        }

        /// <summary>
        /// These advice thresholds (80/60/40) differ from the risk bounds, so an index of 74 is
        /// rated Medium risk but still gets the "稳健推进" advice. A null PatternDna falls back to
        /// "当前逻辑".
        /// </summary>
        private string GenerateActionAdvice(QuantumPath path)
        {
            if (path.DecisionIndex >= 80)
                return $"【强势信号】{path.PatternDna ?? "当前逻辑"}处于巅峰期，建议果断决策。";
            if (path.DecisionIndex >= 60)
                return $"【稳健推进】{path.PatternDna ?? "当前逻辑"}可靠度良好，建议适度跟进。";
            if (path.DecisionIndex >= 40)
                return $"【观察为主】{path.PatternDna ?? "当前逻辑"}进入波动期，建议谨慎观察。";
                
            return "【防御模式】逻辑可靠度偏低，建议暂缓决策或降低仓位。";
        }
    }
}
