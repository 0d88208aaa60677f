/*
 * Seeds draw history with Draws.SyncAsync, reloads the shared XyCalculator.Instance with
 * InitDataAsync, writes formula files through WriteFormulas, then runs the calculator or
 * XySmartAnalyzer tools and checks their report text or results. The sync-then-init order matters
 * in every test, because the tools read from the singleton's loaded data. The singletons are
 * shared across tests, so each test uses its own issue series prefix. Tests that write into the
 * batch-formula library delete it in a finally block.
 */
using System.Text;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Core.Helpers;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;
using Xunit;

namespace TalleNia.Tests;

public class FormulaToolTests
{
    /// <summary>
    /// 24 draws whose special balls alternate 马 / 鼠 (the newest is 鼠), so "特肖+06" foretells
    /// every next special; loaded into XyCalculator as the formula dialog does, with its two undrawn rows.
    /// </summary>
    private static async Task<string> LoadAndWriteFormulasAsync(string series)
    {
        // InitDataAsync runs after the sync, so the calculator works on these 24 draws.
        await Draws.SyncAsync(Draws.AlternatingHorseRat(series, 24));
        await XyCalculator.Instance.InitDataAsync();
        // 特码+30 foretells them too, though its sum passes 49 for the newest special (43).
        return WriteFormulas(TestEnvironment.Root, $"公式{series}.txt", "[L生肖类]特肖+06", "[L生肖类]特肖+03", "[L肖位类]特码+30");
    }

    /// <summary>
    /// Each case pairs a filter with the number of formulas expected to be chosen out of three; the
    /// filter with and without spaces must give the same result.
    /// </summary>
    [Theory]
    [InlineData("", 2)]
    [InlineData("历史连对=20 且 准确率=100", 2)]
    [InlineData("总错>0", 0)]
    [InlineData("总错 > 0", 0)]
    public async Task Selection_ChoosesTheFormulaThatHitsEveryDrawnIssue_AndAppliesTheFilters(string filter, int chosen)
    {
        // The series mixes in the expected count and filter length, so each case gets its own
        // draws and file. Example: "总错>0" gives "2026122" + "0" + "4" = "202612204", while an
        // empty filter gives "202612220".
        var path = await LoadAndWriteFormulasAsync("2026122" + chosen + filter.Length);

        // Only customFilterA changes between cases; the mode, target and leftMax arguments are
        // fixed.
        var report = XyCalculator.Instance.MakeXy2GongshiZuheTiaoxuan(new StepOfFangan(), new XiaZhu(), path, mode: 2, targetType: 6, leftMax: 30, customFilterA: filter);

        Assert.Contains($"(公式3条,挑选了{chosen}条)", report);
        // The pick line is checked only when formulas are chosen, since an empty selection has
        // none.
        if (chosen == 2)
            Assert.Contains("〖2次〗:马,(1码)", report);   // from the newest drawn issue (鼠), six on
    }

    /// <summary>
    /// Draws whose seven balls all alternate 马 / 鼠 (the newest is 鼠 for an even count), so every
    /// position follows "特肖+06" and none "特肖+03"; loaded as the formula dialog does.
    /// </summary>
    private static async Task LoadAllBallsAlternatingAsync(string series, int count)
    {
        // Issue t puts all seven balls in one zodiac, horse for even t and rat for odd t. With an
        // even count the newest issue, count - 1, is a rat.
        await Draws.SyncAsync(Enumerable.Range(0, count).Select(t => Draws.OfZodiacs(series, t, t % 2 == 0 ? "马" : "鼠")));
        await XyCalculator.Instance.InitDataAsync();
    }

    /// <summary>A formula file in GB2312, as XyFormulaParser reads them; the folder is made if missing.</summary>
    internal static string WriteFormulas(string folder, string name, params string[] lines)
    {
        // CreateDirectory also returns an existing folder, and FullName makes the returned path
        // absolute.
        var path = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
        File.WriteAllLines(path, lines, Encoding.GetEncoding("GB2312"));
        return path;
    }

