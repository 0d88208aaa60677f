/*
 * Ranks every number from 1 to 49 by a weighted sum of five sub-scores, each on a roughly 0–100
 * scale, computed over the newest draws of a history whose index 0 is the most recent draw.
 * CalculateScores takes a window of the newest draws and passes it to every sub-score method. It
 * passes the newest draw separately to the consecutive check and attaches a short Chinese
 * explanation built from the sub-scores. The result is sorted so the highest TotalScore comes
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 号码评分计算器
    /// 理论5：号码评分系统
    /// </summary>
    public class NumberScoreCalculator
    {
        /// <summary>
        /// 计算所有号码的综合评分
        /// </summary>
        public List<NumberScore> CalculateScores(List<int[]> historicalData, int analyzeCount = 50)
        {
            var scores = new List<NumberScore>();
            // Fewer than 10 draws yields an empty list rather than partial scores, so callers must
            // handle no ranking at all.
            if (historicalData == null || historicalData.Count < 10)
                return scores;

            // Only the newest analyzeCount draws are scored; a shorter history uses all of it.
            var data = historicalData.Take(Math.Min(analyzeCount, historicalData.Count)).ToList();
            // The newest draw is read from the full history, not the window, and is the reference
            // for the consecutive sub-score.
            var lastDrawNumbers = historicalData.Count > 0 ? historicalData[0] : new int[0];

            // The number range 1 to 49 is fixed here, and the 7.0 / 49 expectation in the
            // sub-scores assumes it.
            for (int num = 1; num <= 49; num++)
            {
                var score = new NumberScore { Number = num };
                
                // 计算各项评分
                score.FrequencyScore = CalculateFrequencyScore(num, data);
                score.TrendScore = CalculateTrendScore(num, data);
                score.CycleScore = CalculateCycleScore(num, data);
                score.PositionScore = CalculatePositionScore(num, data);
                score.ConsecutiveScore = CalculateConsecutiveScore(num, data, lastDrawNumbers);

                // 生成评分说明
                score.ScoreExplanation = GenerateExplanation(score);
                
                scores.Add(score);
            }

            // The order is by the weighted TotalScore, not by any single sub-score.
            return scores.OrderByDescending(s => s.TotalScore).ToList();
        }

        private double CalculateFrequencyScore(int number, List<int[]> data)
        {
            // 频率评分：出现频率越合理（接近理论概率）越高
            var count = data.Count(draw => draw.Contains(number));
            var actualFreq = (double)count / data.Count;
            var theoreticalFreq = 7.0 / 49; // 7个号码中有1个
            
            // 偏差越小评分越高
            var deviation = Math.Abs(actualFreq - theoreticalFreq);
            // Example: 10 hits in 50 draws gives 0.2 against about 0.143, a deviation of about
            // 0.057 and a score of about 71.4; a deviation of 0.2 or more scores 0.
            return Math.Max(0, 100 - deviation * 500);
        }

        private double CalculateTrendScore(int number, List<int[]> data)
        {
            // 趋势评分：近期上升趋势高分
            var recentData = Math.Min(10, data.Count);
            var trend = new List<int>();
            
            // Index 0 is the newest draw, so the list is filled oldest first and x grows toward
            // the present; a hit only in recent draws gives a positive slope.
            for (int i = 0; i < recentData; i++)
            {
                trend.Add(data[recentData - 1 - i].Contains(number) ? 1 : 0);
            }

            // 计算趋势斜率
            var slope = CalculateSlope(trend);
            
            // 上升趋势评分高
            if (slope > 0.1) return 80 + slope * 100;
            // A falling trend scores below 20 and a rising one above 80, leaving a flat band of 50
            // for slopes within ±0.1.
            if (slope < -0.1) return 20 + slope * 100;
            return 50;
        }

        private double CalculateCycleScore(int number, List<int[]> data)
        {
            // 周期评分：检测周期性规律
            var positions = new List<int>();
            
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Contains(number))
                    positions.Add(i);
            }

            // With fewer than 3 hits there are fewer than 2 intervals, so a neutral 50 is
            // returned.
            if (positions.Count < 3) return 50;

            // 计算间隔的周期性
            var intervals = new List<int>();
            for (int i = 1; i < positions.Count; i++)
            {
                intervals.Add(positions[i] - positions[i-1]);
            }

            // 间隔方差越小，周期性越强
            var avgInterval = intervals.Average();
            // This is the standard deviation of the gaps between hits, not their variance.
            var variance = Math.Sqrt(intervals.Select(x => Math.Pow(x - avgInterval, 2)).Average());
            
            var cycleScore = Math.Max(0, 100 - variance * 10);
            
            // positions[0] is how many draws ago the number last appeared. The score is highest
            // when that gap equals the average interval. Example: hits at 2, 5 and 8 give
            // intervals 3 and 3 and a deviation of 0, so the cycle part is 100; the latency part
            // is 100 − |2 − 3| × 10 = 90, and the result is 95.
            var latencyScore = Math.Max(0, 100 - Math.Abs(positions[0] - avgInterval) * 10);
            
            return (cycleScore + latencyScore) / 2;
        }

        private double CalculatePositionScore(int number, List<int[]> data)
        {
            // 位置评分：均衡分布的高分
            var positionCounts = new int[7];
            foreach (var draw in data)
            {
                // Counts how often the number sits in each of the first 7 slots of a draw, so it
                // depends on the order of numbers inside each draw array.
                for (int i = 0; i < draw.Length && i < 7; i++)
                {
                    if (draw[i] == number)
                        positionCounts[i]++;
                }
            }

            var avgCount = positionCounts.Average();
            // Example: 7 hits all in slot 0 give counts [7,0,0,0,0,0,0], a mean of 1 and a
            // variance of 6, so the score is 88.
            var variance = positionCounts.Select(c => Math.Pow(c - avgCount, 2)).Average();
            
            // 方差越小分布越好
            return Math.Max(0, 100 - variance * 2);
        }

        private double CalculateConsecutiveScore(int number, List<int[]> data, int[] lastDrawNumbers)
        {
            // 连号评分：第二个号码连开概率
            if (lastDrawNumbers == null || lastDrawNumbers.Length == 0 || data.Count < 2)
                return 50;

            var consecutiveCount = 0;
            var totalChecks = 0;

            for (int i = 0; i < data.Count - 1; i++)
            {
                var current = data[i + 1];
                var next = data[i];

                // 检查是否有连号
                var hasConsecutive = current.Intersect(lastDrawNumbers).Count() >= 1;
                
                if (hasConsecutive)
                {
                    totalChecks++;
                    if (next.Contains(number))
                        consecutiveCount++;
                }
            }

            if (totalChecks == 0) return 50;

            var ratio = (double)consecutiveCount / totalChecks;
            var theoretical = 7.0 / 49;
            
            if (ratio > theoretical)
                return Math.Min(100, 50 + (ratio - theoretical) * 300);
            // Example: 2 hits in 4 checks gives a ratio of 0.5, which is 0.357 above expectation,
            // so 50 + 107 is capped at 100.
            return Math.Max(0, 50 - (theoretical - ratio) * 300);
        }

        private double CalculateSlope(List<int> values)
        {
            if (values.Count < 2) return 0;
            
            // 简单线性回归计算斜率
            int n = values.Count;
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            
            for (int i = 0; i < n; i++)
            {
                sumX += i;
                sumY += values[i];
                sumXY += i * values[i];
                sumX2 += i * i;
            }

            // Ordinary least-squares slope with x = 0..n−1; the denominator is nonzero because n
            // is at least 2.
            return (n * sumXY - sumX * sumY) / (n * sumX2 - sumX * sumX);
        }

        private string GenerateExplanation(NumberScore score)
        {
            var explanations = new List<string>();
            
            if (score.FrequencyScore > 70) explanations.Add("频率适中");
            else if (score.FrequencyScore < 30) explanations.Add("频率异常");
            
            if (score.TrendScore > 70) explanations.Add("上升趋势");
            else if (score.TrendScore < 30) explanations.Add("下降趋势");
            
            if (score.CycleScore > 70) explanations.Add("周期性强");
            
            if (score.PositionScore > 70) explanations.Add("位置均衡");
            
            if (score.ConsecutiveScore > 70) explanations.Add("连号概率高");
            
            // Thresholds of 70 and 30 select the tags; a number with no tag gets a neutral label.
            return explanations.Count > 0 ? string.Join("，", explanations) : "表现平稳";
        }

        public class NumberScore
        {
            public int Number { get; set; }
            public double FrequencyScore { get; set; }
            public double TrendScore { get; set; }
            public double CycleScore { get; set; }
            public double PositionScore { get; set; }
            public double ConsecutiveScore { get; set; }
            /// <summary>
            /// The weights sum to 1.0, so TotalScore stays on the same scale as the sub-scores.
            /// </summary>
            public double TotalScore => FrequencyScore * 0.25 + TrendScore * 0.25 + 
                                       CycleScore * 0.20 + PositionScore * 0.15 + 
                                       ConsecutiveScore * 0.15;
            public string ScoreExplanation { get; set; } = string.Empty;
        }
    }
}
