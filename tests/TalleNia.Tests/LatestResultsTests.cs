using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data.Services;
using TalleNia.AppMessages;
using TalleNia.Modules.Implements.History;
using TalleNia.ViewModels;
using Served = TalleNia.StubServers;
using Xunit;

namespace TalleNia.Tests;

/// <summary>The latest-results module: one row per lottery, filled from the stand-in's newest draws.</summary>
[Collection(StandInCollection.Name)]
public class LatestResultsTests(StandInServerFixture server)
{
    [Fact]
    public async Task One_row_per_lottery_with_the_newest_draw_and_a_custom_lottery_joins_on_its_message()
    {
        _ = TestApp.Services; // platform stand-ins installed, the app built
        var module = new MultiSeedLatestResultModule();
        var vm = await TestApp.OnMain(() => (MultiSeedLatestResultViewModel)((Microsoft.Maui.Controls.View)module.GetView()).BindingContext);
        try
        {
            await AssertRowsShowNewestDraws(vm, new[] { "HK", "NewValrelia", "OldValrelia", "Valrelia5Min" });

            CustomLotteryService.Instance.Add("私彩测试", "CBI12A");
            WeakReferenceMessenger.Default.Send(new CustomLotteryChangedMessage());
            await AssertRowsShowNewestDraws(vm, new[] { "CBI12A", "HK", "NewValrelia", "OldValrelia", "Valrelia5Min" });
            Assert.Equal("私彩测试", vm.Rows[0].DisplayName);
        }
        finally
        {
            CustomLotteryService.Instance.Remove("CBI12A");
            vm.Dispose();
        }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public void A_custom_lottery_file_that_cannot_be_read_is_not_overwritten_by_the_next_add()
    {
        _ = CustomLotteryService.Instance; // the app's own instance has read the file already
        var path = Path.Combine(TestEnvironment.LocalAppData, "CustomLotteries.json");
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        const string cutOff = "[{\"Name\":\"私彩测试\",\"Cbid\":\"CBI";
        try
        {
            File.WriteAllText(path, cutOff);
            var next = (CustomLotteryService)Activator.CreateInstance(typeof(CustomLotteryService), nonPublic: true)!;

            next.Add("新私彩", "CBI12B");

            Assert.Equal(cutOff, File.ReadAllText(path));
        }
        finally
        {
            if (before == null) File.Delete(path); else File.WriteAllText(path, before);
        }
    }

    static async Task AssertRowsShowNewestDraws(MultiSeedLatestResultViewModel vm, string[] types)
    {
        await Wait.Until(() => vm.Rows.Select(r => r.LotteryTypeId).SequenceEqual(types) && vm.Rows.All(r => r.LatestResult.Ball7 != "--"));
        foreach (var row in await TestApp.OnMain(() => vm.Rows.ToList()))
        {
            var r = row.LatestResult;
            var balls = new[] { r.Ball1, r.Ball2, r.Ball3, r.Ball4, r.Ball5, r.Ball6, r.Ball7 };
            // the newest draw when the row synced (an intraday lottery may have drawn again since)
            var draw = Served.Draws.Newest(MobileLotteryApiClient.GetCbid(row.LotteryTypeId), 0, 2).Single(d => d.Balls.SequenceEqual(balls.Select(int.Parse)));
            Assert.Equal(draw.Zodiacs, new[] { r.Ball1Zodiac, r.Ball2Zodiac, r.Ball3Zodiac, r.Ball4Zodiac, r.Ball5Zodiac, r.Ball6Zodiac, r.Ball7Zodiac });
            Assert.Equal(draw.Balls.Select(Waves.Hex), new[] { r.Ball1Color, r.Ball2Color, r.Ball3Color, r.Ball4Color, r.Ball5Color, r.Ball6Color, r.Ball7Color });
            Assert.Equal(r.IssueNumber.Split('-')[^1] + "期", row.IssueShortText);
        }
    }
}

/// <summary>Mark Six wave colours: the red and blue numbers, the rest green.</summary>
internal static class Waves
{
    static readonly int[] Red = { 1, 2, 7, 8, 12, 13, 18, 19, 23, 24, 29, 30, 34, 35, 40, 45, 46 };
    static readonly int[] Blue = { 3, 4, 9, 10, 14, 15, 20, 25, 26, 31, 36, 37, 41, 42, 47, 48 };

    public static string Name(int n) => Red.Contains(n) ? "红波" : Blue.Contains(n) ? "蓝波" : "绿波";
    public static string Hex(int n) => Name(n) switch { "红波" => "#E74C3C", "蓝波" => "#3498DB", _ => "#27AE60" };
}

internal static class Wait
{
    /// <summary>Polls a condition on the UI thread until it holds (bound values change there).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await TestApp.OnMain(condition))
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            await Task.Delay(50);
        }
    }
}

internal static class StandInDraws
{
    /// <summary>The issue number the app gives a served draw (built-in lotteries' numbering): "CBHK-2026-347", "CBMO5HK-20261213-215".</summary>
    public static string IssueNumber(string cbid, Served.Draw d) => $"{cbid}-{d.DisplayIssue[..^3]}-{d.DisplayIssue[^3..]}";

    /// <summary>The stand-in's 1000 newest draws of a lottery, by the issue number the app gives them.</summary>
    public static Dictionary<string, Served.Draw> ByIssueNumber(string lotteryType)
    {
        var cbid = MobileLotteryApiClient.GetCbid(lotteryType);
        return Served.Draws.Newest(cbid, 0, 1000).ToDictionary(d => IssueNumber(cbid, d));
    }

    /// <summary>The stand-in's draw behind each issue the app holds (built-in lotteries' numbering).</summary>
    public static List<Served.Draw> Of(string lotteryType, IEnumerable<CP_ChartAnalysis.Data.Models.LotteryIssue> issues)
    {
        var served = ByIssueNumber(lotteryType);
        return issues.Select(i => served[i.IssueNumber]).ToList();
    }

    /// <summary>The served CBMO5HK draws, newest first; waits out a new draw due within 30 s so the page and this list agree.</summary>
    public static async Task<List<Served.Draw>> ServedAsync(int count)
    {
        await WaitOutDrawDueWithin(30);
        return Served.Draws.Newest("CBMO5HK", 0, count);
    }

    /// <summary>The served CBMO5HK draws change every 5 minutes; a draw due within <paramref name="seconds"/> is waited out.</summary>
    public static async Task WaitOutDrawDueWithin(int seconds)
    {
        var now = DateTime.Now;
        var left = 300 - (now.Minute % 5 * 60 + now.Second);
        if (left < seconds) await Task.Delay(TimeSpan.FromSeconds(left + 1));
    }
}