    [Fact]
    public async Task Scan_RanksTheFormulaThatHitsEveryDrawnIssue_AndReportsItsNewestPeriods()
    {
        // Each special is the zodiac after the last one (ids 1, 2, 3 …): 特肖+01 always hits, 特肖+11 never.
        var draws = Enumerable.Range(0, 24).Select(t => Draws.Issue("20261250", t, new[] { 41, 42, 43, 44, 45, 46, t + 1 })).ToList();
        await Draws.SyncAsync(draws);
        await XyCalculator.Instance.InitDataAsync();
        var library = Path.Combine(XyCalculator.Instance.TxDir, "jy", "批量公式");
        WriteFormulas(Path.Combine(library, "特肖"), "特肖01.txt", "[L生肖类]特肖+01");
        WriteFormulas(Path.Combine(library, "特肖"), "特肖11.txt", "[L生肖类]特肖+11");
        try
        {
            // Assert.Single expects only the always-hitting formula to reach minScore 8.
            var best = Assert.Single(await XySmartAnalyzer.Instance.AnalyzeBestSchemesAsync(string.Empty, topResults: 10, sectionType: 0, minScore: 8, codeCount: 0));

            // 24 draws give 23 consecutive pairs, so there are 23 checks and 23 hits.
            Assert.Equal(("特肖01.txt", "1项组合", 23, 23), (best.FileName, best.FormulaName, best.Hits, best.TotalChecks));
            Assert.Equal(XyAttributeCalculator.GetZodiacName(1), best.NextPredictionStr);   // after the newest special, 24 (id 12)
            Assert.Equal(CardHitTracker.Instance.CalculateRankScore(best), best.RankScore);   // its stability counted
            // Builds the expected line for issue t with zodiac id t % 12 + 1; for example, t = 23
            // gives id 12.
            string Line(int t) => $"{draws[t].IssueNumber}期: {XyAttributeCalculator.GetZodiacName(t % 12 + 1)} [{XyAttributeCalculator.GetZodiacEmoji(t % 12 + 1)}] ✅";
            var history = XySmartAnalyzer.Instance.GenerateDetailedHistoryReport(best, 3).Split('\n').Select(l => l.TrimEnd());
            // Takes the lines after the heading, skips blanks, and expects the three newest issues
            // newest first.
            Assert.Equal(new[] { Line(23), Line(22), Line(21) }, history.SkipWhile(l => l != "近期战绩:").Skip(1).Where(l => l != ""));
            Assert.Contains($"★ {best.NextPredictionStr} [{XyAttributeCalculator.GetZodiacEmoji(1)}]",
                XySmartAnalyzer.Instance.GenerateDetailedHistoryReport(XySmartAnalyzer.Instance.LastAggregation));
        }
        finally
        {
            // Removing the library and clearing recommendations keeps these files and results from
            // leaking into later scans.
            Directory.Delete(library, true);
            RecommendationAggregator.Instance.ClearRecommendations();
        }
    }

    [Fact]
    public async Task TailScan_CountsTheVotesForTailZero()
    {
        // Normal balls end in 0..5 and each special is the zodiac after the last one (ids 1, 2, 3 …).
        await Draws.SyncAsync(Enumerable.Range(0, 24).Select(t => Draws.Issue("20261256", t, new[] { 30, 41, 42, 43, 44, 45, t + 1 })));
        await XyCalculator.Instance.InitDataAsync();
        // After the newest special (id 12) 特肖+05 gives 5 (seven hits running) and 特肖+10 gives 10, tail 0.
        var path = WriteFormulas(TestEnvironment.Root, "尾0.txt", "[L生肖类]特肖+05", "[L生肖类]特肖+10");

        // Side effects are turned off, so this scan is expected to return its result without the
        // shared-state changes.
        var best = Assert.Single(await XySmartAnalyzer.Instance.AnalyzeSchemesAsync(new List<string> { path }, 50, targetType: 2, enableSideEffects: false));

        // The tails are expected in this order, 5尾 before 0尾.
        Assert.Equal(new[] { "5尾", "0尾" }, best.TopPredictionStrs);
    }

