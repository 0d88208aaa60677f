using CP_ChartAnalysis.Business.Services;
using Xunit;

namespace TalleNia.Tests;

public class ZodiacTests
{
    // Each lunar year 01 carries the year's zodiac and every step up goes one zodiac back. The 马
    // year starts on ZodiacCalculationService's own switch date; later years at Chinese New Year.
    private static readonly (DateTime Start, string Zodiac)[] Years =
    {
        (new DateTime(2025, 1, 29), "蛇"), (new DateTime(2026, 2, 14), "马"),
        (new DateTime(2027, 2, 6), "羊"), (new DateTime(2028, 1, 26), "猴"),
    };

    [Theory]
    [InlineData("01", "马")]
    [InlineData("7", "鼠")]
    [InlineData("07", "鼠")]
    [InlineData("12", "羊")]
    [InlineData("13", "马")]
    [InlineData("36", "羊")]
    [InlineData("49", "马")]
    public void Number_MapsToItsZodiacOfTheCurrentYear(string number, string inHorseYear)
    {
        var year = Years.Last(y => y.Start <= DateTime.Now).Zodiac;
        int shift = Array.IndexOf(Draws.Zodiacs, year) - Array.IndexOf(Draws.Zodiacs, "马");
        var expected = Draws.Zodiacs[((Array.IndexOf(Draws.Zodiacs, inHorseYear) + shift) % 12 + 12) % 12];

        Assert.Equal(expected, ZodiacCalculationService.Instance.RunGetZodiacSync(number));
    }

    [Fact]
    public async Task Statistics_OverTheSyncedTable_FindTheHotAndColdZodiacs()
    {
        await Draws.SyncAsync(Draws.HotAndCold("20261201", hot: "马", cold: "鼠"));
        var stats = new ZodiacEngines().Analysis;

        Assert.Equal(30, stats.GetZodiacFrequency("马"));
        Assert.Equal(18, stats.GetZodiacFrequency("牛"));
        Assert.Equal(0, stats.GetZodiacFrequency("鼠"));
        Assert.Equal(new[] { "马" }, stats.GetHotZodiacs());
        Assert.Equal(new[] { "鼠" }, stats.GetColdZodiacs());
    }

    [Fact]
    public async Task Statistics_CountTheNewest30OfThe50DrawsTheAppLoads()
    {
        // TemaViewModel loads 50 draws; 马 is in each of the newest 30 and in none of the 20 before.
        var others = Draws.Zodiacs.Where(z => z != "马").ToArray();
        var older = Enumerable.Range(0, 20).Select(t => Draws.OfZodiacs("20261203", t, Enumerable.Range(0, 7).Select(k => others[(7 * t + k) % 11]).ToArray()));
        await Draws.SyncAsync(older.Concat(Draws.HotAndCold("20261203", hot: "马", cold: "鼠", from: 20)));

        Assert.Equal(30, new ZodiacEngines().Analysis.GetZodiacFrequency("马"));
    }

    [Fact]
    public async Task Statistics_FollowTheNextSync_WhenTheRowCountStaysTheSame()
    {
        var stats = new ZodiacEngines().Analysis;   // one instance, as the app's DI singleton
        await Draws.SyncAsync(Draws.HotAndCold("20261204", hot: "马", cold: "鼠"));
        Assert.Equal(new[] { "马" }, stats.GetHotZodiacs());

        await Draws.SyncAsync(Draws.HotAndCold("20261205", hot: "鼠", cold: "马"));
        Assert.Equal(new[] { "鼠" }, stats.GetHotZodiacs());
    }
}
