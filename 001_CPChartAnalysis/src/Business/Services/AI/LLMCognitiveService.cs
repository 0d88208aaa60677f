/*
 * Builds prompts from prediction candidates, accuracy changes or recent learning history, and
 * sends them through the shared LLMService singleton, returning either its LLMResponse or a status
 * string. RefinePredictionsWithLLMAsync and InterpretEvolutionAsync format a prompt and forward
 * the reply unchanged. SynthesizeTacticalSkillsAsync summarises the latest history records, asks
 * the model for skills and stores a successful reply through LLMSkillsManager.
 * SynchronizeSkillsWithCloudAsync uploads up to three local skill entries, then pulls the cloud
 * set and merges it. Skills stored here reach the model again, because ChatAsync appends them to
 * the system context of later calls that pass its enable check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// [v9.0 需求 4] 认知增强服务 (Cognitive Enhancement Service)
    /// 仅在模型处于高熵状态或需要定性逻辑校核时触发，接入外部 LLM 进行信号精炼。
    /// </summary>
    public class LLMCognitiveService
    {
        /// <summary>
        /// Points at the LLMService singleton, so availability, configuration and the HTTP client
        /// are shared with every other caller.
        /// </summary>
        private readonly LLMService _llmService;

        public LLMCognitiveService()
        {
            _llmService = LLMService.Instance;
        }

        /// <summary>
        /// 请求大模型对候选生肖进行定性核验与逻辑补齐
        /// </summary>
        public async Task<LLMResponse> RefinePredictionsWithLLMAsync(string lotteryType, List<PredictionResult> candidates)
        {
            // The failure response carries its reason in Content and leaves ErrorType at its
            // default value.
            if (!_llmService.IsAvailable) return new LLMResponse { Success = false, Content = "大模型服务未配置或未启用。" };

            var prompt = BuildCognitivePrompt(lotteryType, candidates);
            return await _llmService.ChatAsync(prompt, "你是一个拥有10年实战经验的高级研判顾问。");
        }

        private string BuildCognitivePrompt(string lotteryType, List<PredictionResult> candidates)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"# 认知核验请求: {lotteryType}");
            sb.AppendLine("底层引擎已产出以下候选组合及理由：");
            foreach (var p in candidates)
            {
                // P0 rounds the probability to a whole percent, so 0.356 prints as about 36 %.
                sb.AppendLine($"- 【{p.Zodiac}】: 置信度 {p.Probability:P0}, 逻辑依据: {p.Reasoning}");
            }
            sb.AppendLine("\n任务：请结合概率论、博弈分析与宏观统计规律，对上述组合进行定性核验。");
            sb.AppendLine("1. 评价逻辑连贯性；2. 指出潜在的混沌风险；3. 给出最终的实战建议。");
            return sb.ToString();
        }

        /// <summary>
        /// [四同步闭环核心] 复盘并将成功方案固化为技能
        /// </summary>
        public async Task<string> SynthesizeTacticalSkillsAsync(string lotteryType)
        {
            // Unlike the other methods, this one returns plain status text instead of an
            // LLMResponse.
            if (!_llmService.IsAvailable) return "LLM 未就绪";

            // LoadHistory(20) may return fewer records than the prompt's "20" suggests; an empty
            // result stops here before any model call.
            var history = LearningHistoryService.Instance.LoadHistory(20);
            if (!history.Any()) return "无历史数据可复盘";

            var sb = new StringBuilder();
            sb.AppendLine($"# 复盘分析请求: {lotteryType}");
            sb.AppendLine("最近20轮演化数据摘要：");
            foreach(var h in history)
            {
                // Each record becomes one line: accuracy at one decimal percent, then every weight
                // as key:value with two decimals, so a weight of 0.4567 shows as 0.46.
                sb.AppendLine($"- 准确率: {h.OverallAccuracy:P1}, 权重集: {string.Join(",", h.ModelWeights.Select(w=>$"{w.Key}:{w.Value:F2}"))}");
            }
            sb.AppendLine("\n任务：请分析上述数据，找出导致准确率波动的核心因素。");
            sb.AppendLine("并生成3条具体的‘实战技能’（Skills），格式要求：每条规律独立成段，简明扼要。");

            var resp = await _llmService.ChatAsync(sb.ToString(), "你是一个 AI 策略优化专家，擅长从大数据中萃取逻辑。");
            if (resp.Success)
            {
                // Only a successful reply is saved, labelled with the current month and day, so
                // two runs on the same day get the same label.
                LLMSkillsManager.SaveSkills(resp.Content, $"Evolution-Retro-{DateTime.Now:MMdd}");
                return "复盘完成，新技能已注入库中。";
            }
            // DiagnosticMessage is empty for failures that Fail builds without a diagnostic, so
            // the result can be just the prefix.
            return "复盘失败: " + resp.DiagnosticMessage;
        }

        /// <summary>
        /// There is no availability check here; ChatAsync still returns a failure when EnableLLM is
        /// off.
        /// </summary>
        public async Task<LLMResponse> InterpretEvolutionAsync(string lotteryType, double prevAccuracy, double currentAccuracy)
        {
            string prompt = $"系统在 [{lotteryType}] 的演化训练中，准确率从 {prevAccuracy:P1} 优化至 {currentAccuracy:P1}。\n" +
                            $"请从算法演进视角，简要解读此次迭代对系统‘认知偏置’可能产生的正面影响。";
            return await _llmService.ChatAsync(prompt, "你是一个 AI 算法演化专家。");
        }

        /// <summary>
        /// [Unified Sync] 将本地准确的逻辑同步至云端并吸收全球精华
        /// </summary>
        public async Task<string> SynchronizeSkillsWithCloudAsync(string lotteryType)
        {
            try
            {
                var apiClient = CP_ChartAnalysis.Data.Services.MobileLotteryApiClient.Instance;
                
                // 1. 上传本地顶级技能
                var localRaw = LLMSkillsManager.GetRawSkillsList();
                // Takes the first three entries in the order GetRawSkillsList returns them.
                // Uploads run one after another, and an exception skips the cloud pull and lands
                // in the catch.
                var itemsToUpload = localRaw.Take(3).ToList();
                foreach (var item in itemsToUpload)
                {
                    await apiClient.PostSkillAsync(lotteryType, item, 0.82);
                }

                // 2. 拉取云端共识并融合
                var cloudSkills = await apiClient.GetGlobalSkillsAsync(lotteryType);
                // A null or empty cloud list is reported as the local store already being current.
                if (cloudSkills != null && cloudSkills.Any())
                {
                    LLMSkillsManager.MergeCloudSkills(cloudSkills);
                    return $"云端同步完成：已吸收 {cloudSkills.Count} 条全球共识法则。";
                }
                return "云端同步完成：当前本地已是最新。";
            }
            catch (Exception ex) { return "同步失败: " + ex.Message; }
        }
    }
}
