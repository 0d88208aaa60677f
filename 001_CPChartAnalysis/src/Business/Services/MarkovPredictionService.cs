/*
 * Predicts the next period's zodiacs with a weighted Markov chain. Each pair of consecutive
 * periods adds to a 12×12 table whose row is a zodiac in the earlier period and whose column is
 * one in the period after. Each zodiac in the latest period then votes with its normalized row,
 * the votes are averaged, and up to topN zodiacs with nonzero probability are returned. Period
 * masks come from the analysis service and the row count from the data provider, and the async
 * entry runs the same work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Enums;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 马尔可夫链预测服务 - 高级版
    /// 集成：时间衰减 (Decay) + AI 反馈权重
    /// 遵循：单一职责原则 (SRP)，依赖倒置原则 (DIP)
    /// 实现双协议：Legacy IMarkovPredictionService & IAIPredictionEngine
    /// </summary>
    public class MarkovPredictionService : IMarkovPredictionService, IAIPredictionEngine
    {
        private readonly IZodiacDataProvider _dataProvider;
        private readonly IZodiacAnalysisService _analysisService;

        public MarkovPredictionService(
            IZodiacDataProvider dataProvider,
            IZodiacAnalysisService analysisService)
        {
            _dataProvider = dataProvider;
            _analysisService = analysisService;
        }

        public string EngineId => "MarkovV2_Adaptive";

        public async Task<List<PredictionResult>> PredictAsync(int topN = 3)
        {
            // 在后台线程运行计算密集型任务
            return await Task.Run(() => PredictNextZodiacs(topN));
        }

        public List<PredictionResult> PredictNextZodiacs(int topN = 3)
        {
            if (!_dataProvider.IsDataAvailable()) return new List<PredictionResult>();

            int rowCount = _dataProvider.GetRowCount();
            // At least two periods are needed to form a single transition.
            if (rowCount < 2) return new List<PredictionResult>();

            // 获取 AI 学习到的权重
            double aiWeight = CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem.AISmartLearningService.Instance.GetSourceWeights().TryGetValue("Markov", out var w) ? w : 1.0;

            // 1. 构建转移计数矩阵 (加入时间衰减和 AI 反馈权重)
            double[,] transitionCounts = new double[12, 12];

            // 步骤 A: 统计转移次数 (应用时间衰减和 AI 权重)
            // rowCount 是总期数，i = 0 是最新一期
            for (int i = 1; i < rowCount; i++)
            {
                // 按时间顺序：第 i 期（较早）-> 第 (i-1) 期（较新）
                ZodiacBitmask nextMask = _analysisService.GetPeriodZodiacMask(i);      // 较早期
                ZodiacBitmask prevMask = _analysisService.GetPeriodZodiacMask(i - 1);  // 较新期
                
                // 核心逻辑: 指数衰减
                // Weight = (0.97 ^ i) * AIWeight
                // i 越大（越久远），权重越低。AI 偏好调整全局转移强度。
                double weight = Math.Pow(0.97, (double)i) * aiWeight;

                for (int n = 0; n < 12; n++)
                {
                    if ((nextMask & (ZodiacBitmask)(1 << n)) != 0)
                    {
                        for (int p = 0; p < 12; p++)
                        {
                            if ((prevMask & (ZodiacBitmask)(1 << p)) != 0)
                            {
                                // Here n indexes the earlier period (nextMask) and p the later one
                                // (prevMask), so the entry reads "after n came p". A period with k
                                // zodiacs followed by one with m zodiacs adds k × m entries.
                                transitionCounts[n, p] += weight;
                            }
                        }
                    }
                }
            }

            // 2. 计算预测概率 (V2: 概率投票算法)
            ZodiacBitmask latestMask = _analysisService.GetPeriodZodiacMask(0);
            
            double[] probabilities = new double[12];
            int[] supportCounts = new int[12];
            int activeSourceCount = 0;

            for (int p = 0; p < 12; p++)
            {
                if ((latestMask & (ZodiacBitmask)(1 << p)) != 0)
                {
                    activeSourceCount++;
                    
                    // 计算当前状况下所有可能的 N 的总转移权重
                    double totalRowWeight = 0;
                    // Row p's total is the weight of everything that followed zodiac p, so each
                    // voting row below becomes a distribution that sums to 1.
                    for (int n = 0; n < 12; n++) totalRowWeight += transitionCounts[p, n];

                    if (totalRowWeight > 0)
                    {
                        for (int n = 0; n < 12; n++)
                        {
                            // 每个来源的投票额 = 该条件下该结果的原始概率
                            probabilities[n] += (transitionCounts[p, n] / totalRowWeight);
                            
                            // 支撑次数统计，用于后续加权
                            supportCounts[n] += (int)Math.Max(1, Math.Ceiling(transitionCounts[p, n]));
                        }
                    }
                }
            }

            // 最终归一化
            if (activeSourceCount > 0)
            {
                // Sources whose row total was zero still count in the divisor, which lowers all
                // probabilities without changing their order.
                for (int n = 0; n < 12; n++) probabilities[n] /= activeSourceCount;
            }

            // 3. 结果封装与排序
            var results = new List<PredictionResult>();
            // Names are indexed by bit position, so bit n of a mask maps to names[n].
            string[] names = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
            for (int i = 0; i < 12; i++)
            {
                if (probabilities[i] > 0)
                {
                    results.Add(new PredictionResult
                    {
                        Zodiac = names[i],
                        Probability = probabilities[i],
                        SupportCount = supportCounts[i]
                    });
                }
            }

            // List.Sort is not stable, so zodiacs with equal probability may come back in any
            // order before topN is applied.
            results.Sort((a, b) => b.Probability.CompareTo(a.Probability));
            return results.Take(topN).ToList();
        }
    }
}
