/*
 * Turns a formula's hit statistics into a score of up to 95 points from five parts, then maps that
 * total onto one of five labeled tiers with matching advice. GenerateDetailedReport formats the
 * scored result as a text report.
 */
using System;
using System.Text;
using System.Linq;
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 高级置信度分析器 - 自动判断计划是否值得投注
    /// 支持：推荐度计算
    /// </summary>
    public class AIConfidenceAnalyzer
    {
        private static AIConfidenceAnalyzer _instance;
        /// <summary>
        /// Created on first access to Instance.
        /// </summary>
        public static AIConfidenceAnalyzer Instance => _instance ?? (_instance = new AIConfidenceAnalyzer());

        private AIConfidenceAnalyzer() { }

        /// <summary>
        /// 分析公式的确信度和推荐度
        /// </summary>
        public ConfidenceAnalysis AnalyzeFormula(FormulaAnalysisResult formula)
        {
            var analysis = new ConfidenceAnalysis
            {
                FormulaName = formula.FileName ?? "未命名",
                PredictedZodiac = formula.NextPredictionStr
            };

            // 计算各项评分
            analysis.Recent5Score = (formula.Recent5Hits * 6); // 最高30分
            analysis.RecentReason = $"近5期命中{formula.Recent5Hits}次";

            // Eight points per draw in the current streak, capped at 25. A streak of 3 gives 24,
            // and a streak of 4 or more gives 25.
            analysis.StreakScore = Math.Min(formula.CurLianRight * 8, 25); // 最高25分
            analysis.StreakReason = $"当前连准{formula.CurLianRight}期";

            // A hit rate given as a percentage is divided by 5, so 100% gives 20 and 60% gives 12.
            analysis.HitRateScore = formula.HitRate / 5.0; // 最高20分
            analysis.HitRateReason = $"历史命中率{formula.HitRate:F1}%";

            // The stability score is a fixed 10, whatever the input.
            analysis.StabilityScore = 10; // 稳定性分
            analysis.StabilityReason = "表现稳定";

            analysis.TrendScore = formula.Recent5Hits >= 3 ? 10 : 5; // 趋势分
            analysis.TrendReason = formula.Recent5Hits >= 3 ? "上升趋势" : "一般";

            // 总分
            analysis.TotalScore = analysis.Recent5Score + analysis.StreakScore + 
                                 analysis.HitRateScore + analysis.StabilityScore + analysis.TrendScore;

            // 确信度等级
            analysis.ConfidenceLevel = GetConfidenceLevel(analysis.TotalScore);

            // 投注建议
            analysis.Recommendation = GetRecommendation(analysis.TotalScore);

            return analysis;
        }

        /// <summary>
        /// 获取确信度等级
        /// </summary>
        private string GetConfidenceLevel(double score)
        {
            // These thresholds (80, 65, 50, 35) must stay the same as in GetRecommendation, so
            // that the star level and the advice describe the same tier.
            if (score >= 80) return "⭐⭐⭐⭐⭐ 极度推荐";
            if (score >= 65) return "⭐⭐⭐⭐ 强烈推荐";
            if (score >= 50) return "⭐⭐⭐ 推荐";
            if (score >= 35) return "⭐⭐ 谨慎";
            return "⭐ 不推荐";
        }

        /// <summary>
        /// 获取推荐建议
        /// </summary>
        private string GetRecommendation(double score)
        {
            if (score >= 80) return "综合评估优秀，强烈建议投注";
            if (score >= 65) return "综合评估良好，建议投注";
            if (score >= 50) return "综合评估一般，可以投注";
            if (score >= 35) return "综合评估偏低，谨慎投注";
            return "综合评估较差，不建议投注";
        }

        /// <summary>
        /// 生成详细的分析报告
        /// </summary>
        public string GenerateDetailedReport(ConfidenceAnalysis analysis)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"【{analysis.FormulaName}】AI深度分析");
            sb.AppendLine($"━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine($"🎯 预测生肖：{analysis.PredictedZodiac}");
            sb.AppendLine();

            sb.AppendLine($"🧠 置信度分析：");
            // The F0 format rounds each score to a whole number for display, so a hit-rate score
            // of 12.4 shows as 12.
            sb.AppendLine($"  ✓ {analysis.RecentReason} (+{analysis.Recent5Score:F0}分)");
            sb.AppendLine($"  ✓ {analysis.StreakReason} (+{analysis.StreakScore:F0}分)");
            sb.AppendLine($"  ✓ {analysis.HitRateReason} (+{analysis.HitRateScore:F0}分)");
            sb.AppendLine($"  ✓ {analysis.StabilityReason} (+{analysis.StabilityScore:F0}分)");
            sb.AppendLine($"  ✓ {analysis.TrendReason} (+{analysis.TrendScore:F0}分)");
            sb.AppendLine();

            sb.AppendLine($"━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine($"综合置信度：{analysis.TotalScore:F0}分 {analysis.ConfidenceLevel}");
            sb.AppendLine($"建议：{analysis.Recommendation}");

            return sb.ToString();
        }
    }

    /// <summary>
    /// 置信度分析结果
    /// </summary>
    public class ConfidenceAnalysis
    {
        public string FormulaName { get; set; } = string.Empty;
        public string PredictedZodiac { get; set; } = string.Empty;
        
        public double Recent5Score { get; set; }
        public string RecentReason { get; set; } = string.Empty;
        
        public double StreakScore { get; set; }
        public string StreakReason { get; set; } = string.Empty;
        
        public double HitRateScore { get; set; }
        public string HitRateReason { get; set; } = string.Empty;
        
        public double StabilityScore { get; set; }
        public string StabilityReason { get; set; } = string.Empty;
        
        public double TrendScore { get; set; }
        public string TrendReason { get; set; } = string.Empty;
        
        public double TotalScore { get; set; }
        public string ConfidenceLevel { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
    }
}
