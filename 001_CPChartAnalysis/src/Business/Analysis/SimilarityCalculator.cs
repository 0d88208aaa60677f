/*
 * Scores how alike two MultiPeriodTrend objects are, as a value from 0 to 1. The score is a
 * weighted sum of four parts: closeness of the sum slopes (0.4), closeness of the last period's
 * gap lists (0.3), closeness of the range slopes (0.2), and matching big and odd counts in the
 * last period (0.1). Each part is scaled to 0..1 before it is weighted. The file also declares
 * plain result holders for predictions, alternatives and historical matches; nothing in this file
 * fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Analysis;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 多周期趋势相似度计算器
    /// </summary>
    public class SimilarityCalculator
    {
        /// <summary>
        /// 计算两个多周期趋势的相似度
        /// </summary>
        public double Calculate(MultiPeriodTrend t1, MultiPeriodTrend t2)
        {
            if (t1 == null || t2 == null)
                return 0;

            double similarity = 0;

            // 1. 和值趋势相似度（40%）
            // 趋势方向一致性
            double sumTrendDiff = Math.Abs(t1.SumTrend - t2.SumTrend);
            // A slope difference of 0 scores 1, and 10 or more scores 0. For example, a difference
            // of 2.5 gives 1-0.25 = 0.75, which contributes 0.75*0.4 = 0.3.
            similarity += Math.Max(0, 1 - (sumTrendDiff / 10)) * 0.4;

            // 2. 间距趋势相似度（30%）
            // 间距变化一致性
            similarity += CompareGapPatterns(t1, t2) * 0.3;

            // 3. 极差趋势相似度（20%）
            // 极差变化一致性
            double rangeTrendDiff = Math.Abs(t1.RangeTrend - t2.RangeTrend);
            // Same shape as the sum part, but the cutoff is 5. A range slope difference of 2 gives
            // 1-0.4 = 0.6, which contributes 0.12.
            similarity += Math.Max(0, 1 - (rangeTrendDiff / 5)) * 0.2;

            // 4. 分布相似度（10%）
            // 最近一期的分布
            similarity += CompareDistribution(t1, t2) * 0.1;

            // The four weights add up to 1 and each part is at most 1, so this clamp only guards
            // the bounds.
            return Math.Max(0, Math.Min(1, similarity));
        }

        /// <summary>
        /// 比较间距趋势模式
        /// </summary>
        private double CompareGapPatterns(MultiPeriodTrend t1, MultiPeriodTrend t2)
        {
            // Only the most recent period of each trend is compared. An empty trend scores 0 for
            // this part.
            if (t1.Periods.Count == 0 || t2.Periods.Count == 0)
                return 0;

            var lastPeriod1 = t1.Periods.Last();
            var lastPeriod2 = t2.Periods.Last();

            int[] gaps1 = lastPeriod1.Gaps;
            int[] gaps2 = lastPeriod2.Gaps;

            // Gap lists of different lengths are treated as fully dissimilar rather than partly
            // compared.
            if (gaps1.Length != gaps2.Length)
                return 0;

            double totalDiff = 0;
            for (int i = 0; i < gaps1.Length; i++)
            {
                totalDiff += Math.Abs(gaps1[i] - gaps2[i]);
            }
            // Uses the mean absolute difference per gap position, where a mean of 10 or more
            // scores 0. For example, [3,5] against [5,2] gives (2+3)/2 = 2.5, which scores 0.75.
            double avgDiff = totalDiff / gaps1.Length;

            return Math.Max(0, 1 - (avgDiff / 10));
        }

        /// <summary>
        /// 比较分布特征
        /// </summary>
        private double CompareDistribution(MultiPeriodTrend t1, MultiPeriodTrend t2)
        {
            if (t1.Periods.Count == 0 || t2.Periods.Count == 0)
                return 0;

            var lastPeriod1 = t1.Periods.Last();
            var lastPeriod2 = t2.Periods.Last();

            double similarity = 0;

            // 大小比
            if (lastPeriod1.BigCount == lastPeriod2.BigCount)
                similarity += 0.5;

            // 单双比
            if (lastPeriod1.OddCount == lastPeriod2.OddCount)
                similarity += 0.5;

            // The result is 0, 0.5 or 1, depending on whether the big count and the odd count of
            // the two last periods are equal.
            return similarity;
        }
    }

    /// <summary>
    /// 预测结果
    /// </summary>
    public class PredictionResult
    {
        /// <summary>
        /// 推荐号码
        /// </summary>
        public int RecommendedCode { get; set; }

        /// <summary>
        /// 置信度（0-1）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 备选号码列表
        /// </summary>
        public List<AlternativeCode> Alternatives { get; set; } = new List<AlternativeCode>();

        /// <summary>
        /// 历史匹配记录
        /// </summary>
        public List<HistoricalMatch> Matches { get; set; } = new List<HistoricalMatch>();

        /// <summary>
        /// 推荐理由
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// 备选号码
    /// </summary>
    public class AlternativeCode
    {
        public int Code { get; set; }
        public double Probability { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// 历史匹配
    /// </summary>
    public class HistoricalMatch
    {
        public string IssueNumber { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        public int[] Balls { get; set; } = Array.Empty<int>();
        public double Similarity { get; set; }
        public int NextSpecialCode { get; set; }
    }
}
