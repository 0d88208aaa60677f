/*
 * Scores each of the twelve zodiacs from a newest-first window of drawn zodiac rows, and returns
 * them sorted by total score. Each row is reduced to a per-zodiac 1/0 occurrence series. From that
 * series come three 0–100 sub-scores: an omission-adjusted chance of appearing within the horizon,
 * the current gap since the last appearance, and an exponentially decayed recent frequency.
 * ZodiacReflectionService supplies the weights that blend the sub-scores and a game state that can
 * damp heat. When the state is not "Stable", it also adds a penalty on a runner-up that clashes
 * with the leader. ComputeFromMainData feeds Compute from the global data container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services.AI;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 生肖“智囊算法”评分器：基于已开奖的生肖（sx1..sx7）做多维度打分。
    /// 
    /// 当前打分维度：
    /// 1) 未来N期出现概率：基于遗漏修正的出现率（baseP 经过 pOmissionAdj 提升）
    /// 2) 遗漏(间隔)分：连续未出现期数（linear）
    /// 3) 近况热度分：指数衰减窗口内的出现频率
    /// 
    /// ZodiacReflectionService 反思动态调整：根据反思结果中的局势状态与维度权重
    /// 动态调整各维度权重，并对与榜首相冲的次席施加博弈惩罚。
    /// </summary>
    public static class ZodiacThinkTankScorer
    {
        /// <summary>
        /// This order is the output order before sorting; OrderByDescending is stable, so zodiacs
        /// with equal scores keep this order.
        /// </summary>
        private static readonly string[] Zodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
        
        /// <summary>
        /// Symmetric clash pairs, consulted only to test whether the top two results clash.
        /// </summary>
        private static readonly Dictionary<string, string> SixConflicts = new()
        {
            { "鼠", "马" }, { "马", "鼠" },
            { "牛", "羊" }, { "羊", "牛" },
            { "虎", "猴" }, { "猴", "虎" },
            { "兔", "鸡" }, { "鸡", "兔" },
            { "龙", "狗" }, { "狗", "龙" },
            { "蛇", "猪" }, { "猪", "蛇" }
        };

        /// <summary>
        /// Row 0 of issuesNewestFirst must be the latest draw, because both the gap count and the
        /// decay weights start at index 0.
        /// </summary>
        public static List<ZodiacThinkTankResult> Compute(
            IReadOnlyList<IReadOnlyList<string>> issuesNewestFirst,
            int horizon = 10)
        {
            issuesNewestFirst ??= Array.Empty<IReadOnlyList<string>>();
            // Non-positive horizons become 10 and larger ones are capped at 60, so 0 → 10 and 100
            // → 60.
            horizon = horizon <= 0 ? 10 : Math.Min(horizon, 60);

            List<ZodiacThinkTankResult> results = new();
            int n = issuesNewestFirst.Count;
            // With no issues every zodiac gets an all-zero placeholder; this also prevents the
            // divisions by n below.
            if (n == 0)
            {
                foreach (string z in Zodiacs)
                {
                    results.Add(EmptyZodiac(z, horizon, n));
                }
                return results;
            }

            // 预先拉平出现序列：occurrencesByZodiac[z][t] = 1/0 (t=0 最新)
            var occurrencesByZodiac = new Dictionary<string, List<int>>(Zodiacs.Length);
            foreach (string z in Zodiacs)
            {
                occurrencesByZodiac[z] = new List<int>(n);
            }

            foreach (var row in issuesNewestFirst)
            {
                // A null row counts as an empty draw; blank entries are dropped and names trimmed,
                // and a zodiac listed twice in one row still counts once.
                HashSet<string> seen = (row ?? Array.Empty<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .ToHashSet();

                foreach (string z in Zodiacs)
                {
                    // Every zodiac gets exactly one entry per row, so all series have length n and
                    // line up with decayWeights.
                    occurrencesByZodiac[z].Add(seen.Contains(z) ? 1 : 0);
                }
            }

            // ===== 参数（可按产品偏好再微调）=====
            // 1) 指数衰减权重（近况热度分）
            const double omissionDecayHalfLifePeriods = 10.0; // 每 10 期相关性下降 e 倍（更符合“近期累计热度”）
            List<double> decayWeights = new(n);
            double decaySum = 0;
            for (int t = 0; t < n; t++)
            {
                // The weight falls by a factor of e every 10 issues: t = 0 → 1.0, t = 10 → about
                // 0.37, t = 20 → about 0.14.
                double w = Math.Exp(-t / omissionDecayHalfLifePeriods);
                decayWeights.Add(w);
                decaySum += w;
            }

            // ===== 反思集成：动态获取演化后的权重矩阵 =====
            var reflection = ZodiacReflectionService.Instance.PerformReflection("Valrelia");

            foreach (string z in Zodiacs)
            {
                var occ = occurrencesByZodiac[z];
                int occurrencesInWindow = occ.Sum();

                // 经验出现率
                double baseP = (double)occurrencesInWindow / n;

                // 遗漏(间隔)
                int currentOmission = 0;
                // Counts leading zeros from the newest issue; a zodiac never seen in the window
                // gets a gap equal to n.
                for (int t = 0; t < occ.Count; t++)
                {
                    if (occ[t] == 1) break;
                    currentOmission++;
                }
                // The gap is normalised by window size, so 4 missed issues in a 20-issue window
                // gives 0.2.
                double currentOmissionNorm = (double)currentOmission / n;

                // 遗漏修正下的“至少出现一次概率”
                double pAdj = baseP * (1 + currentOmissionNorm * 1.25);
                // The cap keeps 1 − pAdj positive, so pHitInHorizon stays below 1 even for heavily
                // boosted zodiacs.
                pAdj = Math.Clamp(pAdj, 0, 0.999);
                // Example: n = 20, 5 hits and a gap of 4 give baseP 0.25, pAdj 0.25 × 1.25 =
                // 0.3125, and over 10 issues 1 − 0.6875^10 ≈ 0.976, so pScore ≈ 97.6.
                double pHitInHorizon = 1 - Math.Pow(1 - pAdj, horizon);

                // 指数衰减加权出现（近况热度分 / 序列规律分）
                double weightedHits = 0;
                for (int t = 0; t < occ.Count; t++)
                {
                    weightedHits += occ[t] * decayWeights[t];
                }
                // Dividing by the sum of all weights keeps weightedP in 0–1; a zodiac present in
                // every row scores 1.
                double weightedP = weightedHits / decaySum;

                // 100 分制封顶
                double omissionScore = Math.Clamp(currentOmissionNorm * 100.0, 0, 100);
                double pScore = (pHitInHorizon) * 100.0;
                double hotness = weightedP * 100.0;

                // ===== 反思集成：运行时动态权重 =====
                double pW = reflection.DimensionWeights.ContainsKey("Probability") ? reflection.DimensionWeights["Probability"] : 0.6;
                double oW = reflection.DimensionWeights.ContainsKey("Omission") ? reflection.DimensionWeights["Omission"] : 0.2;
                double hW = reflection.DimensionWeights.ContainsKey("Heat") ? reflection.DimensionWeights["Heat"] : 0.2;

                // 动量局势下对高热度生肖降低热度权重
                if (reflection.GameState == "Momentum" && weightedP > 0.4)
                {
                    // Applies only in the "Momentum" state and only to zodiacs whose decayed
                    // frequency exceeds 40%; the weights then no longer sum to their previous
                    // total.
                    hW *= 0.7; // 压制情绪化热度
                }

                double totalScore = pScore * pW + omissionScore * oW + hotness * hW;
                // Clamping guards against reflection weights that sum to more than 1.
                totalScore = Math.Clamp(totalScore, 0, 100);

                // 置信度：跟随窗口内出现次数
                double confidence = 0.25 + 0.75 * Math.Min(1.0, occurrencesInWindow / 10.0);
                // Confidence rises from 0.25 with no hits to 1.0 at 10 or more hits in the window;
                // 5 hits give 0.625.
                confidence = Math.Clamp(confidence, 0, 1);

                // The recommendation level is taken from the unrounded score here and is not
                // recomputed if the clash penalty later lowers TotalScore.
                results.Add(new ZodiacThinkTankResult
                {
                    Zodiac = z,
                    TotalScore = Math.Round(totalScore, 1),
                    Confidence = Math.Round(confidence, 2),
                    RecommendationLevel = totalScore >= 85 ? "强力" : (totalScore >= 70 ? "推荐" : "普通"),
                    Description =
                        $"【{reflection.SelfHealingAction}】 {z} 未来{horizon}期内预测概率 {pHitInHorizon:P1}。" +
                        $"当前遗漏 {currentOmission} 期。基于反思矩阵，建议权重：概率({pW:F2}), 遗漏({oW:F2})。",
                    Contributions = new List<ZodiacThinkTankContribution>
                    {
                        new ZodiacThinkTankContribution
                        {
                            AlgorithmName = "未来N期概率",
                            Score = Math.Round(pScore, 1),
                            Insight = $"经验出现率 baseP={baseP:P1}，遗漏修正 pAdj={pAdj:P1}；至少出现一次≈{pHitInHorizon:P1}"
                        },
                        new ZodiacThinkTankContribution
                        {
                            AlgorithmName = "遗漏(间隔)",
                            Score = Math.Round(omissionScore, 1),
                            Insight = $"从最新开始连续未出现 {currentOmission} 期（占窗口 {n} 期）"
                        },
                        new ZodiacThinkTankContribution
                        {
                            AlgorithmName = "近况热度",
                            Score = Math.Round(hotness, 1),
                            Insight = $"加权出现率≈{weightedP:P0}（近期权重更高）"
                        }
                    }
                });
            }

            // Sorted by the rounded TotalScore so the clash check below compares the actual leader
            // and runner-up.
            var ranked = results.OrderByDescending(r => r.TotalScore).ToList();

            // ===== 博弈智囊：处理对抗与冲突 =====
            if (reflection.GameState != "Stable" && ranked.Count >= 2)
            {
                // Only the second-ranked entry is examined; clashes further down the ranking are
                // not penalised.
                var first = ranked[0];
                var avg = ranked[1]; // 次席若与榜首相冲，则对次席施加惩罚
                if (SixConflicts.ContainsKey(first.Zodiac) && SixConflicts[first.Zodiac] == avg.Zodiac)
                {
                    // Scales the already-rounded score by 0.85 without re-rounding; for example
                    // 80.0 becomes 68.0.
                    avg.TotalScore *= 0.85; // 博弈惩罚
                    avg.Description = $"【博弈对抗】受与{first.Zodiac}的能量冲突抑制，系统建议优先关注主选位。 " + avg.Description;
                }
            }

            // Sorting again is needed because the penalty can push the runner-up below entries
            // that were ranked lower.
            return ranked.OrderByDescending(r => r.TotalScore).ToList();
        }

        /// <summary>
        /// Compute calls this only when the window is empty, so windowSize is always 0 there and
        /// the insight reads as no historical samples.
        /// </summary>
        private static ZodiacThinkTankResult EmptyZodiac(string zodiac, int horizon, int windowSize)
        {
            return new ZodiacThinkTankResult
            {
                Zodiac = zodiac,
                TotalScore = 0,
                Confidence = 0,
                RecommendationLevel = "普通",
                Description = $"{zodiac} 在当前数据窗口内无可用样本，无法估计未来{horizon}期出现概率。",
                Contributions = new List<ZodiacThinkTankContribution>
                {
                    new ZodiacThinkTankContribution { AlgorithmName = "未来N期概率", Score = 0, Insight = windowSize == 0 ? "无历史样本" : "无样本" },
                    new ZodiacThinkTankContribution { AlgorithmName = "遗漏(间隔)", Score = 0, Insight = windowSize == 0 ? "无历史样本" : "无样本" },
                    new ZodiacThinkTankContribution { AlgorithmName = "近况热度", Score = 0, Insight = windowSize == 0 ? "无历史样本" : "无样本" }
                }
            };
        }

        public static List<ZodiacThinkTankResult> ComputeFromMainData(int horizon = 10, int maxIssues = 50)
        {
            // Up to maxIssues rows are taken from the data container, and Compute treats the first
            // row as the newest issue.
            var issues = Data.GlobalDataManager.DataContainer.SnapshotRecentZodiacRows(maxIssues);
            if (issues.Count == 0)
            {
                return Compute(Array.Empty<IReadOnlyList<string>>(), horizon);
            }

            return Compute(issues, horizon);
        }
    }
}
