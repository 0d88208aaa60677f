/*
 * Holds the outcome for one tail candidate and renders its recent hit history as a row of stars.
 */
using CP_ChartAnalysis.Business.Models;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 尾数模式分析结果
    /// </summary>
    public class TailPatternResult
    {
        public string Tail { get; set; } = string.Empty;
        public double Score { get; set; }
        public double HistoricalHitRate { get; set; }
        public string PatternDescription { get; set; } = string.Empty;
        public List<bool> RecentHits { get; set; } = new();

        /// <summary>
        /// 返回最近命中情况的星号表示
        /// </summary>
        public string GetHitStars()
        {
            // Null or empty history renders as an empty string. Otherwise there is one character
            // per entry in list order, filled for a hit, so [true,false,true] becomes "★☆★".
            if (RecentHits == null || RecentHits.Count == 0)
                return "";
            return string.Join("", RecentHits.Select(h => h ? "★" : "☆"));
        }
    }
}
