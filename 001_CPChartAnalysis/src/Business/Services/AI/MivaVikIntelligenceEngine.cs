/*
 * Builds a deep-analysis request for one lottery type and turns the model's reply into a
 * MivaVikDeepInsight. GetDeepAnalysisAsync gathers aggregated recommendation statistics, a
 * one-line summary of the latest draw and any non-balanced Z-score anomalies into a user prompt.
 * It sends that with a system prompt that fixes the JSON shape. TryParseJson strips code-fence
 * markers before deserializing and falls back to a text-only insight, while CreateErrorInsight
 * covers failed calls and exceptions, so the method returns an insight instead of throwing. The
 * trailing classes mirror the requested JSON fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.Data;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 甲一智研引擎总管理器 (Advanced Intelligence Engine)
    /// V2.0: 引入自纠错循环与复式共振评估
    /// </summary>
    public class MivaVikIntelligenceEngine
    {
        private static readonly Lazy<MivaVikIntelligenceEngine> _lazy = new(() => new MivaVikIntelligenceEngine());
        public static MivaVikIntelligenceEngine Instance => _lazy.Value;

        private MivaVikIntelligenceEngine() { }

        /// <summary>
        /// 获取基于 LLM 的深度研判分析
        /// </summary>
        public async Task<MivaVikDeepInsight> GetDeepAnalysisAsync(string lotteryType, List<CP_ChartAnalysis.Business.Models.AnomalyResult>? anomalies = null, System.Threading.CancellationToken ct = default)
        {
            try
            {
                // 1. 获取推荐聚合数据
                var stats = RecommendationAggregator.Instance.GetCurrentStatistics();
                
                // 2. 获取最近两期开奖结果用于自纠错 (Self-Correction)
                var recentLogic = await BuildSelfCorrectionContextAsync(lotteryType);
                
                // 3. 构建研判 Prompt
                var sb = new StringBuilder();
                sb.AppendLine($"【当前彩种】: {lotteryType}");
                sb.AppendLine($"【下一期目标】: {CP_ChartAnalysis.Data.GlobalDataManager.GetNextIssueNumber(true)}");
                
                if (anomalies != null && anomalies.Any())
                {
                    sb.AppendLine("\n【统计异常监控 (Z-Score)】:");
                    // Only anomalies whose status is not Balanced are listed, at most five, in the
                    // order given.
                    foreach (var anomaly in anomalies.Where(x => x.Status != AnomalyStatus.Balanced).Take(5))
                    {
                        sb.AppendLine($"- {anomaly.Zodiac}: 频率 {anomaly.Frequency}, Z分数 {anomaly.ZScore:F2} (状态: {anomaly.Status})");
                    }
                }

                sb.AppendLine("\n【聚合数据摘要】:");
                
                // When stats is null the summary heading is still written, with no lines under it.
                if (stats != null)
                {
                    sb.AppendLine($"- 已接入 {stats.Recommendations?.Count ?? 0} 个异构研判源。");
                    sb.AppendLine("- 强势共识号码: " + string.Join(", ", stats.TopRecommendations.Take(10).Select(x => x.DisplayNumber)));
                }
                
                // BuildSelfCorrectionContextAsync returns an empty string only on an exception;
                // its "no data" placeholder is non-empty and is still injected.
                if (!string.IsNullOrEmpty(recentLogic))
                {
                    sb.AppendLine("\n【上期反思录 (自纠错系统注入)】:");
                    sb.AppendLine(recentLogic);
                }

                // A verbatim string, where doubled quotes become literal quotes. Newtonsoft
                // matches JSON names without regard to case, so camelCase keys such as
                // "conclusion" fill the PascalCase properties.
                var systemPrompt = @"你是一个集成在澳门六合彩分析系统内部的'超级大脑'。
请基于聚合统计数据、异常监控数据 (Z-Score) 以及历史修正上下文，输出一份具备「批判性思维」的深度研判 JSON。

核心逻辑要求：
1. 量子冲突检测：如果公式推荐的高概率号码与 Z-Score 强冷状态冲突，必须在 riskAssessment 中标记为「逻辑对撞」。
2. 异常敏感度：Z-Score 绝对值 > 2.0 的生肖应在 evidenceNodes 中重点分析。
3. 共振投影：quantumResonanceMap.rows 必须包含 12 生肖，且 intensityMap 代表未来连续 3 期的概率云强度。

必须严格遵守以下 JSON 格式定义，不要输出任何额外的文本解释。

格式要求:
{
  ""conclusion"": ""一句话核心结论"",
  ""evidenceNodes"": [
    { ""source"": ""来源名"", ""observation"": ""现象"", ""significance"": ""影响"" }
  ],
  ""riskAssessment"": ""风险预警"",
  ""tacticalAction"": ""具体执行策略"",
  ""quantumResonanceMap"": {
    ""issues"": [""下期期号"", ""下下期期号"", ""下下下期期号""],
    ""rows"": [
      { ""symbol"": ""鼠"", ""intensityMap"": [0.8, 0.4, 0.2] }
    ]
  },
  ""confidenceScore"": 0.85,
  ""focusTags"": [""标签1"", ""标签2""],
  ""selfCorrectionNote"": ""基于上期开奖结果的经验总结或对策调整""
}";

                // 4. 调用 LLM
                var response = await LLMService.Instance.AnalyzeAsync(
                    sb.ToString(), 
                    systemPrompt, 
                    "mivavik_v2_json",
                    ct,
                    45);

                // On failure the response content is passed into the error text shown in
                // RiskAssessment.
                if (response.Success)
                {
                    return TryParseJson(response.Content);
                }
                else
                {
                    // A failed call yields an insight with zero confidence, not an exception.
                    return CreateErrorInsight("AI 服务响应失败: " + response.Content);
                }
            }
            catch (Exception ex)
            {
                return CreateErrorInsight("研判引擎执行异常: " + ex.Message);
            }
        }

        private async Task<string> BuildSelfCorrectionContextAsync(string lotteryType)
        {
            try 
            {
                // 由于结构化数据解析取决于具体彩种字段，我们这里尝试获取最近 2 期
                var recentIssues = await MobileLotteryApiClient.Instance.FetchRecentAsync(lotteryType, 2);
                // Two draws are required even though only the newest is described.
                if (recentIssues == null || recentIssues.Count < 2) return "暂无历史开奖数据可供对比分析。";

                var latest = recentIssues[0];
                // 这里通过 ABC 精准字段判定
                var latestNum = latest.Ball7 ?? latest.SpecialCode ?? "--";
                // The number falls back from Ball7 to SpecialCode to "--"; the zodiac uses "--"
                // when Animal7 is null.
                var latestZodiac = latest.Animal7 ?? "--";

                return $"上期 ({latest.IssueNumber}) 开奖结果: {latestNum} ({latestZodiac})。\n请评估当前模型的共识是否与此趋势相符或反弹。";
            }
            catch { return string.Empty; }
        }

        private MivaVikDeepInsight TryParseJson(string content)
        {
            try
            {
                // 清理 Markdown JSON 标记
                var json = content.Trim();
                // "```json" is seven characters. A reply "```json\n{…}\n```" becomes "{…}" after
                // both strips and the trim. A bare "```" opening is not removed, and deserializing
                // then fails.
                if (json.StartsWith("```json")) json = json.Substring(7);
                if (json.EndsWith("```")) json = json.Substring(0, json.Length - 3);
                json = json.Trim();

                var insight = JsonConvert.DeserializeObject<MivaVikDeepInsight>(json);
                // A reply of JSON null deserializes to null and drops through to the text
                // fallback.
                if (insight != null) return insight;
            }
            catch (Exception) 
            {
                // 如果解析失败，尝试作为纯文本降级处理
            }

            // Long replies are cut to 200 characters plus "..."; ConfidenceScore keeps its default
            // of 0.
            return new MivaVikDeepInsight
            {
                Conclusion = content.Length > 200 ? content.Substring(0, 200) + "..." : content,
                TacticalAction = "研判引擎解析异常，请参考原文。",
                FocusTags = new List<string> { "解析异常", "降级渲染" }
            };
        }

        private MivaVikDeepInsight CreateErrorInsight(string error)
        {
            // Confidence is set to 0 explicitly so a failure never shows as a scored verdict.
            return new MivaVikDeepInsight
            {
                Conclusion = "研判暂时不可用",
                RiskAssessment = error,
                TacticalAction = "建议手动刷新或检查网络连接。",
                ConfidenceScore = 0
            };
        }
    }

    /// <summary>
    /// TargetIssue is not among the keys the prompt requests, so deserialization leaves it empty.
    /// </summary>
    public class MivaVikDeepInsight
    {
        public string TargetIssue { get; set; } = string.Empty;
        public string Conclusion { get; set; } = string.Empty;
        public List<InsightEvidenceNode> EvidenceNodes { get; set; } = new();
        public string RiskAssessment { get; set; } = string.Empty;
        public string TacticalAction { get; set; } = string.Empty;
        public double ConfidenceScore { get; set; }
        public List<string> FocusTags { get; set; } = new();
        /// <summary>
        /// Null when the reply omits quantumResonanceMap.
        /// </summary>
        public QuantumResonanceMap? QuantumResonanceMap { get; set; }
        public string SelfCorrectionNote { get; set; } = string.Empty;
    }

    public class InsightEvidenceNode
    {
        public string Source { get; set; } = string.Empty;
        public string Observation { get; set; } = string.Empty;
        public string Significance { get; set; } = string.Empty;
    }

    public class QuantumResonanceMap
    {
        public List<string> Issues { get; set; } = new();
        public List<ResonanceRow> Rows { get; set; } = new();
    }

    public class ResonanceRow
    {
        public string Symbol { get; set; } = string.Empty;
        /// <summary>
        /// The prompt asks for three values per row, one for each upcoming issue, but the list type
        /// does not enforce that length.
        /// </summary>
        public List<double> IntensityMap { get; set; } = new();
    }
}
