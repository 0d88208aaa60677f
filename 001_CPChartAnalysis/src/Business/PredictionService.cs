/*
 * Turns a list of recent draws into a prediction: hot, cold and recommended numbers, a trend line,
 * a confidence figure and a text summary. One shared instance holds a NumberScoreCalculator, which
 * scores every number, and AnalyzeAndPredict ranks those scores and then fills the trend,
 * confidence and summary in that order, because the summary reads the fields set before it. Errors
 * inside the analysis are logged and turned into a zero-confidence result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using CP_ChartAnalysis.Business.Analysis;

namespace CP_ChartAnalysis.Business
{
    /// <summary>
    /// 预测服务 - V7.1整合版
    /// 核心职责：基于多维度分析引擎提供彩票号码预测功能
    /// </summary>
    public class PredictionService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode builds the instance once on first access, even when
        /// several threads ask for it at once.
        /// </summary>
        private static readonly Lazy<PredictionService> _lazyInstance = new Lazy<PredictionService>(() => new PredictionService());
        public static PredictionService Instance => _lazyInstance.Value;

        private readonly NumberScoreCalculator _scoreCalculator;
        private readonly TimeSeriesAnalyzer _timeSeriesAnalyzer;

        private PredictionService()
        {
            _scoreCalculator = new NumberScoreCalculator();
            _timeSeriesAnalyzer = new TimeSeriesAnalyzer();
        }

        /// <summary>
        /// 预测结果类
        /// </summary>
        public class PredictionResult
        {
            /// <summary>
            /// Five highest-scoring numbers. ColdNumbers holds the five lowest, so with fewer than
            /// ten scored numbers the two lists can share numbers.
            /// </summary>
            public List<int> HotNumbers { get; set; } = new List<int>();
            public List<int> ColdNumbers { get; set; } = new List<int>();
            /// <summary>
            /// Same seven numbers as DetailedScores, but sorted by value instead of by score.
            /// </summary>
            public List<int> RecommendedNumbers { get; set; } = new List<int>();
            public List<string> RecommendedZodiacs { get; set; } = new List<string>(); // 推荐生肖
            public double Confidence { get; set; } // 预测置信度
            public string AnalysisSummary { get; set; } = string.Empty; // 分析摘要
            /// <summary>
            /// Kept in descending score order, so the summary's first three entries are the three
            /// highest scores.
            /// </summary>
            public List<NumberScoreInfo> DetailedScores { get; set; } = new List<NumberScoreInfo>(); // 详细评分
            public string TrendAnalysis { get; set; } = string.Empty; // 趋势分析说明
        }

        /// <summary>
        /// 号码评分信息
        /// </summary>
        public class NumberScoreInfo
        {
            public int Number { get; set; }
            public double Score { get; set; }
            public string Explanation { get; set; } = string.Empty;
        }

        /// <summary>
        /// 基于历史数据和分析维度进行预测
        /// </summary>
        /// <param name="historyData">历史开奖数据（最近N期）</param>
        /// <param name="sampleSize">分析样本大小（默认50期）</param>
        /// <returns>预测结果</returns>
        public PredictionResult AnalyzeAndPredict(List<int[]> historyData, int sampleSize = 50)
        {
            var result = new PredictionResult();

            // A null or empty history returns a result with only the summary set and confidence 0.
            if (historyData == null || historyData.Count == 0)
            {
                result.AnalysisSummary = "没有足够的历史数据进行分析。";
                result.Confidence = 0;
                return result;
            }

            // 取最近sampleSize期数据
            var recentHistory = historyData.Take(Math.Min(historyData.Count, sampleSize)).ToList();
            int totalDraws = recentHistory.Count;

            // The requested sampleSize, not the possibly smaller actual count, is passed to
            // CalculateScores.
            try
            {
                // 使用V7.1多维度评分系统
                var scores = _scoreCalculator.CalculateScores(recentHistory, sampleSize);

                // 热号：高分号码（Top 5）
                result.HotNumbers = scores
                    .OrderByDescending(s => s.TotalScore)
                    .Take(5)
                    .Select(s => s.Number)
                    .ToList();

                // 冷号：低分号码（Top 5）
                result.ColdNumbers = scores
                    .OrderBy(s => s.TotalScore)
                    .Take(5)
                    .Select(s => s.Number)
                    .ToList();

                // 推荐号码：高分号码（Top 7）
                var topScores = scores.OrderByDescending(s => s.TotalScore).Take(7).ToList();
                // topScores is reused so the recommended numbers and DetailedScores always refer
                // to the same seven entries.
                result.RecommendedNumbers = topScores
                    .Select(s => s.Number)
                    .OrderBy(n => n)
                    .ToList();

                // 填充详细评分信息
                result.DetailedScores = topScores.Select(s => new NumberScoreInfo
                {
                    Number = s.Number,
                    Score = s.TotalScore,
                    Explanation = s.ScoreExplanation
                }).ToList();

                // 简单的趋势分析（基于最近几期的号码分布）
                result.TrendAnalysis = AnalyzeTrend(recentHistory);

                // 计算置信度（基于多维度评分的综合得分）
                result.Confidence = CalculateConfidence(topScores, totalDraws);

                // 生成分析摘要
                result.AnalysisSummary = GenerateSummary(result, totalDraws);
            }
            catch (Exception ex)
            {
                // Fields assigned before the failure, such as HotNumbers, stay in the returned
                // result; only the summary and confidence are overwritten.
                LogHelper.LogError($"预测分析失败: {ex.Message}");
                result.AnalysisSummary = "分析过程中发生错误";
                result.Confidence = 0;
            }

            return result;
        }

        /// <summary>
        /// 简单的趋势分析
        /// </summary>
        private string AnalyzeTrend(List<int[]> recentHistory)
        {
            try
            {
                // 分析最近几期的号码分布趋势
                int recentCount = Math.Min(10, recentHistory.Count);
                // Only the first ten rows, the most recent ones, are examined, and every number in
                // each row is counted.
                var last10 = recentHistory.Take(recentCount).ToList();

                int small = 0, medium = 0, large = 0;
                foreach (var row in last10)
                {
                    foreach (var num in row)
                    {
                        // Bands: under 17 is small, 17 to 33 is medium, 34 and above is large. For
                        // example, 21 small numbers out of 70 show as 30.0%.
                        if (num < 17) small++;
                        else if (num < 34) medium++;
                        else large++;
                    }
                }

                // The three percentages come from the same total, so they sum to 100 apart from
                // rounding.
                int total = small + medium + large;
                double smallPct = (double)small / total * 100;
                double mediumPct = (double)medium / total * 100;
                double largePct = (double)large / total * 100;

                return $"最近{recentCount}期趋势：小号{smallPct:F1}%，中号{mediumPct:F1}%，大号{largePct:F1}%";
            }
            catch
            {
                return "趋势分析不可用";
            }
        }

        /// <summary>
        /// 计算预测置信度
        /// </summary>
        private double CalculateConfidence(List<NumberScoreCalculator.NumberScore> topScores, int sampleSize)
        {
            // With no scores the confidence is 0 and no average is taken.
            if (topScores == null || topScores.Count == 0) return 0;

            // 基于以下因素计算置信度
            // 1. 样本大小（越大越可靠）
            double sampleConfidence = Math.Min(sampleSize / 50.0, 1.0);

            // 2. 最高分与平均分的差距（差距越大说明区分度越高，越可靠）
            double avgScore = topScores.Average(s => s.TotalScore);
            double maxScore = topScores.Max(s => s.TotalScore);
            // Measures how far the best score stands above the mean of the top seven, capped at 1.
            // For example, max 80 and average 60 give 0.4.
            double scoreStdDev = Math.Min((maxScore - avgScore) / 50.0, 1.0);

            // 3. 评分的均匀性（标准差越小越均匀）
            double variance = topScores.Average(s => Math.Pow(s.TotalScore - avgScore, 2));
            double stdDev = Math.Sqrt(variance);
            // A spread of 50 or more floors this factor at 0. For example, a standard deviation of
            // 15 gives 0.7.
            double uniformityConfidence = Math.Max(0, 1.0 - (stdDev / 50.0)); // 标准差越小越均匀

            // 综合三个因素
            double finalConfidence = (sampleConfidence * 0.3 + scoreStdDev * 0.4 + uniformityConfidence * 0.3) * 100;
            
            // Example: 25 draws give 0.5, plus the 0.4 and 0.7 above, so (0.15 + 0.16 + 0.21) ×
            // 100 = 52. The result is clamped to 0–100.
            return Math.Min(Math.Max(finalConfidence, 0), 100);
        }

        /// <summary>
        /// 生成分析摘要
        /// </summary>
        private string GenerateSummary(PredictionResult result, int totalDraws)
        {
            var summary = new StringBuilder();
            // Uses the actual number of draws analysed, which can be less than the requested
            // sample size.
            summary.AppendLine($"【V7.1多维度分析】基于最近 {totalDraws} 期数据");
            summary.AppendLine($"置信度: {result.Confidence:F1}%");
            summary.AppendLine($"热号: {string.Join(",", result.HotNumbers)}");
            summary.AppendLine($"冷号: {string.Join(",", result.ColdNumbers)}");
            summary.AppendLine($"推荐号码: {string.Join(",", result.RecommendedNumbers)}");

            if (!string.IsNullOrEmpty(result.TrendAnalysis))
            {
                summary.AppendLine(result.TrendAnalysis);
            }

            // Lists up to three reasons, taken from the start of DetailedScores, which are the
            // highest scores.
            if (result.DetailedScores.Count > 0)
            {
                summary.AppendLine("\n推荐理由:");
                for (int i = 0; i < Math.Min(3, result.DetailedScores.Count); i++)
                {
                    var score = result.DetailedScores[i];
                    summary.AppendLine($"  {score.Number}号: {score.Explanation} (评分{score.Score:F1})");
                }
            }

            return summary.ToString();
        }
    }
}
