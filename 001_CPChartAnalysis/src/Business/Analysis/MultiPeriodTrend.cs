/*
 * Computes, once at construction, three trend figures over a list of issues: the least-squares
 * slope of each issue's Sum, the least-squares slope of each issue's Range, and the mean of every
 * gap across all issues. The figures are not recomputed later, so reassigning or editing Periods
 * afterwards leaves them stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Analysis;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 多周期趋势（10期）
    /// </summary>
    public class MultiPeriodTrend
    {
        /// <summary>
        /// 周期列表（最近10期）
        /// </summary>
        public List<SevenBallIssue> Periods { get; set; } = new List<SevenBallIssue>();

        /// <summary>
        /// 和值趋势
        /// </summary>
        public double SumTrend { get; set; }

        /// <summary>
        /// 极差趋势
        /// </summary>
        public double RangeTrend { get; set; }

        /// <summary>
        /// 平均间距
        /// </summary>
        public double AvgGap { get; set; }

        public MultiPeriodTrend(List<SevenBallIssue> periods)
        {
            // A null list becomes an empty one, so the similarity code can read Periods.Count
            // without a null check.
            Periods = periods ?? new List<SevenBallIssue>();
            CalculateTrends();
        }

        /// <summary>
        /// 计算趋势
        /// </summary>
        private void CalculateTrends()
        {
            // With zero or one period there is no slope, so all three figures keep their default
            // of 0.
            if (Periods == null || Periods.Count < 2)
                return;

            // 和值趋势(线性回归)
            double[] sums = Periods.Select(p => (double)p.Sum).ToArray();
            SumTrend = CalculateLinearTrend(sums);

            // 极差趋势
            double[] ranges = Periods.Select(p => (double)p.Range).ToArray();
            RangeTrend = CalculateLinearTrend(ranges);

            // 平均间距
            int[] allGaps = Periods.SelectMany(p => p.Gaps).ToArray();
            // If no period has any gaps, Average would throw on the empty array, so 0 is used
            // instead.
            AvgGap = allGaps.Length > 0 ? allGaps.Average() : 0;
        }

        /// <summary>
        /// 计算线性趋势(线性回归斜率)
        /// </summary>
        private double CalculateLinearTrend(double[] values)
        {
            int n = values.Length;
            if (n < 2)
                return 0;

            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            
            for (int i = 0; i < n; i++)
            {
                sumX += i;
                sumY += values[i];
                sumXY += i * values[i];
                sumX2 += i * i;
            }

            // Ordinary least-squares slope with x = 0..n-1, in units per issue. For example, sums
            // [100,110,120] give sumX=3, sumY=330, sumXY=350, sumX2=5, so slope =
            // (1050-990)/(15-9) = 10. For n >= 2 the denominator equals n²(n²-1)/12, which is
            // positive.
            double slope = (n * sumXY - sumX * sumY) / (n * sumX2 - sumX * sumX);
            
            return slope;
        }
    }
}
