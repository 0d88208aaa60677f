// Statistics, trend, pattern statistics and the think-tank card, from the app's container on the
// stand-in's draws of the default lottery (Valrelia5Min, served as CBMO5HK).
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using LiveChartsCore.SkiaSharpView;
using TalleNia.ViewModels;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class StatisticsScreenTests(StandInServerFixture server)
{
    [Fact]
    public async Task Stats_binds_the_hot_special_numbers_and_zodiac_counts_of_the_200_newest_draws()
    {
        // Served draws come newest first, so served[0] is the latest draw.
        var served = await StandInDraws.ServedAsync(200);
        var vm = await TestApp.OnMain(() => TestApp.Get<StatsViewModel>());
        // LoadDataCommand is already running when the view model is built; this waits for that
        // first load.
        await vm.LoadDataCommand.ExecutionTask!;
        // An empty hop to the UI thread lets queued updates to bound collections run before they
        // are read.
        await TestApp.OnMain(() => { });

        var specials = served.Select(d => d.Balls[6]).ToList();
        // Only the counts are compared in order, because numbers tied on count may be listed in
        // either order.
        Assert.Equal(specials.GroupBy(n => n).Select(g => g.Count()).OrderByDescending(c => c).Take(15), vm.TopNumbers.Select(n => n.Count));
        Assert.All(vm.TopNumbers, n =>
        {
            Assert.Equal(specials.Count(s => s == n.Number), n.Count);
            // The percentage is count / 200 × 100 = count / 2, rounded to one place; for example,
            // 7 hits give 3.5.
            Assert.Equal(Math.Round(n.Count / 2.0, 1), n.Percentage);
        });
        // Zodiac counts come from the special ball's zodiac (index 6) alone.
        Assert.Equal(served.GroupBy(d => d.Zodiacs[6]).ToDictionary(g => g.Key, g => g.Count()),
                     vm.TopZodiacs.ToDictionary(z => z.Key, z => z.Value));
        Assert.Equal("基于近 200 期真实开奖数据分析", vm.SubHeaderText);

        // Once its page is closed (disposed), a data refresh no longer starts a 200-draw reload.
        vm.Dispose();
        // After Dispose, a data refresh must not start the 200-draw reload, so IsRefreshing stays
        // false.
        await TestApp.OnMain(GlobalDataManager.NotifyDataRefreshedImmediate);
        await TestApp.OnMain(() => { });
        Assert.False(vm.IsRefreshing);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Trend_draws_the_special_number_and_the_ball_mean_of_the_50_newest_draws_oldest_first()
    {
        var served = await StandInDraws.ServedAsync(50);
        // Syncs the same 50 draws into the table that the trend view reads.
        await TestApp.LoadDrawsAsync(50);

        var trend = await TestApp.OnMain(() => TestApp.Get<TrendViewModel>());
        await trend.LoadDataCommand.ExecutionTask!;
        // Served order is newest first; the chart runs oldest first, so the list is reversed.
        var last50 = served.AsEnumerable().Reverse().ToList();
        Assert.Equal(last50.Select(d => (double)d.Balls[6]), ((LineSeries<double>)trend.Series[0]).Values);
        // The second series is the mean of the six regular balls; for example, 1 to 6 give 3.5.
        Assert.Equal(last50.Select(d => d.Balls.Take(6).Average()), ((LineSeries<double>)trend.Series[1]).Values);
        Assert.Equal(last50.Select(d => StandInDraws.IssueNumber("CBMO5HK", d)), trend.XAxes[0].Labels);
        Assert.Equal("最近 50 期走势", trend.StatusMessage);
        trend.Dispose();
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Think_tank_card_shows_the_scorers_first_two_zodiacs_of_the_served_draws()
    {
        var served = await StandInDraws.ServedAsync(50);
        await TestApp.LoadDrawsAsync(50);

        var card = await TestApp.OnMain(() => TestApp.Get<HomeThinkTankViewModel>());
        await TestApp.OnMain(() => card.LoadCommand.ExecuteAsync(null));
        // Recomputes the ranking over the same 50 draws' zodiacs with a 10-draw horizon, matching
        // the card's "未来 10 期".
        var ranking = ZodiacThinkTankScorer.Compute(served.Select(d => (IReadOnlyList<string>)d.Zodiacs).ToList(), 10);
        Assert.Equal((ranking[0].Zodiac, ranking[0].TotalScore), (card.Top1.Zodiac, card.Top1.TotalScore));
        Assert.Equal(ranking[1].Zodiac, card.Top2ZodiacOrDash);
        Assert.Equal(ranking[1].TotalScore.ToString("F1"), card.Top2ScoreOrDash);
        // Top1's colour follows the recommendation level; any other level gets grey.
        Assert.Equal(ranking[0].RecommendationLevel switch { "强力" => "#E74C3C", "推荐" => "#F39C12", _ => "#7F8C8D" }, card.Top1.ColorHex);
        Assert.Equal("基于最近 50 期 · 未来 10 期", card.StatusMessage);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Pattern_statistics_lists_matches_whose_next_special_number_is_the_served_draw_after_them()
    {
        var served = await StandInDraws.ServedAsync(200);
        var pattern = await TestApp.OnMain(() => TestApp.Get<PatternStatisticsViewModel>());
        await pattern.ForceUpdateStatistics();
        Assert.Equal(StandInDraws.IssueNumber("CBMO5HK", served[0]), pattern.LatestIssue);
        // The similar-trend search yields exactly ten matches.
        Assert.Equal(10, pattern.MatchResults.Count(r => r.MatchType == "相似走势"));
        var index = served.Select((d, i) => (StandInDraws.IssueNumber("CBMO5HK", d), i)).ToDictionary(p => p.Item1, p => p.i);
        // Because served is newest first, the draw after a match at index i is served[i - 1]; a
        // match at index 5 is followed by served[4].
        Assert.All(pattern.MatchResults, r => Assert.Equal(served[index[r.IssueNumber] - 1].Balls[6].ToString("D2"), r.NextDrawNumbers));
        var top = pattern.MatchResults.GroupBy(r => r.NextDrawNumbers).Max(g => g.Count());
        // The summary shows the largest next-code count, such as "×3".
        Assert.Contains($"×{top}", pattern.NextCodeSummary);
        Assert.StartsWith($"统计完成：200 期历史，找到 {pattern.MatchResults.Count} 条匹配", pattern.StatusText);

        // The most frequent next codes go to the aggregator as one source; taken out again once its
        // debounced refresh (380 ms) has run, so the refresh does not put it back.
        await Task.Delay(1000);
        var handedOn = RecommendationAggregator.Instance.GetCurrentStatistics().Recommendations.Single(r => r.SourceModule == "历史匹配");
        // Each handed-on number appears in the summary as two digits, "×", and its match count,
        // joined by two spaces.
        Assert.Equal(pattern.NextCodeSummary, "匹配后下一期特码：" + string.Join("  ", handedOn.RecommendedNumbers.Select(n =>
            $"{n:D2}×{pattern.MatchResults.Count(r => r.NextDrawNumbers == n.ToString("D2"))}")));
        // Removed so later tests read the aggregator without this source.
        RecommendationAggregator.Instance.RemoveBySource("历史匹配");
        server.AssertOnlyLoopback();
    }
}
