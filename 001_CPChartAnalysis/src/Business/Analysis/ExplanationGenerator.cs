/*
 * Builds Chinese-language explanation text for recommended numbers. GenerateReasons turns
 * prediction sources, frequency statistics and sequence patterns into a list of reason strings.
 * GenerateNaturalLanguageExplanation and GenerateBatchExplanation format Recommendation objects,
 * including their Reasons lists, into multi-line text, with star ratings from GetConfidenceStars.
 * Each public method catches any exception, logs it through LogHelper and returns fallback text
 * instead of throwing. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis;

/// <summary>
/// 预测解释生成器
/// </summary>
public class ExplanationGenerator
{
    /// <summary>
    /// 生成推荐理由
    /// </summary>
    public List<string> GenerateReasons(
        int number,
        List<PredictionSource> sources,
        FrequencyPattern frequency,
        List<SequencePattern> patterns)
    {
        // Reasons are added in section order (consensus, then frequency, then sequence patterns),
        // so callers that show only the first reason see the highest section that produced one.
        var reasons = new List<string>();

        try
        {
            // 1. 多方法共识
            if (sources != null)
            {
                // A source counts only when its Predictions list contains the number; sources
                // whose Predictions is null are skipped rather than throwing.
                var contributingSources = sources
                    .Where(s => s.Predictions != null && s.Predictions.Contains(number))
                    .ToList();

                if (contributingSources != null && contributingSources.Count > 0)
                {
                    var sourceNames = string.Join("、", contributingSources.Select(s => s.Name));
                    // All contributing source names go into one reason, joined with "、", even when
                    // only one source contributes.
                    reasons.Add($"🎯 多个预测模型推荐：{sourceNames}");
                }
            }

            // 2. 频率分析理由
            if (frequency != null)
            {
                // The three frequency checks are independent, so one number can gain up to three
                // reasons here.
                if (frequency.IsOverdue)
                {
                    reasons.Add($"⏰ 超期回归：已连续 {frequency.CurrentGap} 期未出现，超过平均间隔 {frequency.AverageGap:F1} 期");
                }

                if (frequency.HotColdScore > 1.0)
                {
                    reasons.Add($"🔥 热号趋势：冷热度评分 {frequency.HotColdScore:F2}，近期出现频率较高");
                }

                if (frequency.TotalCount > 0)
                {
                    reasons.Add($"📊 历史频率：在分析窗口内出现 {frequency.TotalCount} 次");
                }
            }

            // 3. 序列模式理由
            if (patterns != null && patterns.Count > 0)
            {
                // Keeps only patterns that recorded this number as a follower, strongest first,
                // and at most two of them.
                var topPatterns = patterns
                    .Where(p => p.FollowingNumbers != null && p.FollowingNumbers.ContainsKey(number))
                    .OrderByDescending(p => p.Strength)
                    .Take(2)
                    .ToList();

                foreach (var pattern in topPatterns)
                {
                    var sequenceStr = string.Join("-", pattern.Sequence);
                    // The cast to double keeps the fraction; for example, 3 follow-ups in 12
                    // occurrences gives 0.25, printed by P0 as "25%".
                    var prob = (double)pattern.FollowingNumbers[number] / pattern.Occurrences;
                    reasons.Add($"🔍 序列模式：在模式 \"{sequenceStr}\" 后出现概率 {prob:P0}");
                }
            }

            // 如果没有足够的理由，添加默认理由
            if (reasons.Count == 0)
            {
                // The default is added only when no section produced a reason.
                reasons.Add("📈 综合分析推荐");
            }
        }
        catch (Exception ex)
        {
            LogHelper.LogException(ex, $"【解释生成】- 生成号码 {number} 的理由失败");
            // Reasons collected before the failure are kept, and the placeholder is appended after
            // them.
            reasons.Add("分析中...");
        }

        return reasons;
    }

    /// <summary>
    /// 生成自然语言的推荐说明
    /// </summary>
    public string GenerateNaturalLanguageExplanation(Recommendation recommendation)
    {
        if (recommendation == null)
            return "暂无推荐信息";

        try
        {
            var sb = new StringBuilder();

            // D2 pads the number to two digits, so 7 prints as "07".
            sb.AppendLine($"推荐号码：{recommendation.Number:D2}");
            sb.AppendLine();

            // 置信度
            if (recommendation.Confidence != null)
            {
                // For example, a confidence of 0.65 gives four stars and prints as "65%".
                var stars = GetConfidenceStars(recommendation.Confidence.Confidence);
                sb.AppendLine($"置信度：{stars} ({recommendation.Confidence.Confidence:P0})");
                sb.AppendLine();
            }

            // 推荐理由
            if (recommendation.Reasons != null && recommendation.Reasons.Count > 0)
            {
                sb.AppendLine("推荐理由：");
                for (int i = 0; i < recommendation.Reasons.Count; i++)
                {
                    sb.AppendLine($"{i + 1}. {recommendation.Reasons[i]}");
                }
                sb.AppendLine();
            }

            // 支持和风险因素
            if (recommendation.Confidence?.SupportingFactors != null && recommendation.Confidence.SupportingFactors.Count > 0)
            {
                sb.AppendLine($"✅ 支持因素：");
                foreach (var factor in recommendation.Confidence.SupportingFactors)
                {
                    sb.AppendLine($"   • {factor}");
                }
                sb.AppendLine();
            }

            if (recommendation.Confidence?.RiskFactors != null && recommendation.Confidence.RiskFactors.Count > 0)
            {
                sb.AppendLine($"⚠️ 风险因素：");
                foreach (var factor in recommendation.Confidence.RiskFactors)
                {
                    sb.AppendLine($"   • {factor}");
                }
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            LogHelper.LogException(ex, "【解释生成】- 生成自然语言解释失败");
            return "解释生成失败";
        }
    }

    /// <summary>
    /// 获取置信度星级
    /// </summary>
    private string GetConfidenceStars(double confidence)
    {
        // Each threshold is an inclusive lower bound checked from the top, so exactly 0.6 gets
        // four stars, and anything below 0.2, including negative values, gets one.
        if (confidence >= 0.8)
            return "★★★★★";
        if (confidence >= 0.6)
            return "★★★★☆";
        if (confidence >= 0.4)
            return "★★★☆☆";
        if (confidence >= 0.2)
            return "★★☆☆☆";
        return "★☆☆☆☆";
    }

    /// <summary>
    /// 批量生成推荐理由的摘要
    /// </summary>
    public string GenerateBatchExplanation(List<Recommendation> recommendations)
    {
        if (recommendations == null || recommendations.Count == 0)
            return "暂无推荐";

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== AI 智能推荐 ===");
            sb.AppendLine();

            // A missing Confidence ranks as 0. Only the seven highest are listed, and because
            // OrderByDescending is stable, ties keep their input order.
            var top7 = recommendations.OrderByDescending(r => r.Confidence?.Confidence ?? 0).Take(7).ToList();

            for (int i = 0; i < top7.Count; i++)
            {
                var rec = top7[i];
                var stars = GetConfidenceStars(rec.Confidence?.Confidence ?? 0);
                sb.AppendLine($"{i + 1}. 号码 {rec.Number:D2} {stars}");
                if (rec.Reasons != null && rec.Reasons.Count > 0)
                {
                    // Only the first reason is shown here; the full list belongs to the detailed
                    // explanation.
                    sb.AppendLine($"   {rec.Reasons[0]}");
                }
                sb.AppendLine();
            }

            sb.AppendLine("提示：点击号码查看详细分析");

            return sb.ToString();
        }
        catch (Exception ex)
        {
            LogHelper.LogException(ex, "【解释生成】- 生成批量解释失败");
            return "解释生成失败";
        }
    }
}
