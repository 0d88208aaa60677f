/*
 * Asks every injected engine for predictions concurrently and weights each result by the learner's
 * per-source weight. It then merges the results by zodiac into one ranked list of at most topN
 * entries. An engine that throws adds an empty list instead of failing the whole call. Scores add
 * up per zodiac, and each repeat supporter adds extra weight. Totals are divided by the largest
 * total, so the leading zodiac always reports probability 1.0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// AI 集成引擎服务 - 汇总多个 Agent 的预测并投票
    /// </summary>
    public class AIEnsembleService
    {
        private readonly IEnumerable<IAIPredictionEngine> _engines;
        private readonly ISmartLearner _learner;

        public AIEnsembleService(
            IEnumerable<IAIPredictionEngine> engines, 
            ISmartLearner learner)
        {
            _engines = engines ?? throw new System.ArgumentNullException(nameof(engines));
            _learner = learner ?? throw new System.ArgumentNullException(nameof(learner));
        }

        /// <summary>
        /// 获取多引擎共识预测 - 已注入本地 LLM 技能影响 (v10.5.7)
        /// </summary>
        public async Task<List<PredictionResult>> GetConsensusPredictionsAsync(int topN = 3)
        {
            // 1. 并行运行所有引擎
            var tasks = _engines.Select(async e => {
                try {
                    // Each engine is asked for 10 candidates whatever topN is, so trimming happens
                    // only after the merge.
                    var res = await e.PredictAsync(10); // 引擎自主选取 10 候选
                    return (EngineId: e.EngineId, Result: res);
                } catch {
                    // The catch swallows any engine failure; that engine still takes part, but
                    // contributes nothing to the vote.
                    return (EngineId: e.EngineId, Result: new List<PredictionResult>());
                }
            });
            
            // Task.WhenAll returns results in the same order as the engines were enumerated, so
            // merge order and reasoning order follow engine order.
            var allRuns = await Task.WhenAll(tasks);
            
            // 2. 获取动态源权重
            var weights = _learner.GetSourceWeights();

            // [v10.5.7] 获取本地技能权重
            var skills = LLMSkillsManager.LoadSkills() ?? "";
            bool hasSkills = !string.IsNullOrEmpty(skills);
            
            // 3. 聚合投票逻辑
            var consensus = new Dictionary<string, (double Score, int Count, List<string> SourceReasonings)>();
            
            foreach (var run in allRuns)
            {
                var engineId = run.EngineId;
                var res = run.Result;
                // An engine id missing from the learner's weights counts at the neutral weight
                // 1.0.
                double engineWeight = weights.TryGetValue(engineId, out var w) ? w : 1.0;
                
                // 如果该源命中率极低 (< 0.2)，在集成时大幅惩罚
                if (engineWeight < 0.2) engineWeight *= 0.5; 

                foreach (var pred in res)
                {
                    // Predictions without a zodiac cannot be keyed and are dropped.
                    if (string.IsNullOrEmpty(pred.Zodiac)) continue;
                    
                    // For example, prob 0.6 at weight 1.0 gives 0.6. A source at weight 0.15 is
                    // first halved to 0.075, so prob 0.8 gives 0.06.
                    double finalScore = pred.Probability * engineWeight;

                    // [v10.5.7] 如果属性出现在激活的本地策略森林中，给予集成增幅
                    if (hasSkills && skills.Contains(pred.Zodiac))
                    {
                        // The skill check is a plain substring search over the whole skills text,
                        // not a lookup in a parsed list.
                        finalScore *= 1.15; // +15% 技能增幅
                    }
                    
                    if (consensus.ContainsKey(pred.Zodiac))
                    {
                        var existing = consensus[pred.Zodiac];
                        // Every sighting after the first is scaled by 1.3. Continuing the example,
                        // 0.6 + 0.06 × 1.3 = 0.678.
                        existing.Score += finalScore * 1.3; 
                        existing.Count += 1;
                        if (!string.IsNullOrEmpty(pred.Reasoning)) {
                            existing.SourceReasonings.Add($"{engineId}:{pred.Reasoning}");
                        }
                        // The tuple is a value copy, so the updated score, count and reasoning
                        // must be written back or they are lost.
                        consensus[pred.Zodiac] = existing;
                    }
                    else
                    {
                        // The first sighting stores the score without the 1.3 factor. When the
                        // engine gives no reasoning, a fallback note tagged with the engine id is
                        // stored.
                        consensus[pred.Zodiac] = (
                            finalScore, 
                            1, 
                            new List<string> { !string.IsNullOrEmpty(pred.Reasoning) ? $"{engineId}:{pred.Reasoning}" : $"{engineId}命中规律" }
                        );
                    }
                }
            }

            // Totals of 0.678 and 0.339 become 1.0 and 0.5. The 1.0 fallback only avoids dividing
            // by zero when nothing was merged. The later clamp keeps every output at least 0.01.
            double maxScore = consensus.Any() ? consensus.Values.Max(v => v.Score) : 1.0;
            
            // 4. 转化为结果
            return consensus
                .Select(kvp => new PredictionResult
                {
                    Zodiac = kvp.Key,
                    Probability = System.Math.Clamp(kvp.Value.Score / maxScore, 0.01, 1.0),
                    SupportCount = kvp.Value.Count,
                    Reasoning = string.Join(" | ", kvp.Value.SourceReasonings.Take(2))
                })
                .OrderByDescending(r => r.Probability)
                .Take(topN)
                .ToList();
        }
    }
}
