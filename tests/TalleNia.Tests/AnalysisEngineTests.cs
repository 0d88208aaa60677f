using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using Xunit;

namespace TalleNia.Tests;

public class AnalysisEngineTests
{
    [Fact]
    public async Task AdvancedAnalysis_CountsTheNewestDrawsOfTheTable()
    {
        // 50 draws: the older 20 hold 41..47, the newest 30 hold 1..7.
        await Draws.SyncAsync(Enumerable.Range(0, 50).Select(t => Draws.Issue("20261250", t,
            Enumerable.Range(t < 20 ? 41 : 1, 7).ToArray())));
        var analysis = new AdvancedAnalysis();
        analysis.LoadDataFromDataTable(GlobalDataManager.MainData);

        var results = analysis.PerformComprehensiveAnalysis(30);
        RecommendationAggregator.Instance.ClearRecommendations();

        Assert.Equal(Enumerable.Range(1, 7).ToDictionary(n => n, _ => 30), results["号码频率统计"]);
        Assert.Equal(30, analysis.AnalyzeConsecutiveNumbers(30)["连号出现次数"]);
    }
}
