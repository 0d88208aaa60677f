/*
 * Keeps one set of scoring weights and, on each training call, moves it toward whichever of three
 * preset profiles (Conservative, Aggressive, Default) scores best on recent draws. TrainAsync
 * sorts the history oldest first and scores the 30 newest issues under each profile with
 * EvaluateProfileFit. It then calls EvolveTowards on CurrentWeights with the winner and
 * LearningRate, records the best average score in a capped list, and saves through ConfigService.
 * The weights object is shared with ConfigService.Instance.AIWeights, so saving the config stores
 * it. UpdateWeightsFromCloudAsync swaps that shared object for a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Analysis;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// [AI 10.0] 进化型学习服务 (Evolutionary Learning Service)
    /// 负责后台的权重自动演化与模拟测试
    /// </summary>
    public class EvolutionaryLearningService
    {
        private static Lazy<EvolutionaryLearningService> _instance = new Lazy<EvolutionaryLearningService>(() => new EvolutionaryLearningService());
        public static EvolutionaryLearningService Instance => _instance.Value;

        /// <summary>
        /// The same object as ConfigService.Instance.AIWeights after construction and after a cloud
        /// update.
        /// </summary>
        public ScoringWeights CurrentWeights { get; private set; }
        public event EventHandler TrainingCompleted;
        public int IterationCount { get; private set; } = 0;
        public double LastAverageFitness { get; private set; } = 0;
        public string EvolutionStatus { get; private set; } = "Initializing...";
        public string CurrentFocus { get; private set; } = "平衡探索";
        /// <summary>
        /// Passed as the step to EvolveTowards, read once per training round, and settable at any
        /// time.
        /// </summary>
        public double LearningRate { get; set; } = 0.1; // 进化步长
        /// <summary>
        /// Holds the best per-issue average fitness of each round, oldest first, capped at 100
        /// entries. TrainAsync locks on this list object while updating it.
        /// </summary>
        public List<double> TrainingHistory { get; private set; } = new List<double>(); // 记录平均适应度走势

        private NeuralScoreEngine _scoreEngine = new NeuralScoreEngine();

        private EvolutionaryLearningService()
        {
            // 加载或初始化权重
            CurrentWeights = ConfigService.Instance.AIWeights ?? ScoringWeights.Default;
            // Writes the chosen weights back so the config and this service refer to one object,
            // even when the config had none and Default was used.
            ConfigService.Instance.AIWeights = CurrentWeights;
            _scoreEngine = new NeuralScoreEngine();
            
            EvolutionStatus = "Ready";
        }

        /// <summary>
        /// 执行一次强化学习训练循环 (Reinforcement Learning Loop)
        /// </summary>
        /// <param name="historyData">历史数据（用于回测验证）</param>
        public async Task TrainAsync(List<LotteryIssue> historyData)
        {
            // At least 30 issues are needed because the test set is the 30 newest. With fewer,
            // only the status changes and no iteration is counted.
            if (historyData == null || historyData.Count < 30)
            {
                EvolutionStatus = "Insufficient Data";
                return;
            }
            // 回测只看每期之前的开奖：上下文按开奖时间从旧到新排列（调用方传入的是最新在前）
            historyData = historyData.OrderBy(i => i.DrawTime).ToList();

            EvolutionStatus = "🧬 正在执行 KCG 基因合成 (AI 10.0)...";
            LogHelper.LogInfo("[AI 10.0] 开始 KCG 进化训练循环...");

            // Runs on the thread pool. Any exception inside is logged and turned into an error
            // status, so the returned task does not fault for it. TrainingCompleted is raised from
            // this body, so handlers may run on a pool thread.
            await Task.Run(async () => 
            {
                try 
                {
                    // Counted before any work, so a failed round still increases IterationCount.
                    IterationCount++;
                    
                    // 1. 生成测试集
                    var testSubset = historyData.OrderByDescending(i => i.DrawTime).Take(30).ToList();
                    
                    // 2. 模拟不同哲学流派的表现 (Simulation)
                    double conservativeScore = 0;
                    double aggressiveScore = 0;
                    double balancedScore = 0;

                    foreach (var issue in testSubset)
                    {
                        // Issues whose SpecialCode is not an integer are skipped, but they still
                        // count in the divisor used for avgFitness.
                        if (int.TryParse(issue.SpecialCode, out int target))
                        {
                            // 测试三种哲学的拟合度
                            conservativeScore += EvaluateProfileFit(target, ScoringWeights.Conservative, historyData, issue);
                            aggressiveScore += EvaluateProfileFit(target, ScoringWeights.Aggressive, historyData, issue);
                            balancedScore += EvaluateProfileFit(target, ScoringWeights.Default, historyData, issue);
                        }
                    }

                    // 3. 选拔冠军哲学 (KCG Multi-Gene Converge)
                    ScoringWeights targetWeights = ScoringWeights.Default;
                    // A profile wins only if its score is strictly higher than both others. Any
                    // tie, or all three totals at zero, leaves Default and the balanced focus.
                    string focus = "平衡 KCG";
                    
                    if (conservativeScore + aggressiveScore + balancedScore > 0)
                    {
                        if (conservativeScore > aggressiveScore && conservativeScore > balancedScore)
                        {
                            targetWeights = ScoringWeights.Conservative;
                            focus = "稳健 (Steady)";
                        }
                        else if (aggressiveScore > conservativeScore && aggressiveScore > balancedScore)
                        {
                            targetWeights = ScoringWeights.Aggressive;
                            focus = "激进 (Aggressive)";
                        }
                    }

                    // 4. 执行演化 (Evolution Step)
                    CurrentWeights.EvolveTowards(targetWeights, LearningRate);
                    CurrentFocus = focus;
                    
                    // The best total is divided by the test-set size, floored at 1 so the divisor
                    // is never zero. A best total of 450 over 30 issues gives 15.0.
                    double avgFitness = Math.Max(conservativeScore, Math.Max(aggressiveScore, balancedScore)) / Math.Max(1, testSubset.Count);
                    LastAverageFitness = avgFitness;

                    // Track for chart
                    lock(TrainingHistory) {
                        TrainingHistory.Add(avgFitness);
                        // Drops the oldest entry once 101 are present, keeping the newest 100.
                        if(TrainingHistory.Count > 100) TrainingHistory.RemoveAt(0);
                    }

                    // 5. 持久化进化后的基因
                    await ConfigService.Instance.SaveConfigAsync();
                    
                    EvolutionStatus = $"✨ KCG 合成完成 | 倾向: {focus}";
                    LogHelper.LogInfo($"[AI 10.0] 训练完成. 赢家:{focus}. 得分(稳/激/平): {conservativeScore:F1}/{aggressiveScore:F1}/{balancedScore:F1}");
                    
                    TrainingCompleted?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("[AI 10.0] 训练失败: " + ex.Message);
                    EvolutionStatus = "Evolution Error";
                }
            });
        }

        /// <summary>
        /// 评估某种权重(哲学)对于特定号码的拟合度
        /// </summary>
        private double EvaluateProfileFit(int number, ScoringWeights profile, List<LotteryIssue> context, LotteryIssue currentIssue)
        {
            // Sums points for the target number, scaled by the profile's weights. Frequency: with
            // 2 or more hits in the lookback, a FrequencyWeight above 0.12 earns 15 times the
            // weight and otherwise loses 5 times it; with 0 hits the threshold test flips; exactly
            // 1 hit adds nothing. Example: weight 0.2 with 3 hits adds 3.0.
            double score = 0;
            
            // 1. 冷热偏好 (Frequency Blur)
            int recentHits = 0;
            // The 50 draws before currentIssue (the context is oldest first). If the issue is not
            // found, no entries are scanned.
            int currentIndex = context.IndexOf(currentIssue);
            int examined;
            int lookback = 50;
            // An issue at index 70 scans indices 20 to 69; one at index 10 scans 0 to 9.
            int start = Math.Max(0, currentIndex - lookback);
            
            for(int i = start; i < currentIndex; i++)
            {
                if(int.TryParse(context[i].SpecialCode, out examined) && examined == number) recentHits++;
            }
            
            // 稳健派 (Conservative) 偏好热号，激进派 (Aggressive) 偏好冷号
            if (recentHits >= 2) score += profile.FrequencyWeight > 0.12 ? profile.FrequencyWeight * 15 : -profile.FrequencyWeight * 5; 
            else if (recentHits == 0) score += profile.FrequencyWeight <= 0.12 ? profile.FrequencyWeight * 15 : -profile.FrequencyWeight * 5;

            // 2. 连续性 (Continuity)
            int lastNumber = 0;
            // With no previous issue, or an unparseable code, lastNumber stays 0 because TryParse
            // writes 0 on failure. A gap under 10 then rewards ContinuityWeight, otherwise
            // MomentumWeight; 23 after 17 is a gap of 6.
            if (currentIndex > 0) int.TryParse(context[currentIndex - 1].SpecialCode, out lastNumber);
            
            if (Math.Abs(number - lastNumber) < 10) score += profile.ContinuityWeight * 10;
            else score += profile.MomentumWeight * 10;
            
            // 3. 生肖共振 (Zodiac Resonance)
            try {
                // Lookup exceptions are swallowed so one bad number cannot end the round. The
                // bonus needs both zodiacs equal and non-empty.
                string currentZodiac = ZodiacCalculationService.Instance.RunGetZodiacSync(number.ToString());
                string prevZodiac = ZodiacCalculationService.Instance.RunGetZodiacSync(lastNumber.ToString());
                if (currentZodiac == prevZodiac && !string.IsNullOrEmpty(currentZodiac)) score += profile.ZodiacWeight * 20;
            } catch {}
            
            // 4. 形态拟合 (Arithmetic) - 示例：镜像或倍数
            if (number % 5 == 0 || number % 11 == 0) score += profile.ArithmeticWeight * 10;

            // 基础分，确保所有维度都有最小贡献，防止由于 weight 归零导致的整体模拟得分为 0（供对比）
            score += 10; 

            // The total includes the arithmetic bonus, given once for a multiple of 5 or 11 (22 or
            // 35, and 55 only once), plus the flat 10.
            return score;
        }

        /// <summary>
        /// 获取当前“智力水平”评估 (KCG Status)
        /// </summary>
        public string GetHealthReport()
        {
            // 兼容旧接口，返回格式化的进度
            double healthPercentage = Math.Min(100, Math.Max(0, (LastAverageFitness / 20.0) * 100));
            // Before the first round a fixed message replaces the numbers. Health maps fitness 0
            // to 20 onto 0 to 100%, clamped, so a fitness of 15.0 gives 75%.
            if(IterationCount == 0) return "AI 引擎初始化中...";
            return $"基因健康度: {healthPercentage:F0}% | 迭代次数: {IterationCount} | 适应度: {LastAverageFitness:F1}";
        }

        public async Task UpdateWeightsFromCloudAsync(ScoringWeights newWeights)
        {
            // A null argument is ignored. Otherwise the given object replaces both CurrentWeights
            // and the config entry and is saved; the iteration count and history stay as they are.
            if (newWeights == null) return;
            CurrentWeights = newWeights;
            ConfigService.Instance.AIWeights = newWeights;
            await ConfigService.Instance.SaveConfigAsync();
            LogHelper.LogInfo("[CloudSync] Neural Weights updated from Cloud Profile.");
        }
    }
}
