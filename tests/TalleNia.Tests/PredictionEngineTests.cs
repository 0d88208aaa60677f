using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;
using Xunit;

namespace TalleNia.Tests;

public class PredictionEngineTests
{
    [Fact]
    public async Task Anomalies_MarkTheAlwaysDrawnZodiacHot_AndTheNeverDrawnCold()
    {
        // 马 30 of 30, 鼠 0, the other ten 18 each: z(马) = 12.5 / 6.22 = 2.01, z(鼠) = -2.81.
        await Draws.SyncAsync(Draws.HotAndCold("20261206", hot: "马", cold: "鼠"));
        var anomalies = new ZodiacEngines().Anomaly.DetectAnomalies(30);

        Assert.Equal(12, anomalies.Count);
        Assert.Equal(("马", 30, AnomalyStatus.Hot), (anomalies[0].Zodiac, anomalies[0].Frequency, anomalies[0].Status));
        Assert.Equal(("鼠", 0, AnomalyStatus.Cold), (anomalies[^1].Zodiac, anomalies[^1].Frequency, anomalies[^1].Status));
        Assert.All(anomalies.Skip(1).SkipLast(1), a => Assert.Equal((18, AnomalyStatus.Normal), (a.Frequency, a.Status)));
    }

    [Fact]
    public async Task Apriori_FindsTheRuleOfAZodiacAlwaysDrawnWithAnother()
    {
        // 鼠 in the 10 even draws, always with 牛; 牛 also alone in six odd draws; five of the ten
        // other zodiacs a draw, rotating, so no other pair reaches 95 %.
        var others = Draws.Zodiacs.Where(z => z != "鼠" && z != "牛").ToArray();
        var draws = Enumerable.Range(0, 20).Select(t => Draws.OfZodiacs("20261207", t,
            (t % 2 == 0 ? new[] { "鼠", "牛" } : t >= 9 ? new[] { "牛" } : Array.Empty<string>())
                .Concat(Enumerable.Range(0, 5).Select(k => others[(3 * t + k) % 10])).ToArray()));
        await Draws.SyncAsync(draws);

        var rule = Assert.Single(new ZodiacEngines().Apriori.MineTopRules(minConfidence: 0.95, topN: 5));
        Assert.Equal(("鼠", "牛"), (Assert.Single(rule.Antecedent), Assert.Single(rule.Consequent)));
        Assert.Equal(1.0, rule.Confidence, 6);
        Assert.Equal(0.5, rule.Support, 6);
    }

    [Fact]
    public async Task Markov_PredictsTheZodiacsThatFollowTheLatestDraw()
    {
        // Draws cycle {鼠,牛} → {虎,兔} → {龙,蛇} → ...; the newest is {鼠,牛}, always followed by {虎,兔}.
        var cycle = new[] { new[] { "鼠", "牛" }, new[] { "虎", "兔" }, new[] { "龙", "蛇" } };
        await Draws.SyncAsync(Enumerable.Range(0, 13).Select(t => Draws.OfZodiacs("20261208", t, cycle[t % 3])));

        var next = new ZodiacEngines().Markov.PredictNextZodiacs(3);

        Assert.Equal(new HashSet<string> { "虎", "兔" }, next.Select(p => p.Zodiac).ToHashSet());
        Assert.All(next, p => Assert.Equal(0.5, p.Probability, 6));
    }

    [Fact]
    public void NumberScores_RateANumberOfTheNewestDrawsRising_AndOneOfTheOlderDrawsFalling()
    {
        // 10 draws, newest first: 05 in the 3 newest, 06 in the 7 older ones; slope ±10.5 / 82.5.
        var draws = Enumerable.Range(0, 10).Select(i => new[] { i < 3 ? 5 : 6, 11, 12, 13, 14, 15, 16 }).ToList();

        var scores = new NumberScoreCalculator().CalculateScores(draws, 10);

        var rising = scores.Single(s => s.Number == 5);
        var falling = scores.Single(s => s.Number == 6);
        Assert.Equal(80 + 100 * 10.5 / 82.5, rising.TrendScore, 6);
        Assert.Equal(20 - 100 * 10.5 / 82.5, falling.TrendScore, 6);
        Assert.Contains("上升趋势", rising.ScoreExplanation);
        Assert.Contains("下降趋势", falling.ScoreExplanation);
    }
}
