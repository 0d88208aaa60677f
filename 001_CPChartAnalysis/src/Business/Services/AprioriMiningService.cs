/*
 * Mines one-to-one zodiac association rules from every stored period and uses them to predict the
 * next period. MineTopRules counts how often each zodiac bit is set and how often each ordered
 * pair is set together, then turns those counts into confidence and support values for each rule.
 * PredictByAssociation reads the zodiacs of period 0, which it treats as the latest, keeps rules
 * whose antecedent is among them, and ranks each consequent by its best rule confidence.
 * PredictAsync exposes this through the engine interface by running the synchronous work on the
 * thread pool.
 */
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// Apriori关联规则挖掘服务实现
    /// </summary>
    public class AprioriMiningService : IAprioriMiningService, IAIPredictionEngine
    {
        private readonly IZodiacDataProvider _dataProvider;
        private readonly IZodiacAnalysisService _analysisService;
        
        public AprioriMiningService(
            IZodiacDataProvider dataProvider,
            IZodiacAnalysisService analysisService)
        {
            _dataProvider = dataProvider;
            _analysisService = analysisService;
        }

        /// <summary>
        /// IAIPredictionEngine接口实现
        /// </summary>
        public string EngineId => "Apriori_Association";

        /// <summary>
        /// 异步预测下一期（IAIPredictionEngine接口实现）
        /// </summary>
        public async System.Threading.Tasks.Task<List<PredictionResult>> PredictAsync(int topN = 3)
        {
            // Task.Run moves the full scan of all periods off the calling thread.
            return await System.Threading.Tasks.Task.Run(() => PredictByAssociation(topN));
        }

        /// <summary>
        /// 基于关联规则预测
        /// </summary>
        private List<PredictionResult> PredictByAssociation(int topN)
        {
            if (!_dataProvider.IsDataAvailable())
            {
                return new List<PredictionResult>();
            }

            // 获取最新一期的生肖
            var latestZodiacMask = (ushort)_analysisService.GetPeriodZodiacMask(0);
            var zodiacs = new[] {"鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪"};
            
            var currentZodiacs = new List<string>();
            for (int z = 0; z < 12; z++)
            {
                if ((latestZodiacMask & (1 << z)) != 0)
                {
                    currentZodiacs.Add(zodiacs[z]);
                }
            }

            // 挖掘规则
            var rules = MineTopRules(minConfidence: 0.3, topN: 50);
            
            // 基于当前生肖查找关联规则
            var predictions = new Dictionary<string, (double confidence, string reasoning)>();
            
            foreach (var rule in rules)
            {
                // 如果规则前件与当前生肖匹配
                if (rule.Antecedent.Any(a => currentZodiacs.Contains(a)))
                {
                    foreach (var consequent in rule.Consequent)
                    {
                        // Rules arrive sorted by descending confidence, so the first rule that
                        // names a consequent already holds its highest confidence, and the strict
                        // comparison keeps that entry on ties.
                        if (predictions.ContainsKey(consequent))
                        {
                            // 更新为更高置信度
                            if (rule.Confidence > predictions[consequent].confidence)
                            {
                                predictions[consequent] = (rule.Confidence, 
                                    $"与{rule.Antecedent.First()}具有{rule.Confidence:P0}关联度");
                            }
                        }
                        else
                        {
                            predictions[consequent] = (rule.Confidence, 
                                $"与{rule.Antecedent.First()}具有{rule.Confidence:P0}关联度");
                        }
                    }
                }
            }

            // 转换为PredictionResult并返回topN
            return predictions
                .Select(kvp => new PredictionResult
                {
                    Zodiac = kvp.Key,
                    Probability = kvp.Value.confidence,
                    SupportCount = (int)(kvp.Value.confidence * 100),
                    Reasoning = kvp.Value.reasoning
                })
                .OrderByDescending(r => r.Probability)
                .Take(topN)
                .ToList();
        }

        public List<AprioriRule> MineTopRules(double minConfidence = 0.35, int topN = 5)
        {
            if (!_dataProvider.IsDataAvailable())
            {
                return new List<AprioriRule>();
            }

            var totalPeriods = _dataProvider.GetRowCount();
            if (totalPeriods == 0)
            {
                return new List<AprioriRule>();
            }

            // itemCount[i] counts periods where zodiac i appears; pairCount[i, j] counts periods
            // where both i and j appear, so the matrix is symmetric and its diagonal stays zero.
            var itemCount = new int[12];
            var pairCount = new int[12, 12];

            for (int p = 0; p < totalPeriods; p++)
            {
                var zodiacMask = (ushort)_analysisService.GetPeriodZodiacMask(p);
                
                for (int i = 0; i < 12; i++)
                {
                    if ((zodiacMask & (1 << i)) != 0)
                    {
                        itemCount[i]++;
                        
                        for (int j = 0; j < 12; j++)
                        {
                            if (i != j && (zodiacMask & (1 << j)) != 0)
                            {
                                pairCount[i, j]++;
                            }
                        }
                    }
                }
            }

            // 生成规则
            var zodiacs = new[] {"鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪"};
            var rules = new List<AprioriRule>();

            for (int i = 0; i < 12; i++)
            {
                // Skipping absent zodiacs avoids dividing by a zero count below.
                if (itemCount[i] == 0) continue;
                
                for (int j = 0; j < 12; j++)
                {
                    if (i == j) continue;

                    // Confidence is the share of periods with zodiac i that also have j. Example:
                    // 100 periods, i in 20, i and j together in 8, gives confidence 0.4 and
                    // support 0.08.
                    double confidence = (double)pairCount[i, j] / itemCount[i];
                    
                    if (confidence >= minConfidence)
                    {
                        rules.Add(new AprioriRule
                        {
                            Antecedent = new List<string> { zodiacs[i] },
                            Consequent = new List<string> { zodiacs[j] },
                            Confidence = confidence,
                            Support = (double)pairCount[i, j] / totalPeriods
                        });
                    }
                }
            }

            // OrderByDescending is stable, so equal confidences keep their i-then-j order before
            // Take cuts to topN.
            return rules
                .OrderByDescending(r => r.Confidence)
                .Take(topN)
                .ToList();
        }
    }
}
