/*
 * Adjusts one source's weight in a name-to-weight map after a hit or a miss, raising it 15% or
 * cutting it 18%, then keeping it within 0.5 to 1.5.
 */
using System;
using System.Collections.Generic;
using CP_ChartAnalysis.Business.Analysis;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>
    /// 本地学习优化器 (基于动量法)
    /// 不依赖任何云端数据，仅通过历史命中反馈归纳权重偏移。
    /// </summary>
    public class LocalMomentumOptimizer
    {
        private const double MOMENTUM_FACTOR = 0.15; // 动量系数，控制学习激进度
        private const double DEVIATION_LIMIT = 0.5;  // 权重偏离上限 [0.5, 1.5]
        
        public void ApplyMomentumUpdate(Dictionary<string, double> currentWeights, string sourceName, bool isHit)
        {
            // A null map or an unknown source leaves everything unchanged; no key is added.
            if (currentWeights == null || !currentWeights.ContainsKey(sourceName)) return;
            
            double oldW = currentWeights[sourceName];

            // 完美匹配奖赏 vs 偏离惩罚
            double delta = isHit ? MOMENTUM_FACTOR : -0.18;
            
            // For a weight of 1.0, a hit gives 1.15 and a miss 0.82. A hit at 1.4 gives 1.61,
            // which is clamped to 1.5.
            double newW = oldW * (1.0 + delta);
            
            // 边界裁剪
            newW = Math.Clamp(newW, 1.0 - DEVIATION_LIMIT, 1.0 + DEVIATION_LIMIT);
            currentWeights[sourceName] = Math.Round(newW, 4);
        }
    }
}
