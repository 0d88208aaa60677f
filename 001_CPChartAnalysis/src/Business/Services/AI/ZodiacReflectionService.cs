/*
 * Turns the global average hit rate into a reflection result, then uses that result to decide
 * whether one or two top-scoring zodiacs stand out. PerformReflection picks one of three modes,
 * each with a confidence and fixed dimension weights that sum to 1.0. It also sets the decay to
 * 0.82 when the hit rate is below 0.45. IdentifySoulCandidates relies on a prepared result,
 * because it reads the decay and the dead-point list and appends to the action text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// [AI反思服务]
    /// 该服务负责回顾过往预测结果，动态调整生生克博弈参数，
    /// 让系统具备自我修正和反馈学习的能力（类似脑部自检系统）。
    /// </summary>
    public class ZodiacReflectionService
    {
        private static readonly Lazy<ZodiacReflectionService> _lazy = new(() => new ZodiacReflectionService());
        public static ZodiacReflectionService Instance => _lazy.Value;

        private ZodiacReflectionService() { }

        /// <summary>
        /// 执行系统性反思
        /// </summary>
        public ReflectionResult PerformReflection(string lotteryType = "Valrelia")
        {
            var result = new ReflectionResult();

            try 
            {
                // 1. 获取全局准确率统计
                var stats = AccuracyTracker.Instance.GetGlobalStats();
                // The hit rate is compared as a fraction against cut-offs of 0.35, 0.45 and 0.65.
                double hitRate = stats.AverageHitRate;

                // 2. 核心逻辑：反思博弈能级
                if (hitRate < 0.45)
                {
                    // Below 0.45 the decay becomes 0.82; otherwise it keeps ReflectionResult's
                    // initial value. A rate of 0.40 therefore gets 0.82 and still lands in the
                    // Stable branch.
                    result.ConflictEnergyDecay = 0.82;
                }

                // [AI 反思与自愈模式判定]
                if (hitRate < 0.35) 
                {
                    result.GameState = "Recovery";
                    result.DimensionWeights["Probability"] = 0.4;
                    result.DimensionWeights["Omission"] = 0.45;
                    result.DimensionWeights["Heat"] = 0.15;
                    result.SelfHealingAction = "🔮 系统进入「深层自愈」：近期逻辑偏置严重，已启动逻辑死点监控，强制削弱惯性预测。";
                    result.GlobalConfidence = 0.35;
                }
                else if (hitRate > 0.65) 
                {
                    result.GameState = "Momentum";
                    result.DimensionWeights["Probability"] = 0.75;
                    result.DimensionWeights["Omission"] = 0.10;
                    result.DimensionWeights["Heat"] = 0.15;
                    result.SelfHealingAction = "🔥 系统进入「逻辑共鸣」：近期大数法则吻合度极高，已激活动能加速引擎。";
                    result.GlobalConfidence = 0.88;
                }
                else
                {
                    // This branch covers hit rates from 0.35 through 0.65 inclusive.
                    result.GameState = "Stable";
                    result.DimensionWeights["Probability"] = 0.6;
                    result.DimensionWeights["Omission"] = 0.2;
                    result.DimensionWeights["Heat"] = 0.2;
                    result.SelfHealingAction = "⚖️ 系统处于「动态平衡」：各项博弈能级稳定。";
                    result.GlobalConfidence = 0.65;
                }

                // The decay is printed with two decimals, for example "0.82".
                result.Summary = $"复盘了最近 {stats.VerifiedRecords} 期表现，博弈能级：{result.ConflictEnergyDecay:F2}。";
            }
            catch (Exception)
            {
                // Any exception keeps whatever fields were already set and replaces only the
                // action text; Summary is not written on this path.
                result.SelfHealingAction = "⚠️ 核心反思链路重组中。";
            }

            return result;
        }

        /// <summary>
        /// [AI 决策闭环] 灵魂肖识别与独子博弈模式切换
        /// </summary>
        public void IdentifySoulCandidates(ReflectionResult reflection, List<ZodiacThinkTankResult> scoredResults)
        {
            // With fewer than two candidates there is nothing to compare, so the reflection is
            // left unchanged.
            if (scoredResults == null || scoredResults.Count < 2) return;

            // Zodiacs listed as logic dead points are dropped before ranking, which is why the
            // two-candidate check is repeated after filtering.
            var sortedZodiacs = scoredResults
                .Where(r => !reflection.LogicDeadPoints.Contains(r.Zodiac))
                .OrderByDescending(r => r.TotalScore)
                .ToList();

            if (sortedZodiacs.Count < 2) return;

            var top1 = sortedZodiacs[0];
            var top2 = sortedZodiacs[1];

            // [核心优化：AI 决策闭环]
            // 差距阈值：博弈能级越高 (Decay 越低)，要求的独子优势越明显
            double scoreGapThreshold = 6.5 / reflection.ConflictEnergyDecay; 

            // 计算分数差距
            double gap = top1.TotalScore - top2.TotalScore;

            // [AI 逻辑判定] 区分“灵魂肖”与“独胆狙击”
            if (gap >= scoreGapThreshold && top1.TotalScore > 78)
            {
                // 只有当第一名显著高于第二名，且自身基础分较强时，才判定为灵魂肖
                reflection.SoulMode = "Single"; 
                // With decay 0.82 the gap threshold is 6.5 / 0.82 ≈ 7.93. Scores of 80 and 71 (a
                // gap of 9) select this branch and give confidence min(0.95, 0.80 × 0.82) = 0.656.
                reflection.SoulZodiac = top1.Zodiac;
                reflection.SoulConfidence = Math.Min(0.95, (top1.TotalScore / 100.0) * reflection.ConflictEnergyDecay);
                reflection.SelfHealingAction += $" 成功突围：{top1.Zodiac} 以极高博弈优势确立灵魂地位。";
            }
            else if (gap < scoreGapThreshold && top1.TotalScore > 72)
            {
                // 差距很小，进入“狙击模式”：推荐两肖打包，共享灵魂置信度
                reflection.SoulMode = "Duel"; 
                // Duel mode needs only a top score above 72 with a gap under the threshold;
                // confidence is 0.65 × decay, which is 0.533 at a decay of 0.82.
                reflection.SoulZodiac = $"{top1.Zodiac}/{top2.Zodiac}";
                reflection.SoulConfidence = (0.65) * reflection.ConflictEnergyDecay;
                reflection.SelfHealingAction += $" 能量均衡：{top1.Zodiac} 与 {top2.Zodiac} 处于强博弈态势。";
            }
            else
            {
                // Reached when the top score is 78 or less despite a large gap, or 72 or less with
                // a small gap. SoulZodiac is not cleared here.
                reflection.SoulMode = "None";
                reflection.SelfHealingAction += " 逻辑混沌：当前盘面能量过于分散，建议放弃灵魂肖狙击。";
            }

            // 单肖模式下挂钩 SoulCode
            if (!string.IsNullOrEmpty(reflection.SoulZodiac) && reflection.SoulMode == "Single")
            {
                // SoulCode is set only in Single mode; the other modes leave it as it was.
                reflection.SoulCode = "精选";
            }
        }
    }
}
