/*
 * Runs periodic and on-demand self-learning passes. A singleton starts a timer on first access
 * that calls EvolveAsync every four hours, and callers may also call EvolveAsync with their own
 * reason. Each pass builds a prompt, attaches a data summary from LLMService and sends both for
 * analysis. On a successful, non-empty reply it saves the text as skills under a tag built from
 * the reason and date, updates the learning version and stamps the training time. A flag turns
 * away any pass started while another is marked running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>
    /// AI 自动进化服务 (Auto Evolution)
    /// 支持基于时间 (Cron/Interval) 和 按触发器 (Threshold/Performance Drop) 的自我学习复盘
    /// </summary>
    public class AIAutoEvolutionService : IAutoEvolver, IDisposable
    {
        /// <summary>
        /// Lazy construction means the timer starts only when Instance is first read.
        /// </summary>
        private static readonly Lazy<AIAutoEvolutionService> _lazy = new(() => new AIAutoEvolutionService());
        public static AIAutoEvolutionService Instance => _lazy.Value;

        private readonly TimeSpan _interval = TimeSpan.FromHours(4); // 默认4小时扫描一次
        private readonly Timer _autoLearnTimer;
        private bool _isRunning = false;

        private AIAutoEvolutionService()
        {
            // Due time and period are both the interval, so the first run comes four hours after
            // construction, not immediately. The returned task is discarded, and EvolveAsync
            // catches its own exceptions.
            _autoLearnTimer = new Timer(_ => _ = ExecuteAutoLearningAsync(), null, _interval, _interval);
            LogHelper.LogInfo("[AIAutoEvolutionService] 自动学习服务已启动，周期=" + _interval.ToString());
        }

        /// <summary>
        /// 外部调用激活引擎 (通常在 App 启动后或首次调用)
        /// </summary>
        public void Start()
        {
        }

        public async Task<EvolutionResult> EvolveAsync(string reason)
        {
            var result = new EvolutionResult { Success = false };
            // A call made while a pass is marked running returns at once with Success false
            // instead of waiting.
            if (_isRunning)
            {
                result.Message = "Evolution already in progress";
                return result;
            }
            _isRunning = true;

            try
            {
                LogHelper.LogInfo("[AIAutoEvolution] 启动进化迭代，原因: " + reason);
                
                string basePrompt = "你是一个深度的澳门彩票数据分析师和架构师。我们正在收集用户的行为数据和最近的各种『特码』、『平肖』分析结果。\n" +
                            "请你从这些复杂的交互大数据中，帮我提炼出、总结出 3 到 5 条『AI自我学习后的高级实战 Skills（热点规律或算法经验）』。";
                // Only the exact reason "PerformanceDrop" adds the warning about falling hit
                // rates; the timer passes "TimerScheduled".
                if (reason == "PerformanceDrop")
                {
                    basePrompt += "\n⚠️ 注意：最近模型命中率显著下降，请特别关注最近几期的偏差原因，并提出防御性策略建议。";
                }
                basePrompt += "\n请明确、专业的项目符号或数字列表返回你的技能卡片。不要罗嗦，仅输出对平肖、特码有实质性参考价值的高维规律。";

                // 组装复盘材料 (Context from DB)
                var llmSvc = LLMService.Instance;
                var summary = await llmSvc.BuildDataContextSummaryAsync();

                string userPrompt = $"【真实系统数据 Context】\n{summary}\n\n【触发源】\n{reason}";

                var response = await llmSvc.AnalyzeAsync(basePrompt, userPrompt, "extraction");

                // A failed or blank reply leaves Success false and sets no message here.
                if (response?.Success == true && !string.IsNullOrWhiteSpace(response.Content))
                {
                    // The tag format is Mobile_Evolve_<reason>_<yyyyMMdd>, so two passes with the
                    // same reason on the same local day produce the same tag.
                    string tag = $"Mobile_Evolve_{reason}_{DateTime.Now:yyyyMMdd}";
                    LLMSkillsManager.SaveSkills(response.Content, tag);
                    
                    AISmartLearningService.Instance.UpdateVersion(tag);
                    ConfigService.Instance.TrainingSettings.LastLocalTrainUtc = DateTime.UtcNow;
                    // The config save is not awaited, so the result can report success before the
                    // save finishes.
                    _ = ConfigService.Instance.SaveConfigAsync();
                    
                    result.Success = true;
                    result.ExtractedSkills = response.Content;
                    result.VersionTag = tag;
                    result.Message = "Evolution completed successfully";
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                LogHelper.LogError("[AIAutoEvolution] 自动学习异常: " + ex.Message);
            }
            finally
            {
                // The flag is cleared in finally so that a thrown exception cannot block later
                // passes.
                _isRunning = false;
            }

            return result;
        }



        private async Task ExecuteAutoLearningAsync()
        {
            await EvolveAsync("TimerScheduled");
        }

        public void Dispose()
        {
            _autoLearnTimer?.Dispose();
        }
    }
}
