/*
 * Extends the pattern matcher's result with a rank and a match type for the statistics list, plus
 * a formatted similarity.
 */
using CP_ChartAnalysis.Business;

namespace TalleNia.Models
{
    /// <summary>
    /// 形态统计页的一条历史匹配：库里 PatternMatcher 的匹配结果，加上列表中的名次与匹配方式。
    /// </summary>
    public class HistoryMatchResult : PatternMatcher.MatchResult
    {
        /// <summary>列表中的名次（1 起）。</summary>
        public int Rank { get; set; }

        /// <summary>匹配方式：相似走势 / 同期尾号。</summary>
        public string MatchType { get; set; } = string.Empty;

        /// <summary>
        /// The P0 format multiplies by 100 and rounds, so 0.873 shows as 87% in the current
        /// culture's percent format.
        /// </summary>
        public string SimilarityText => $"{Similarity:P0}";

        /// <summary>
        /// Copies the listed base properties into a new instance. Any base property not assigned
        /// here keeps its default value.
        /// </summary>
        public static HistoryMatchResult From(PatternMatcher.MatchResult r, int rank, string matchType) => new()
        {
            IssueNumber = r.IssueNumber,
            FullIssueInfo = r.FullIssueInfo,
            NextDrawNumbers = r.NextDrawNumbers,
            DetailedData = r.DetailedData,
            Similarity = r.Similarity,
            OverlapCount = r.OverlapCount,
            DrawTime = r.DrawTime,
            Ball1 = r.Ball1,
            Ball2 = r.Ball2,
            Ball3 = r.Ball3,
            Ball4 = r.Ball4,
            Ball5 = r.Ball5,
            Ball6 = r.Ball6,
            SpecialCode = r.SpecialCode,
            Rank = rank,
            MatchType = matchType,
        };
    }
}
