using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Services;
using Xunit;

namespace TalleNia.Tests;

/// <summary>生肖.ini as the app ships it, read by the app's own ZodiacConfigService and zodiac statistics.</summary>
[Collection(StandInCollection.Name)]
public class ZodiacIniTests(StandInServerFixture server)
{
    [Fact]
    public async Task ShippedIni_MapsEveryBallAsTheLunarYear_AndGivesDrawsWithoutAnimalsTheirZodiacs()
    {
        var ini = TestApp.Get<IZodiacConfigService>();
        Assert.All(Enumerable.Range(1, 49), n =>
            Assert.Equal(ZodiacCalculationService.Instance.RunGetZodiacSync(n.ToString("D2")), ini.GetZodiacForBall(n.ToString())));

        int[] balls = { 3, 14, 25, 36, 47, 8, 19 };
        await Draws.SyncAsync(new[] { Draws.Issue("20261202", 0, balls, withAnimals: false) });
        var stats = TestApp.Get<IZodiacAnalysisService>();

        var expected = balls.Select(n => ZodiacCalculationService.Instance.RunGetZodiacSync(n.ToString("D2"))).ToList();
        Assert.Equal(expected, stats.GetPeriodZodiacs(0));
        Assert.Equal(1, stats.GetZodiacFrequency(expected[0]));
        Assert.Equal(0, stats.GetZodiacFrequency(Draws.Zodiacs.Except(expected).First()));
        server.AssertOnlyLoopback();
    }
}
