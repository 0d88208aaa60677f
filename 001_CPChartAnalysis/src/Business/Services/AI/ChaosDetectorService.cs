/*
 * Scores how much the zodiac bitmask changes between consecutive draws, scaling the mean absolute
 * step into a 0–1 level. It also compares that level with a fixed threshold to decide on safety
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 混沌检测服务：计算序列熵以识别市场波动模式。
    /// </summary>
    public class ChaosDetectorService
    {
        private const double ChaosThreshold = 0.85;

        /// <summary>
        /// 计算序列熵分数（0.0 表示平稳，1.0 表示高度混沌）
        /// </summary>
        public double CalculateChaosLevel(List<LotteryResultModel> history)
        {
            // A null list or one with fewer than 20 draws gets the neutral score 0.5.
            if (history == null || history.Count < 20) return 0.5;

            // 基于生肖位掩码序列计算简化的熵沉
            var sequence = history.Take(50).Select(h => (double)h.ZodiacBitmask).ToList();

            // 采用相邻差值均值近似序列熵
            double entropy = CalculateSequenceEntropy(sequence);

            // 归一化至 0.0 - 1.0 之间
            return Math.Clamp(entropy, 0, 1.0);
        }

        private double CalculateSequenceEntropy(List<double> seq)
        {
            // The sum is divided by the count, not by the number of steps. For 50 values whose
            // steps sum to 40960, the score is 40960/50/4096×2.5 = 0.5, which is below the 0.85
            // safety threshold.
            double totalDiff = 0;
            for (int i = 1; i < seq.Count; i++)
            {
                totalDiff += Math.Abs(seq[i] - seq[i - 1]);
            }
            // 简化的熵沉算法
            return (totalDiff / seq.Count / 4096.0) * 2.5;
        }

        /// <summary>
        /// 判定是否应启动"保守模式"
        /// </summary>
        public bool IsInSafetyMode(double chaosLevel) => chaosLevel >= ChaosThreshold;
    }
}
