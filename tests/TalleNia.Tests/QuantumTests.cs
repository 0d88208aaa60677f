using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;
using Xunit;

namespace TalleNia.Tests;

public class QuantumTests
{
    [Fact]
    public async Task RootedTrace_FindsTheArithmeticPath_ItsHistoricalTwin_AndTheNextBall()
    {
        // Special balls, oldest first: fillers 40-48 whose steps are never +3; issues 11-15 run
        // 20 23 26 29 then 32; the newest four run 10 13 16 19 (root: 19 in the last issue).
        var specials = Enumerable.Range(0, 40).Select(i => 40 + i * 7 % 9).ToArray();
        new[] { 20, 23, 26, 29, 32 }.CopyTo(specials, 10);
        new[] { 10, 13, 16, 19 }.CopyTo(specials, 36);
        var issues = specials.Select((s, i) => new RoadmapIssue
        {
            IssueNumber = $"2026{i + 1:D3}",
            RegularBalls = new[] { 1, 2, 3, 4, 5, 6 },
            SpecialCode = s,
        }).ToList();

        var result = await new QuantumPathTracer().TraceRootedPaths(19, 39, 6, issues,
            new QuantumSearchOptions { AllowMultiBall = false, MaxResults = 5 });

        var path = Assert.Single(result.DiscoveredPaths);
        Assert.Equal(new[] { 10, 13, 16, 19 }, path.Nodes.Select(n => n.MatchedNumbers[0]));
        // TemporalFoldingEngine: issues 11-14 repeat the shape exactly, and issue 15 followed with 32.
        Assert.True(path.IsHistoricalValidated);
        Assert.Contains("Proto:2026014", path.PatternDna);
        Assert.EndsWith(": 32", path.LogicNarrative);
        // QuantumPredictor: the +3 step continues from 19 to 22.
        Assert.Equal(22, result.NextBallPredictions.TopPredictions[0].Number);
        Assert.Equal(22, Assert.Single(path.ProjectionNodes).MatchedNumbers[0]);
    }
}
