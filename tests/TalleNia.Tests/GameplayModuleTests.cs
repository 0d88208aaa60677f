using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.GarravanDialog.Business;
using LiveChartsCore.SkiaSharpView;
using TalleNia.Modules.Core;
using TalleNia.Modules.Implements.Gameplays;
using TalleNia.Modules.Implements.Trend;
using TalleNia.Services;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The gameplay modules as the module manager feeds them: activated, then given the current lottery's
/// newest 50 draws; their bound texts checked against the stand-in's draws behind those issues.
/// </summary>
[Collection(StandInCollection.Name)]
public class GameplayModuleTests(StandInServerFixture server)
{
    static T Module<T>() => ModuleManager.Instance.AllModules.OfType<T>().Single();

    [Fact]
    public async Task Colour_wave_dragon_tiger_zhengte_and_trend_show_what_the_last_draws_say()
    {
        await TestApp.OnMain(() => ModuleManager.Instance.ActivateModulesAsync()); // as ModuleHostPage.OnAppearing
        try
        {
            var type = GlobalDataManager.CurrentLotteryType;
            var issues = await LotterySyncManager.Instance.GetRecentIssuesAsync(type, 50);
            var draws = StandInDraws.Of(type, issues);

            var wave = Module<ColorWaveModule>();
            var waves = draws.Take(30).Select(d => Waves.Name(d.Balls[6])).ToList();
            Assert.Equal($"红波 {waves.Count(w => w == "红波") * 100.0 / 30:0.#}%", wave.RedPercent);
            Assert.Equal($"蓝波 {waves.Count(w => w == "蓝波") * 100.0 / 30:0.#}%", wave.BluePercent);
            Assert.Equal($"绿波 {waves.Count(w => w == "绿波") * 100.0 / 30:0.#}%", wave.GreenPercent);
            Assert.Equal(Enumerable.Reverse(waves).Select(w => w[..1]), wave.ColorRoadmap);

            var dt = Module<DragonTigerModule>();
            Assert.Equal(draws.Count(d => d.Balls[0] > d.Balls[6]), dt.DragonCount);
            Assert.Equal(draws.Count(d => d.Balls[0] < d.Balls[6]), dt.TigerCount);
            // the roadmap: the newest runs of one side each, oldest first (a draw's 7 balls differ, so no tie)
            var sides = draws.Select(d => d.Balls[0] > d.Balls[6] ? "龙" : "虎").Reverse().ToList();
            var road = dt.DragonTigerRoadmap.ToList();
            Assert.Equal(sides.TakeLast(road.Sum(run => run.Count)), road.SelectMany(run => run));
            Assert.All(road.Zip(road.Skip(1)), p => Assert.NotEqual(p.First[0], p.Second[0]));

            var zt = Module<ZhengTeLianMaModule>();
            int same = draws.Count(d => d.Zodiacs[..6].Contains(d.Zodiacs[6]));
            Assert.Equal($"正特亲和度：{same * 100.0 / 50:0.#}%（近50期特肖落入正肖 {same} 次）", zt.AffinityScore);
            var pairs = draws.SelectMany(d => from a in d.Balls from b in d.Balls where a < b select (a, b))
                             .GroupBy(p => p).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(3);
            Assert.Equal("常见连码：" + string.Join("  ", pairs.Select(g => $"{g.Key.a:D2}-{g.Key.b:D2}×{g.Count()}")), zt.CommonPairs);

            var trend = Module<TrendModule>();
            var line = Assert.IsType<LineSeries<int>>(Assert.Single(trend.TrendSeries));
            Assert.Equal(draws.Take(30).Reverse().Select(d => d.Balls[6]), line.Values);
            Assert.Equal(issues.Take(30).Reverse().Select(i => i.IssueNumber[^3..]), trend.TrendXAxes[0].Labels);
        }
        finally { await ModuleManager.Instance.DeactivateModulesAsync(); }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task History_lookup_finds_an_issue_and_says_when_one_is_not_there()
    {
        _ = TestApp.Services;
        var module = Module<HistoryBackModule>();
        var type = GlobalDataManager.CurrentLotteryType;
        var issue = (await LotterySyncManager.Instance.GetRecentIssuesAsync(type, 200))[7];
        var draw = StandInDraws.Of(type, new[] { issue })[0];

        module.SearchIssue = issue.IssueNumber;
        await module.SearchCommand.ExecuteAsync(null);
        Assert.Equal($"第 {issue.IssueNumber} 期 · {draw.DrawTime:yyyy-MM-dd HH:mm}", module.ResultHeader);
        var shown = draw.Balls.Select((b, i) => $"{b:D2}{draw.Zodiacs[i]}").ToList();
        Assert.Equal($"{string.Join(" ", shown.Take(6))} + {shown[6]}", module.ResultBalls);

        module.SearchIssue = "CBMO5HK-20000101-001";
        await module.SearchCommand.ExecuteAsync(null);
        Assert.Equal("未找到第 CBMO5HK-20000101-001 期（近 200 期内）", module.ResultHeader);
        Assert.Empty(module.ResultBalls);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Shake_gives_the_three_hottest_and_two_coldest_specials_of_the_last_50_drawn_issues_and_one_more()
    {
        _ = TestApp.Services;
        // The sync cache holds 50 draws already, so the shake reads the table made below.
        await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, 50);
        // 50 draws, oldest first: the special 01 four times (in the two oldest), 02 and 03 three times, 04..43 once
        int[] specials = [1, 1, 1, 1, 2, 2, 2, 3, 3, 3, .. Enumerable.Range(4, 40)];
        var made = specials.Select((special, t) =>
            Draws.Issue("20261130", t, Enumerable.Range(1, 49).Where(n => n != special).Take(6).Append(special).ToArray())).ToList();
        var module = Module<ShakeModule>();
        // Another screen's sync running on in the background may replace the table before the shake reads it; shake again then.
        for (int i = 0; i < 5; i++)
        {
            await Draws.SyncAsync(made);
            XyCalculator.Instance.InvalidateLoadCache();
            await TestApp.OnMain(() => module.GenerateNumbersCommand.ExecuteAsync(null));
            if (XyCalculator.Instance.GetInternalData().Any(d => d.m_nQihao.Contains("20261130"))) break;
        }

        // 44 and 45 are the lowest of the never drawn; the surprise pick is one of ranks 21–30 (21..30)
        Assert.Equal(["01", "02", "03", "44", "45"], module.LuckyNumbers.Take(5));
        Assert.All(module.LuckyNumbers.Skip(5), n => Assert.InRange(int.Parse(n), 21, 30));
        Assert.False(module.IsShaking);
        server.AssertOnlyLoopback();
    }
}