    [Fact]
    public void EliteAggregation_SharesConfidenceAmongPositiveScores_AndNamesTailsAsTheScanDoes()
    {
        // Sets only the fields the aggregation reads: prediction, name and score.
        static FormulaAnalysisResult Elite(int next, string name, double score) => new() { NextPrediction = next, NextPredictionStr = name, Score = score };
        var zodiac = XyAttributeCalculator.GetZodiacName;

        var zodiacs = XySmartAnalyzer.Instance.PerformEliteAggregation(new() { Elite(1, zodiac(1), 300), Elite(2, zodiac(2), 100), Elite(3, zodiac(3), -300) });
        var tails = XySmartAnalyzer.Instance.PerformEliteAggregation(new() { Elite(0, "0尾", 200), Elite(5, "5尾", 100) });

        // The positive scores share the confidence, 300 / 400 = 75 and 100 / 400 = 25; the
        // negative score gets 0.
        Assert.Equal(new[] { 75.0, 25.0, 0.0 }, zodiacs.Select(r => r.Confidence));
        Assert.Equal(XyAttributeCalculator.GetZodiacEmoji(1), zodiacs[0].ZodiacEmoji);
        // Tail names pass through as given, ordered by score.
        Assert.Equal(new[] { "0尾", "5尾" }, tails.Select(r => r.ZodiacName));
    }

    [Fact]
    public async Task FileTools_ReadAndWriteTheFormulaFileInGB2312()
    {
        await LoadAllBallsAlternatingAsync("20261251", 12);   // 11 pairs
        var calculator = XyCalculator.Instance;
        // The duplicate line lets the removal tool drop exactly one line. Each tool then rewrites
        // the same file, so the assertions below depend on this order.
        var path = WriteFormulas(TestEnvironment.Root, "工具.txt", "[L生肖类]特肖+06", "[L生肖类]特肖+06", "[L生肖类]特肖+03");

        Assert.Contains("已移除: 1 行", calculator.MakeXy2Paichu(path));
        var verified = calculator.MakeXy2BatchVerifyFile(path, 0, 50);
        // Of the two remaining lines, +06 hits all 11 pairs and +03 hits none.
        Assert.Contains("#001 | 准确: 100.0% (11/11)", verified);
        Assert.Contains("#002 | 准确: 0.0% (0/11)", verified);
        Assert.Contains("已变异: 2 条公式", calculator.MakeXy2Bianyi(path));
        Assert.Contains("行数: 2", calculator.MakeXy2Suiji(path));
        // Sorting puts the mutant of the +03 line first, so each bound below matches its original
        // constant.
        var constants = XyFormulaParser.ParseFromTextFile(path).Select(f => (int)f.m_nCanshu).Order().ToList();
        Assert.Equal(2, constants.Count);
        Assert.Contains(constants[0], new[] { 2, 4 });   // each constant one up or down
        Assert.Contains(constants[1], new[] { 5, 7 });
    }

    [Fact]
    public async Task SelectionAndLevels_WithNoMoreDrawsThanThePeriod_TestThePairsThereAre()
    {
        await LoadAllBallsAlternatingAsync("20261252", 12);   // fewer than the 20 periods asked
        var path = WriteFormulas(TestEnvironment.Root, "级别.txt", "[L生肖类]特肖+06", "[L生肖类]特肖+03");

        Assert.Contains("(公式2条,挑选了1条)", XyCalculator.Instance.MakeXy2Yangzheng(path));
        var levels = XyCalculator.Instance.MakeXy1JibieTiaoxuan(path, 2, new XiaZhu(), new StepOfFangan());
        // Five level headings are expected even with fewer draws than the requested period.
        Assert.Equal(5, levels.Split('\n').Count(l => l.StartsWith("★ 发现符合该级别的公式")));
    }

