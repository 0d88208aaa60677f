/*
 * Predicts which zodiacs will appear next by counting how each zodiac moved between the first
 * seven positions of consecutive draws. PredictByTrajectory walks up to 100 recent rows, where row
 * 0 is the latest, and fills a per-zodiac position-to-position count table from
 * GetZodiacPositions. It then scores every zodiac present in row 0 by its strongest recorded move
 * out of its current position. PredictAsync runs this on the thread pool to meet the
 * IAIPredictionEngine contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Helpers;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 轨迹演变预测引擎 - 核心算法
    /// 
    /// 核心思想：
    /// - 分析每个生肖/数字的"出现→消失→再出现"的时间模式
    /// - 计算位置迁移概率：号码在位置 A[i] 出现后，去位置 A[i-1] 的概率
    /// - 找出最优转移路径，预测下一期可能出现的生肖
    /// 
    /// 传奇玩家真实案例：
    /// "检查到虎在A01的时候，虎往后是向A02发展，朝A03移动，A07处有虎和马。
    ///  下来再检查到上一个开奖是虎马在A01处，那虎又往前挪动。"
    /// → 这正是轨迹演变法！
    /// </summary>
    public class TrajectoryPredictionEngine : IAIPredictionEngine
    {
        private readonly IZodiacDataProvider _dataProvider;
        private readonly IZodiacAnalysisService _analysisService;

        public TrajectoryPredictionEngine(
            IZodiacDataProvider dataProvider,
            IZodiacAnalysisService analysisService)
        {
            _dataProvider = dataProvider;
            _analysisService = analysisService;
        }

        public string EngineId => "Trajectory_Motion";

        public async Task<List<PredictionResult>> PredictAsync(int topN = 3)
        {
            return await Task.Run(() =>
            {
                return PredictByTrajectory(topN);
            });
        }

        /// <summary>
        /// 轨迹演变预测算法
        /// </summary>
        private List<PredictionResult> PredictByTrajectory(int topN)
        {
            if (!_dataProvider.IsDataAvailable())
            {
                return new List<PredictionResult>();
            }

            int totalRows = _dataProvider.GetRowCount();
            // No data, or fewer than five rows, gives an empty list rather than an error.
            if (totalRows < 5)
            {
                return new List<PredictionResult>();
            }

            // 轨迹转移矩阵：记录生肖位置转移概率
            // transitionMatrix[zodiac][posFrom][posTo] = 转移次数
            var transitionMatrix = new double[12, 7, 7];

            // 分析最近期数的轨迹模式（最近 100 期）
            int analysisWindow = Math.Min(100, totalRows);
            
            // Each pass pairs row i with the newer row i-1, so a 100-row window yields 99
            // transitions. A zodiac found at two positions in both rows adds all four pairings.
            for (int i = 1; i < analysisWindow; i++)
            {
                var prevPositions = GetZodiacPositions(i);      // 第 i 期的生肖分布
                var currPositions = GetZodiacPositions(i - 1);  // 第 i-1 期的生肖分布

                // 统计每个生肖在相邻期之间的位置转移
                foreach (var prev in prevPositions)
                {
                    foreach (var curr in currPositions)
                    {
                        if (prev.zodiacIndex == curr.zodiacIndex)
                        {
                            // 同一个生肖，记录位置转移
                            transitionMatrix[prev.zodiacIndex, prev.position, curr.position]++;
                        }
                    }
                }
            }

            // 预测下一期（第 0 期）每个生肖的最佳位置
            var currentLayout = GetZodiacPositions(0);
            var predictions = new Dictionary<string, (double score, string reason)>();

            // Names are looked up by the index ZodiacBitmaskHelper.GetZodiacIndex returns, so both
            // must use the same order. An index of 12 or more would fall outside this array and
            // the matrix.
            string[] zodiacNames = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };

            foreach (var current in currentLayout)
            {
                // 查看该生肖在当前位置的转移历史
                for (int targetPos = 0; targetPos < 7; targetPos++)
                {
                    double transitionScore = transitionMatrix[current.zodiacIndex, current.position, targetPos];

                    // Targets never seen are skipped. A zodiac with no history from its current
                    // position therefore produces no prediction, and fewer than topN results can
                    // come back.
                    if (transitionScore > 0)
                    {
                        string zodiacName = zodiacNames[current.zodiacIndex];
                        // Counts are divided by a fixed 20 rather than by the row's total. For
                        // example, 6 moves from position 1 to 2 score 0.3, and 20 or more reach
                        // 1.0.
                        double probability = transitionScore / 20.0;

                        // Each zodiac keeps only its highest-scoring target, and the reason names
                        // that move with 1-based positions.
                        if (!predictions.ContainsKey(zodiacName) || probability > predictions[zodiacName].score)
                        {
                            predictions[zodiacName] = (
                                probability,
                                $"检测到从位置 {current.position + 1} 向 {targetPos + 1} 的轨迹惯性"
                            );
                        }
                    }
                }
            }

            // 转换为预测结果
            var results = predictions
                .Select(kvp => new PredictionResult
                {
                    Zodiac = kvp.Key,
                    Probability = Math.Clamp(kvp.Value.score, 0, 1),
                    SupportCount = (int)(kvp.Value.score * 100),
                    Reasoning = kvp.Value.reason
                })
                .OrderByDescending(r => r.Probability)
                .Take(topN)
                .ToList();

            // Probability is clamped but SupportCount uses the raw score, so 30 counts give a
            // Probability of 1 and a SupportCount of 150.
            return results;
        }

        /// <summary>
        /// 获取指定期的生肖位置分布
        /// </summary>
        private List<(int zodiacIndex, int position)> GetZodiacPositions(int rowIndex)
        {
            var result = new List<(int, int)>();
            var periodZodiacs = _analysisService.GetPeriodZodiacs(rowIndex);

            // Only the first seven entries are read, matching the matrix's seven positions.
            for (int pos = 0; pos < periodZodiacs.Count && pos < 7; pos++)
            {
                var zodiacIdx = ZodiacBitmaskHelper.GetZodiacIndex(periodZodiacs[pos]);
                // Unrecognized names are skipped but keep their slot, so each position still
                // matches the original list.
                if (zodiacIdx >= 0)
                {
                    result.Add((zodiacIdx, pos));
                }
            }

            return result;
        }
    }
}
