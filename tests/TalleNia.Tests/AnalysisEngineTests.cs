using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using Xunit;

namespace TalleNia.Tests;

public class AnalysisEngineTests
{
    [Fact]
    public async Task AdvancedAnalysis_CountsTheNewestDrawsOfTheTable_WithThisYearsZodiacs()
    {
        // 50 draws: the older 20 hold 41..47, the newest 30 hold 1..7.
        await Draws.SyncAsync(Enumerable.Range(0, 50).Select(t => Draws.Issue("20261250", t,
            Enumerable.Range(t < 20 ? 41 : 1, 7).ToArray())));
        var analysis = new AdvancedAnalysis();
        analysis.LoadDataFromDataTable(GlobalDataManager.MainData);

        var results = analysis.PerformComprehensiveAnalysis(30);
        RecommendationAggregator.Instance.ClearRecommendations();

        Assert.Equal(Enumerable.Range(1, 7).ToDictionary(n => n, _ => 30), results["号码频率统计"]);
        // the newest 30 specials are 07: this year's zodiac of 07 counts them
        Assert.Equal(30, ((Dictionary<string, int>)results["生肖频率统计"])[Draws.Zodiacs.Single(z => Draws.NumbersOf(z).Contains(7))]);
        Assert.Equal(30, analysis.AnalyzeConsecutiveNumbers(30)["连号出现次数"]);
    }

    [Fact]
    public void AnalyticsReport_FindsTwoBallsThatKeepTheirDifference_AndNeedsTwentyDraws()
    {
        // 40 draws, oldest first: B1 is always B2 + 7 (B2 runs 1..40); the others and the special stay put.
        var history = Enumerable.Range(0, 40).Select(t => Draws.Issue("20261251", t, new[] { t + 8, t + 1, 49, 48, 46, 45, 44 })).ToList();

        Assert.Null(AdvancedAnalyticsService.Instance.PerformFullAnalysis(history.Take(19).ToList()));
        var report = AdvancedAnalyticsService.Instance.PerformFullAnalysis(history);

        var twin = Assert.Single(report.AxialPatterns, p => p.Name == "🧬 算术孪生 (B1-B2)");
        Assert.Equal((47, history[0].IssueNumber, "Diff:7"), (twin.NextPredictedValue, twin.SourceIssueNumber, twin.AnchorDescription));
        Assert.Equal((history[^1].IssueNumber, 0f), (report.IssueNumber, report.JingWu7Value));
    }

    [Fact]
    public void AnalyticsReport_MarksNumbersDrawnInEveryRecentDrawAsJuvenile()
    {
        // 50 draws of 1..7: each number 50 times in the last 50, far above the 8 that marks it.
        var history = Enumerable.Range(0, 50).Select(t => Draws.Issue("20261252", t, Enumerable.Range(1, 7).ToArray())).ToList();

        var report = AdvancedAnalyticsService.Instance.PerformFullAnalysis(history);

        Assert.Equal(Enumerable.Repeat(BallType.Juvenile, 5), report.CurrentMarkers);
        Assert.Equal(Enumerable.Repeat(BallType.Juvenile, 5), report.HistoricalMarkers);
    }

    [Fact]
    public void AnalyticsReport_FindsDiagonalsInTheLast30Draws_NotTheOldestOnes()
    {
        // 60 draws: the older 30 hold 41..47; in the newer 30 (r = 0..29) ball b is r + b, so
        // ball b1 repeats ball b1 + d of d draws before, for d = 3..6.
        var history = Enumerable.Range(0, 60).Select(t => Draws.Issue("20261253", t,
            Enumerable.Range(t < 30 ? 41 : t - 29, 7).ToArray())).ToList();

        var report = AdvancedAnalyticsService.Instance.PerformFullAnalysis(history);

        Assert.Contains(report.AxialPatterns, p => p.MetricName == "DiagonalConstant" && p.Description == "发现跨 3 期数值重合位移 (值: 30)");
    }
}
