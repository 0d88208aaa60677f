/*
 * Finds stretches of history whose values for one ball resemble a query sequence, using a window
 * the same length as the query. Every method reads values through BallValueHelper, except the
 * condition search, which uses SpecialCode. SearchAdvanced blends numeric closeness, direction of
 * change, digit properties and position in the history, plus an optional bonus from an AI
 * prediction. SearchByTrendDNA compares each window's letter code of rises and falls with the
 * query's code instead. SearchByConditions filters fixed-length windows against rules. Each match
 * records the window start, its issues and the issue right after it, which is null at the end of
 * the history, and results are sorted by similarity, highest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 历史规律搜索引擎 - 终极增强版 (V2.0)
    /// 理论7：快速检索系统 & 理论1：格物致理 & 理论11：易理感应
    /// 引入量子回声和周期匹配技术
    /// </summary>
    public class PatternSearchEngine
    {
        /// <summary>
        /// 搜索与输入序列匹配的历史规律 - 终极增强算法
        /// </summary>
        public List<PatternMatch> SearchAdvanced(List<int> sequence, List<RoadmapIssue> allIssues, int tolerance = 1, SequencePredictionResult? aiPrediction = null, int ballIndex = 6)
        {
            var results = new List<PatternMatch>();
            if (sequence == null || sequence.Count < 2 || allIssues == null) return results;

            var targetDeltas = GetDeltas(sequence);
            var targetProps = GetProperties(sequence);

            // If the history is shorter than the query, no window fits and the loop does not run.
            for (int i = 0; i <= allIssues.Count - sequence.Count; i++)
            {
                var segmentIssues = allIssues.Skip(i).Take(sequence.Count).ToList();
                var currentSequence = segmentIssues.Select(s => GetBallValue(s, ballIndex)).ToList();

                // 1. 绝对数值相似度 (35%)
                double numSim = CalculateNumberSimilarity(sequence, currentSequence, tolerance);
                
                // The numeric score is the share of positions within tolerance. For a 4-long
                // query, at least 2 positions must be close before the other measures are
                // computed.
                if (numSim < 0.5) continue; // 基础过滤

                // 2. 走势趋势相似度 (35%) - 升降方向
                var currentDeltas = GetDeltas(currentSequence);
                double trendSim = CalculateTrendSimilarity(targetDeltas, currentDeltas);

                // 3. 属性匹配度 (20%) - 尾数、大小、合数
                var currentProps = GetProperties(currentSequence);
                double propSim = CalculatePropertySimilarity(targetProps, currentProps);

                // 4. 周期协同系数 (10%) - 物理时间远近
                double periodSim = CalculatePeriodSimilarity(i, allIssues.Count, sequence.Count);

                // Example: numeric 0.75, trend 0.8, property 0.6 and period 0.7 give 0.2625 + 0.28
                // + 0.12 + 0.07 = 0.7325.
                double totalSim = numSim * 0.35 + trendSim * 0.35 + propSim * 0.2 + periodSim * 0.1;

                // 5. AI 协同修正 (理论9 & 11)
                if (aiPrediction != null && i + sequence.Count < allIssues.Count)
                {
                    // The bonus applies only when the issue after the window carries a number that
                    // appears in the AI predictions. That prediction's probability times 0.15 is
                    // added, so the total can exceed 1.
                    var nextNum = GetBallValue(allIssues[i + sequence.Count], ballIndex);
                    var aiPredNum = aiPrediction.Predictions.FirstOrDefault(p => p.Number == nextNum);
                    if (aiPredNum != null)
                    {
                        totalSim += aiPredNum.Probability * 0.15; // AI 协同加成
                    }
                }

                if (totalSim >= 0.6)
                {
                    string matchType = "相似走势";
                    // The labels are chosen from the uncapped total, while the stored Similarity
                    // is capped at 1.0.
                    if (totalSim >= 0.95) matchType = "AI推荐-完美镜像";
                    else if (totalSim >= 0.85) matchType = "极高可信度";
                    else if (totalSim >= 0.75) matchType = "AI强化-规律";

                    results.Add(new PatternMatch
                    {
                        StartIndex = i,
                        MatchedIssues = segmentIssues,
                        NextIssue = i + sequence.Count < allIssues.Count ? allIssues[i + sequence.Count] : null,
                        Similarity = Math.Min(1.0, totalSim),
                        MatchType = matchType
                    });
                }
            }

            return results.OrderByDescending(m => m.Similarity).ToList();
        }

        /// <summary>
        /// 趋势 DNA 精确检索
        /// </summary>
        public List<PatternMatch> SearchByTrendDNA(List<int> sequence, List<RoadmapIssue> allIssues, int ballIndex = 6)
        {
            var results = new List<PatternMatch>();
            if (sequence == null || sequence.Count < 3) return results;

            var targetDNA = GenerateTrendDNA(sequence);

            for (int i = 0; i <= allIssues.Count - sequence.Count; i++)
            {
                var segmentIssues = allIssues.Skip(i).Take(sequence.Count).ToList();
                var currentSequence = segmentIssues.Select(s => GetBallValue(s, ballIndex)).ToList();
                string currentDNA = GenerateTrendDNA(currentSequence);

                double similarity = CalculateDNASimilarity(targetDNA, currentDNA);
                // Windows of the same length always give codes of equal length, so 0.7 here means
                // the weighted share of matching letters.
                if (similarity >= 0.7)
                {
                    results.Add(new PatternMatch
                    {
                        StartIndex = i,
                        MatchedIssues = segmentIssues,
                        NextIssue = i + sequence.Count < allIssues.Count ? allIssues[i + sequence.Count] : null,
                        Similarity = similarity,
                        MatchType = "量子回声-形态匹配",
                        TrendTag = currentDNA
                    });
                }
            }

            return results.OrderByDescending(m => m.Similarity).ToList();
        }

        public string GenerateTrendDNA(List<int> nums)
        {
            if (nums.Count < 2) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < nums.Count - 1; i++)
            {
                int diff = nums[i + 1] - nums[i];
                // Boundaries: a step of exactly +10 is 'u' and exactly −10 is 'D'. Example: [5,
                // 20, 20, 12] becomes "USd".
                if (diff > 10) sb.Append("U"); // 大涨
                else if (diff > 0) sb.Append("u"); // 小涨
                else if (diff == 0) sb.Append("S"); // 持平
                else if (diff > -10) sb.Append("d"); // 小跌
                else sb.Append("D"); // 大跌
            }
            return sb.ToString();
        }

        private double CalculateDNASimilarity(string s1, string s2)
        {
            // Two empty codes count as identical, since this check comes before the empty check.
            if (s1 == s2) return 1.0;
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0.0;
            
            double common = 0;
            int len = Math.Min(s1.Length, s2.Length);
            for (int i = 0; i < len; i++)
            {
                if (s1[i] == s2[i]) common += 1.0;
                else if (char.ToLower(s1[i]) == char.ToLower(s2[i])) common += 0.5; // 方向一致但幅度不同
            }
            
            // Example: "Uu" against "uu" scores 0.5 + 1 over length 2, giving 0.75.
            return common / Math.Max(s1.Length, s2.Length);
        }

        #region 辅助计算

        private List<int> GetDeltas(List<int> nums)
        {
            var deltas = new List<int>();
            for (int i = 0; i < nums.Count - 1; i++) deltas.Add(nums[i + 1] - nums[i]);
            return deltas;
        }

        private List<PropertySnapshot> GetProperties(List<int> nums)
        {
            // HeZhi is the sum of the tens and units digits, so 37 gives 10; IsBig starts at 25.
            return nums.Select(n => new PropertySnapshot
            {
                IsEven = n % 2 == 0,
                IsBig = n >= 25,
                Tail = n % 10,
                HeZhi = (n / 10) + (n % 10)
            }).ToList();
        }

        private double CalculateNumberSimilarity(List<int> target, List<int> current, int tolerance)
        {
            int matchCount = 0;
            // Assumes current is at least as long as target; every caller passes a window of equal
            // length.
            for (int i = 0; i < target.Count; i++)
                if (Math.Abs(target[i] - current[i]) <= tolerance) matchCount++;
            return (double)matchCount / target.Count;
        }

        private double CalculateTrendSimilarity(List<int> targetDeltas, List<int> currentDeltas)
        {
            if (targetDeltas.Count == 0) return 0;
            double score = 0;
            for (int i = 0; i < targetDeltas.Count; i++)
            {
                // 方向相同给高分
                if (targetDeltas[i] == 0 && currentDeltas[i] == 0) score += 1.5;
                else if (Math.Sign(targetDeltas[i]) == Math.Sign(currentDeltas[i])) score += 1.0;
            }
            
            // 增加斜率匹配
            double slopeScore = CalculateSlopeCorrelation(targetDeltas, currentDeltas);
            return (Math.Min(1.0, score / targetDeltas.Count) * 0.7 + slopeScore * 0.3);
        }

        private double CalculateSlopeCorrelation(List<int> d1, List<int> d2)
        {
            if (d1.Count == 0 || d1.Count != d2.Count) return 0;
            double sum = 0;
            for (int i = 0; i < d1.Count; i++)
            {
                // 差值评分
                var diff = Math.Abs(d1[i] - d2[i]);
                // Compares step sizes rather than directions: a gap of 3 or less earns 1, a gap of
                // 4 to 6 earns 0.5, and anything larger earns 0.
                if (diff <= 3) sum += 1.0; // 相似走势差值在 3 以内
                else if (diff <= 6) sum += 0.5;
            }
            return sum / d1.Count;
        }

        private double CalculatePropertySimilarity(List<PropertySnapshot> target, List<PropertySnapshot> current)
        {
            double score = 0;
            double weight = 0;
            for (int i = 0; i < target.Count; i++)
            {
                // Each weight += sits outside its if, so every position adds 1.4 to the weight.
                // The result is therefore the matched share of a 1.4 maximum, with tail and digit
                // sum counting more than parity and size.
                if (target[i].IsEven == current[i].IsEven) score += 0.2; weight += 0.2;
                if (target[i].IsBig == current[i].IsBig) score += 0.2; weight += 0.2;
                if (target[i].Tail == current[i].Tail) score += 0.5; weight += 0.5;
                if (target[i].HeZhi == current[i].HeZhi) score += 0.5; weight += 0.5;
            }
            return score / weight;
        }

        private double CalculatePeriodSimilarity(int index, int totalSize, int seqLen)
        {
            double normalizedIndex = (double)index / totalSize;
            // 位置越靠后系数越高
            return 0.5 + normalizedIndex * 0.5;
        }

        private int GetBallValue(RoadmapIssue issue, int ballIndex)
        {
            return BallValueHelper.GetBallValue(issue, ballIndex);
        }



        /// <summary>
        /// 搜索与输入序列匹配的历史规律
        /// </summary>
        public List<PatternMatch> SearchBySequence(List<int> sequence,
            List<RoadmapIssue> allIssues, int ballIndex = 6)
        {
            // Tolerance 0 demands exact values for the numeric part, with no AI bonus.
            return SearchAdvanced(sequence, allIssues, 0, null, ballIndex);
        }

        /// <summary>
        /// 根据条件搜索历史规律
        /// </summary>
        public List<PatternMatch> SearchByConditions(SearchConditions conditions,
            List<RoadmapIssue> allIssues)
        {
            var results = new List<PatternMatch>();
            if (conditions == null || allIssues == null) return results;

            // 遍历历史数据，寻找符合条件的片段
            for (int i = 0; i <= allIssues.Count - conditions.MinLength; i++)
            {
                var segment = allIssues.Skip(i).Take(conditions.MinLength).ToList();

                if (MeetsConditions(segment, conditions))
                {
                    var nextIssue = i + conditions.MinLength < allIssues.Count
                        ? allIssues[i + conditions.MinLength]
                        : null;

                    results.Add(new PatternMatch
                    {
                        StartIndex = i,
                        MatchedIssues = segment,
                        NextIssue = nextIssue,
                        Similarity = CalculateSimilarity(segment, conditions),
                        MatchType = "条件匹配"
                    });
                }
            }

            return results.OrderByDescending(m => m.Similarity).ToList();
        }

        private bool MeetsConditions(List<RoadmapIssue> segment, SearchConditions conditions)
        {
            // 检查差值条件
            if (conditions.MaxDifference.HasValue)
            {
                for (int i = 0; i < segment.Count - 1; i++)
                {
                    // The condition rules always read SpecialCode, whatever ball the other
                    // searches use.
                    var diff = Math.Abs(segment[i + 1].SpecialCode - segment[i].SpecialCode);
                    if (diff > conditions.MaxDifference.Value)
                        return false;
                }
            }

            // 检查尾数条件
            if (conditions.RequiredTails != null && conditions.RequiredTails.Count > 0)
            {
                // One issue in the window with a required tail is enough to pass.
                if (!segment.Any(issue => conditions.RequiredTails.Contains(issue.SpecialCode % 10)))
                    return false;
            }

            // 检查是否连号
            if (conditions.MustBeConsecutive)
            {
                for (int i = 0; i < segment.Count - 1; i++)
                {
                    if (Math.Abs(segment[i + 1].SpecialCode - segment[i].SpecialCode) != 1)
                        return false;
                }
            }

            return true;
        }

        private double CalculateSimilarity(List<RoadmapIssue> segment, SearchConditions conditions)
        {
            // 简化的相似度计算
            return 1.0;  // 完全匹配
        }
        #endregion
    }

    /// <summary>
    /// 走势属性快照
    /// </summary>
    public class PropertySnapshot
    {
        public bool IsEven { get; set; }
        public bool IsBig { get; set; }
        public int Tail { get; set; }
        public int HeZhi { get; set; }
    }

    /// <summary>
    /// 搜索条件
    /// </summary>
    public class SearchConditions
    {
        public int MinLength { get; set; } = 3;
        public int? MaxDifference { get; set; }
        public List<int> RequiredTails { get; set; } = new();
        public List<string> RequiredColors { get; set; } = new();
        public bool MustBeConsecutive { get; set; }
    }

    /// <summary>
    /// 匹配结果
    /// </summary>
    public class PatternMatch
    {
        public int StartIndex { get; set; }
        public List<RoadmapIssue> MatchedIssues { get; set; } = new List<RoadmapIssue>();
        public RoadmapIssue? NextIssue { get; set; }
        public double Similarity { get; set; }
        public string MatchType { get; set; } = string.Empty;
        public string TrendTag { get; set; } = string.Empty;  // 理论4：卦象DMI标签
    }

    /// <summary>
    /// Indices 0–5 read RegularBalls when that column exists. Any other index, or a missing column,
    /// falls back to SpecialCode, and a null issue gives −1.
    /// </summary>
    internal static class BallValueHelper
    {
        /// <param name="ballIndex">0-5=红球对应列，6=特码</param>
        public static int GetBallValue(RoadmapIssue? issue, int ballIndex)
        {
            if (issue == null) return -1;
            if (ballIndex >= 0 && ballIndex < 6 && issue.RegularBalls != null && ballIndex < issue.RegularBalls.Length)
                return issue.RegularBalls[ballIndex];
            return issue.SpecialCode;
        }
    }
}
