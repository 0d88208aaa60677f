using CP_ChartAnalysis.Business;
using CP_ChartAnalysis.Business.Models.Betting;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Strategies;
using CP_ChartAnalysis.Data.Models;
using Xunit;

namespace TalleNia.Tests;

public class BettingTests
{
    [Fact]
    public void Plans_StayWithinTheBudget_AtHighConfidence_AndATooSmallBudgetIsRefused()
    {
        var prediction = new PredictionService.PredictionResult
        {
            RecommendedNumbers = { 3, 8, 15, 22, 29, 36, 43 },
            HotNumbers = { 8, 15, 22, 30, 41 },
            ColdNumbers = { 1, 2, 5, 6, 9 },
            Confidence = 80,
        };

        // Conservative: three recommended at 100/3 → 33. Balanced: five singles at 70/5 = 14
        // and the 30 reserved on a multiple. Aggressive: ten at 100/10 = 10, the cold one at half.
        var plans = new BettingStrategyBase[] { new ConservativeStrategy(), new BalancedStrategy(), new AggressiveStrategy() }
            .Select(s => s.GeneratePlan(prediction, 100m, LotteryType.Valrelia5Min)).ToList();

        Assert.Equal(new decimal[] { 99, 100, 95 }, plans.Select(p => p.ActualAmount));
        Assert.Equal(new[] { 3, 6, 10 }, plans.Select(p => p.Items.Count));
        Assert.Null(new AggressiveStrategy().GeneratePlan(prediction, 40m, LotteryType.Valrelia5Min));   // its minimum is 50
    }

    [Fact]
    public async Task Strategies_PushEachSourceIntoTheAggregator_UnderItsOwnName()
    {
        // 60 draws, oldest first, specials 1..48 then 1..12 again: 49 never drawn, 13 the longest
        // absent of the rest (47 draws), then 14; 4, 3, 2, 1, 48 last seen 8..12 draws ago.
        var history = Enumerable.Range(0, 60).Select(t => Draws.Issue("20261230", t,
            new[] { 10, 20, 30, 40, 41, 42 }.Select(b => (b + t) % 49 + 1).Append(t % 48 + 1).ToArray())).ToList();

        // A refresh an earlier push scheduled (380 ms debounce) swaps in the list it read before
        // this batch, so it is let through first.
        await Task.Delay(1000);
        StrategyFactory.Instance.ExecuteAndPush(history);
        var sources = RecommendationAggregator.Instance.GetCurrentStatistics().Recommendations.ToDictionary(r => r.SourceModule, r => r.RecommendedNumbers);
        RecommendationAggregator.Instance.ClearRecommendations();

        Assert.Equal(new[] { 49 }, sources["Miss-Max-1"]);
        Assert.Equal(new[] { 49, 13, 14 }, sources["Miss-Max-3"]);
        Assert.Equal(new[] { 4, 3, 2, 1, 48 }, sources["Miss-Return-5"]);
        // every strategy under its own name (other screens may have pushed sources of their own)
        Assert.All(StrategyFactory.Instance.GenerateAllStrategies(), st => Assert.Contains(st.Name, sources.Keys));
        Assert.Equal(12, StrategyFactory.Instance.GenerateAllStrategies().Select(st => st.Name).Distinct().Count());
    }
}
