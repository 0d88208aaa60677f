using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Services;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// 生肖.ini as the app ships it (the 马 year, 2026-02-17 to 2027-02-05), read by the app's own
/// ZodiacConfigService and zodiac statistics.
/// </summary>
[Collection(StandInCollection.Name)]
public class ZodiacIniTests(StandInServerFixture server)
{
    /// <summary>The library's mapping in the 马 year: 01 is 马, each next number one zodiac back.</summary>
    static string InHorseYear(int n) => Draws.Zodiacs[((6 - (n - 1)) % 12 + 12) % 12];

    [Fact]
    public async Task ShippedIni_MapsEveryBallAsTheLunarYear_AndGivesDrawsWithoutAnimalsTheirZodiacs()
    {
        var ini = TestApp.Get<IZodiacConfigService>();
        Assert.All(Enumerable.Range(1, 49), n => Assert.Equal(InHorseYear(n), ini.GetZodiacForBall(n.ToString())));

        int[] balls = { 3, 14, 25, 36, 47, 8, 19 };
        await Draws.SyncAsync(new[] { Draws.Issue("20261202", 0, balls, withAnimals: false) });
        var stats = TestApp.Get<IZodiacAnalysisService>();

        var expected = balls.Select(InHorseYear).ToList();
        Assert.Equal(expected, stats.GetPeriodZodiacs(0));
        Assert.Equal(1, stats.GetZodiacFrequency(expected[0]));
        Assert.Equal(0, stats.GetZodiacFrequency(Draws.Zodiacs.Except(expected).First()));
        server.AssertOnlyLoopback();
    }
}
