using System;
using System.Runtime.CompilerServices;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 来源信誉档案（用于计算动态权重）
    /// </summary>
    public class SourceReputation
    {
        /// <summary>
        /// 推荐来源唯一标识
        /// </summary>
        public string SourceId { get; set; } = string.Empty;

        /// <summary>
        /// 推荐来源名称 (如《公式研判》、《算命小程序》)
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 总推荐次数
        /// </summary>
        public int TotalRecommendations { get; set; }

        /// <summary>
        /// 命中推荐次数
        /// </summary>
        public int CorrectRecommendations { get; set; }

        /// <summary>
        /// 当前连中次数
        /// </summary>
        public int CurrentStreak { get; set; }

        /// <summary>
        /// 历史最大连中次数
        /// </summary>
        public int MaxStreak { get; set; }

        /// <summary>
        /// 当前实际权重
        /// </summary>
        public double CurrentWeight { get; set; } = 1.0;

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// 胜率 (0.0-1.0)
        /// </summary>
        public double WinRate =>
            TotalRecommendations != 0
                ? (double)CorrectRecommendations / TotalRecommendations
                : 0.0;

        /// <summary>
        /// 计算权重档级
        /// </summary>
        public string Tier
        {
            get
            {
                // Under 5 recommendations always gives "N", whatever the win rate. The thresholds
                // are inclusive: 7 of 10 (0.7) is "S", 5 of 10 is "A", 3 of 10 is "B", and below
                // 0.3 is "C". WinRate is 0 when there are no recommendations.
                if (TotalRecommendations < 5) return "N";
                if (WinRate >= 0.7) return "S";
                if (WinRate >= 0.5) return "A";
                if (WinRate >= 0.3) return "B";
                return "C";
            }
        }

        /// <summary>
        /// 是否为用户自主登记的确认命中
        /// </summary>
        public bool IsUserVerified { get; set; }
    }
}
