/*
 * Slides a window with the path's shape (same issue offsets, same ball positions) over the issues
 * that end before the path starts. It keeps the window whose step-to-step changes best match the
 * path's, and reports that window's last issue number, its score and the next issue's value at the
 * last node's ball position.
 */
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis;

/// <summary>
/// 时间折叠引擎：在路径之前的历史中寻找走势最相似的一段（同间隔、同球位），并给出该段之后的号码
/// </summary>
public class TemporalFoldingEngine
{
    /// <summary>
    /// 相似度 = 各步升降幅度的吻合度均值（0-1）；NextValue 为历史段末期下一期同球位的号码
    /// </summary>
    public HistoricalHoloMatchResult FindBestHistoricalMatch(QuantumPath path, List<RoadmapIssue> allIssues)
    {
        var best = new HistoricalHoloMatchResult();
        var nodes = path?.Nodes?.Where(n => n.MatchedNumbers.Count > 0).OrderBy(n => n.IssueIndex).ToList();
        if (nodes == null || nodes.Count < 2 || allIssues == null) return best;

        var first = nodes[0].IssueIndex;
        var offsets = nodes.Select(n => n.IssueIndex - first).ToList();
        var pathDiffs = nodes.Zip(nodes.Skip(1), (a, b) => b.MatchedNumbers[0] - a.MatchedNumbers[0]).ToList();
        var span = offsets[^1];

        // 只在路径起点之前的历史中搜索，避免与路径自身重叠
        for (int start = 0; start + span < first; start++)
        {
            var values = nodes.Select((n, i) => BallValueHelper.GetBallValue(allIssues[start + offsets[i]], n.BallIndex)).ToList();
            if (values.Any(v => v <= 0)) continue;
            // Each step scores 1 minus its error divided by 10, floored at 0. A path step of +5
            // against a historical +2 scores 0.7.
            var score = pathDiffs.Select((d, i) => 1.0 - Math.Min(1.0, Math.Abs((values[i + 1] - values[i]) - d) / 10.0)).Average();
            // Only a strictly higher score replaces the best, so on a tie the earliest window
            // wins.
            if (score <= best.Score) continue;

            var end = start + span;
            best = new HistoricalHoloMatchResult
            {
                IssueNumber = allIssues[end].IssueNumber,
                Score = score,
                NextValue = end + 1 < allIssues.Count ? BallValueHelper.GetBallValue(allIssues[end + 1], nodes[^1].BallIndex) : 0
            };
        }
        return best;
    }
}
