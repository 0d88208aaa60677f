/*
 * Builds prompts for LLMService from live application data and returns the model's text.
 * GetComprehensiveInsightAsync turns the aggregator's current statistics into a user prompt and
 * adds the learned rules from LLMSkillsManager to the system prompt. ProcessAlertAnalysisAsync
 * pairs an alert with the service's data summary. Both run through one lazily created shared
 * instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 系统智能桥接服务 (SystemIntelligenceBridge)
    /// 
    /// 这是“内部 LLM”与各个业务模块之间的核心连接点。
    /// 职责：
    /// 1. 汇总分散在各 Helper 中的零散数据。
    /// 2. 为控制台、预警窗口及决算中心提供统一的深度交互入口。
    /// </summary>
    public class SystemIntelligenceBridge
    {
        // ==================== 单例模式 ====================
        private static readonly Lazy<SystemIntelligenceBridge> _lazy = new(() => new SystemIntelligenceBridge());
        /// <summary>
        /// Lazy&lt;T&gt; creates the instance thread-safely by default, so concurrent first calls
        /// still share one object.
        /// </summary>
        public static SystemIntelligenceBridge Instance => _lazy.Value;
        private SystemIntelligenceBridge() { }

        /// <summary>
        /// 获取全方位的深度决策洞察（用于决算中心与控制台）
        /// 自动整合：频率统计 + 遗漏预警 + AI专家权重 + 学习到的Skills
        /// </summary>
        public async Task<string> GetComprehensiveInsightAsync(string lotteryType)
        {
            try
            {
                // 1. 获取当前聚合统计
                var stats = RecommendationAggregator.Instance.GetCurrentStatistics();

                // 2. 构建深度怒想提示词
                var sb = new StringBuilder();
                sb.AppendLine($"【当前彩种】: {lotteryType}");
                // A null statistics object reports 0 models and skips the leaderboard below.
                sb.AppendLine($"【研判来源】: 共有 {stats?.Recommendations?.Count ?? 0} 个模型正在并行分析");

                if (stats != null)
                {
                    sb.AppendLine("\n【聚合排行榜】:");
                    // Only the first five entries of TopRecommendations are listed, in the order
                    // the aggregator supplies them.
                    foreach (var item in stats.TopRecommendations.Take(5))
                    {
                        sb.AppendLine($"- 号码 {item.Number}: 出现频率 {item.Count}, 综合权重 {item.WeightedScore:F2}");
                    }
                }

                // ★★★ 读取已学习的 Skills — 让 LLM 分析时参考历史经验 ★★★
                var skills = LLMSkillsManager.LoadSkills();
                
                var systemPrompt = "你是一个集成在澳门六合彩分析系统内部的'超级大脑'。你的职责是整合多个子模块（如：频率统计、专家权重、遗漏预警）的数据，给出一个具备战术指导意义的综合点评。";

                // Without stored skills the system prompt is only the base role text. LoadSkills'
                // 60-second cache keeps repeated calls from rereading the file.
                if (!string.IsNullOrEmpty(skills))
                {
                    systemPrompt += $"\n\n【已习得的经验Skills — 请在分析中参考这些历史验证有效的规律】:\n{skills}";
                    systemPrompt += "\n注意: 如果当前数据不符合已有经验规律，请诚实指出偏差，不要强行套用。评分'鸭梨'(-1)≠无效方法，只代表当前多指标加权下该方法暂时不强势。";
                }

                var response = await LLMService.Instance.AnalyzeAsync(
                    sb.ToString(),
                    systemPrompt,
                    "comprehensive_insight"
                );

                // Here and in the catch below, failures come back as text rather than exceptions,
                // so callers always get a string they can display.
                return response.Success ? response.Content : $"AI 综合研判暂不可用: {response.Content}";
            }
            catch (Exception ex)
            {
                return $"[SystemIntelligenceBridge] 调度异常: {ex.Message}";
            }
        }

        /// <summary>
        /// 处理并分析预警警告（交由 LLM 进行风险评估）
        /// </summary>
        public async Task<string> ProcessAlertAnalysisAsync(string alertTitle, string alertMessage)
        {
            var prompt = $"系统监测到一个预警事项:\n标题: {alertTitle}\n描述: {alertMessage}\n\n请结合当前的开奖背景，分析该预警的风险等级及应对策略。";
            
            // 获取背景数据
            var context = await LLMService.Instance.BuildDataContextSummaryAsync();
            
            // The data summary goes in the argument position that GetComprehensiveInsightAsync
            // uses for its system prompt. This method has no catch, so exceptions from either call
            // reach the caller, and a failed response loses its message.
            var response = await LLMService.Instance.AnalyzeAsync(prompt, context, "alert_analysis");
            return response.Success ? response.Content : "无法生成深度分析。";
        }
    }
}
