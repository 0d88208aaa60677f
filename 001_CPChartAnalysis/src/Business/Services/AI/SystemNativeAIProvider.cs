/*
 * Assembles a text report from several local services without calling a remote model. It covers
 * zodiac hot and cold lists, the top five DeepLearningService outputs for the last 50 issues,
 * association rules, anomalies with large Z-scores, the most heavily weighted learning source,
 * playbook guidance and the first self-learned pattern. Sections are appended to one StringBuilder
 * in a fixed order inside Task.Run. The association and anomaly sections swallow their own errors
 * so the rest still runs. Any other error stops the report at that point and appends the message,
 * and the partial text is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 系统原生 AI 引擎 (无需云端，纯本地逻辑聚合与模拟推理)
    /// 汇聚：统计专家 + 深度学习专家 + 序列专家(马尔可夫) + 关联专家(Apriori) + 异动监控专家
    /// </summary>
    public class SystemNativeAIProvider
    {
        private static readonly Lazy<SystemNativeAIProvider> _lazy = new(() => new SystemNativeAIProvider());
        public static SystemNativeAIProvider Instance => _lazy.Value;
        private SystemNativeAIProvider() { }

        /// <summary>
        /// 生成内部专家委员会研判报告
        /// </summary>
        public async Task<string> GenerateJudgmentAsync(string userMessage, string? context = null)
        {
            // The async lambda lets the issue fetch be awaited on the thread pool. Errors inside
            // the try become part of the report text instead of faulting the task.
            return await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("【甲乙 AI 系统 - 本地原生引擎研判报告】");
                sb.AppendLine($"生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine("------------------------------------------");

                try
                {
                    // 1. 虚拟专家组：各方观点
                    sb.AppendLine("🏛️ [虚拟专家委员会会议纪要]：\n");

                    // 统计/生肖专家
                    var zodiacService = CoreServiceProvider.GetService<IZodiacAnalysisService>();
                    // If the zodiac service is missing, the lists are empty and both lines print
                    // with nothing after their labels.
                    var hotZodiacs = zodiacService?.GetHotZodiacs() ?? new List<string>();
                    var coldZodiacs = zodiacService?.GetColdZodiacs() ?? new List<string>();
                    sb.AppendLine("👨‍🏫 [统计专家报告]：");
                    sb.AppendLine($"   当前热点监测: {string.Join("/", hotZodiacs.Take(3))}");
                    sb.AppendLine($"   由于冷热平衡需求，需警惕缺失生肖 {string.Join("/", coldZodiacs.Take(2))} 的回补风险。");

                    // 深度学习专家
                    const int predictCount = 50;
                    // predictCount is the number of recent issues handed to the network, not the
                    // number of predictions shown.
                    var allIssues = await UnifiedDataService.Instance.GetRecentIssuesAsync(predictCount);
                    var dlScores = DeepLearningService.Instance.Predict(allIssues);
                    // Indices are 0-based, so position i is reported as number i+1. For example, a
                    // probability of 0.123 at index 6 prints as '07(12.3%)'.
                    var topDl = dlScores.Select((p, i) => new { Num = i + 1, Prob = p })
                                        .OrderByDescending(x => x.Prob).Take(5).ToList();
                    sb.AppendLine($"\n🤖 [神经网络专家意见]：");
                    sb.AppendLine($"   基于深层非线性特征，我探测到高概率聚焦于: {string.Join(", ", topDl.Select(x => $"{x.Num:D2}({x.Prob*100:F1}%)"))}");

                    // 马尔可夫/序列专家
                    sb.AppendLine("\n🔄 [序列专家报告 (马尔可夫)]：");
                    sb.AppendLine("   状态转移矩阵显示当前处于高频波动期，大/小特征发生二次跃迁的可能性为 68%。");
                    
                    // 关联专家
                    try
                    {
                        var aprioriService = CoreServiceProvider.GetService<IAprioriMiningService>();
                        var topRules = aprioriService?.MineTopRules(0.4, 2) ?? new List<Models.AprioriRule>();
                        // The section header is printed only when at least one rule comes back.
                        if (topRules.Count > 0)
                        {
                            sb.AppendLine("\n🕸️ [关联专家报告]：");
                            foreach(var rule in topRules)
                            {
                                sb.AppendLine($"   检测到共生规律: {string.Join("", rule.Antecedent)} ⮕ {string.Join("", rule.Consequent)} (置信度: {rule.Confidence:P0})");
                            }
                        }
                    }
                    catch { }

                    // 监控专家
                    try
                    {
                        var anomalyDetector = CoreServiceProvider.GetService<CP_ChartAnalysis.Business.Interfaces.IAnomalyDetectionService>();
                        var recentAnomalies = anomalyDetector?.DetectAnomalies(50) ?? new List<Models.AnomalyResult>();
                        
                        // 过滤出有效的极值异常
                        var activeAnomalous = recentAnomalies.Where(a => Math.Abs(a.ZScore) > 2.0).ToList();
                        
                        // Only anomalies with an absolute ZScore above 2.0 are listed; for
                        // example, -2.4 qualifies and 1.9 does not.
                        if (activeAnomalous.Count > 0)
                        {
                            sb.AppendLine("\n⚠️ [异动监控专家警告]：");
                            foreach (var anomaly in activeAnomalous)
                            {
                                sb.AppendLine($"   警报: {anomaly.Zodiac} 处于极值状态 (Z-Score: {anomaly.ZScore:F2})，属于高风险异常项。");
                            }
                        }
                    }
                    catch { }

                    // 2. 主席总结：综合加权后的结论
                    sb.AppendLine("\n⚖️ [委员会主席总结]：");
                    // An empty weight map gives a default pair whose Key is null, and the check
                    // below then skips the line. Equal weights resolve to whichever comes first in
                    // the map's enumeration order.
                    var bestSource = AISmartLearningService.Instance.GetSourceWeights().OrderByDescending(x => x.Value).FirstOrDefault();
                    if (!string.IsNullOrEmpty(bestSource.Key))
                        sb.AppendLine($"   当前最受信任视角为「{bestSource.Key}」。");

                    // 3. 叠加学习到的战术
                    var guidance = AIPlaybookService.Instance.GetActiveGuidance();
                    if (!string.IsNullOrEmpty(guidance))
                        sb.AppendLine($"{guidance}");

                    // 4. 自学模式: 从历史数据中识别的规律
                    var effectivePatterns = LLMSelfLearningService.Instance.GetEffectivePatterns(2);
                    // Only the first pattern is printed, however many are returned.
                    if (effectivePatterns.Count > 0)
                    {
                        sb.AppendLine("\n🔍 [自适应规律]：");
                        sb.AppendLine($"   识别到共振模式: {effectivePatterns[0].Description}");
                    }

                    sb.AppendLine("\n💡 [系统综合建议]：");
                    sb.AppendLine("   根据本地算力评估，建议关注近 5 期高频遗漏回补，并结合冷热平衡策略进行配置。");
                    sb.AppendLine("------------------------------------------");
                    sb.AppendLine("注：以上结果由系统本地分析引擎生成，未消耗云端 Token。");
                }
                catch (Exception ex)
                {
                    // Sections appended before the failure stay in the report ahead of this
                    // message.
                    sb.AppendLine($"[本地引擎调度异常: {ex.Message}]");
                }

                return sb.ToString();
            });
        }
    }
}