    [Fact]
    public async Task Selection_OfTheDefaultTarget_CountsAHitOnAnyNormalBall()
    {
        // Specials alternate 马 / 鼠 and the second normal ball carries the same zodiac; the first is always 牛.
        var horse = Draws.NumbersOf("马");
        var rat = Draws.NumbersOf("鼠");
        // The first entry of each zodiac's numbers fills the non-matching normal balls.
        var regular = new[] { "牛", "虎", "兔", "龙", "蛇" }.Select(z => Draws.NumbersOf(z)[0]).ToArray();
        await Draws.SyncAsync(Enumerable.Range(0, 12).Select(t =>
        {
            var z = t % 2 == 0 ? horse : rat;
            // The first normal ball is always 牛, while the second normal carries the issue's
            // zodiac and the special carries that zodiac's second number.
            return Draws.Issue("20261255", t, new[] { regular[0], z[0], regular[1], regular[2], regular[3], regular[4], z[1] });
        }));
        await XyCalculator.Instance.InitDataAsync();
        var path = WriteFormulas(TestEnvironment.Root, "平特.txt", "[L生肖类]特肖+06");

        // The test expects a hit on a normal ball to count under the default target.
        Assert.Contains("(公式1条,挑选了1条)", XyCalculator.Instance.MakeXy2Yangzheng(path));   // target 0, 平特
    }

    [Fact]
    public async Task SteadiestFormula_IsCrownedOnTheDrawnPairs()
    {
        await LoadAllBallsAlternatingAsync("20261253", 24);   // 23 pairs
        var library = Path.Combine(XyCalculator.Instance.TxDir, "jy", "批量公式");
        WriteFormulas(library, "a.txt", "[L生肖类]特肖+03");
        WriteFormulas(library, "b.txt", "[L生肖类]特肖+06");
        try
        {
            // The +06 file should be crowned, with a streak of 23 over the 23 pairs.
            var report = XyCalculator.Instance.CalXy1ZuijiuGongshi(new XiaZhu(), new StepOfFangan(), 0, 0);

            Assert.Contains("👑 冠军公式: b.txt", report);
            Assert.Contains("连对23次, 准确率100%", report);
        }
        finally
        {
            Directory.Delete(library, true);
        }
    }

    [Fact]
    public async Task Search_OnAShortHistory_FindsFormulasThatForetellTheZodiac()
    {
        await LoadAllBallsAlternatingAsync("20261254", 24);

        var report = XyCalculator.Instance.GongshiSearchOptimized(3, 90, 10);

        // Reads the number after "准确率:" on each smart line, trimming the closing parenthesis,
        // percent sign and carriage return.
        var rates = report.Split('\n').Where(l => l.StartsWith("[智能]")).Select(l => double.Parse(l.Split("准确率:")[1].TrimEnd(')', '%', '\r'))).ToList();
        // NotEmpty is needed because Assert.All passes on an empty list.
        Assert.NotEmpty(rates);
        Assert.All(rates, r => Assert.True(r >= 90, $"{r}"));
    }

    [Fact]
    public void Colours_OfEveryBall_MatchTheWaveColourTable()
    {
        // Seven draws holding 1..49; colour codes 1 red, 2 blue, 3 green.
        var rows = Enumerable.Range(0, 7).Select(t =>
        {
            // Row t holds normals 7t + 1 to 7t + 6 and special 7t + 7, so the seven rows cover
            // 1..49 once each.
            var d = new Tx50Data { m_nValid = 1, m_nS1 = (byte)(7 * t + 7) };
            for (int k = 0; k < 6; k++) d.m_nLuoQiuData[k] = (byte)(7 * t + k + 1);
            return d;
        }).ToList();
        var calculator = new XyAttributeCalculator();
        calculator.CalculateAllAttributes(rows);

        // Index 0 is unused, so colour codes 1 to 3 index the names directly.
        var names = new[] { "", "红波", "蓝波", "绿波" };
        // Number n is found in row (n - 1) / 7 at position (n - 1) % 7. Example: n = 10 gives row
        // 1, third ball, value 7 + 2 + 1.
        Assert.All(Enumerable.Range(1, 49), n => Assert.Equal(WaveColorHelper.GetColorName(n.ToString()),
            names[calculator.GetAttributeValue((n - 1) / 7, 0, 65 + (n - 1) % 7)]));
    }
}
