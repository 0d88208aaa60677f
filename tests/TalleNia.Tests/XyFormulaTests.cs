/*
 * Tests XyCalculator's formula verification reports, XyFormulaParser's line parsing and its reader
 * for binary .xyk formula files. Each report test first syncs twelve draws whose specials
 * alternate between two zodiacs under a series prefix, then calls InitDataAsync so the calculator
 * singleton reloads them, then matches text in a MakeXy2 report. The batch checks write formula
 * files into folders under TxDir and delete the folders in finally. XyCalculator and
 * RecommendationAggregator are single shared instances, so each test uses its own series and
 * clears what it adds.
 */
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;
using Xunit;

namespace TalleNia.Tests;

public class XyFormulaTests
{
    /// <summary>
    /// Twelve draws whose special balls alternate 马 / 鼠 (six zodiacs apart, whatever the year),
    /// loaded into XyCalculator the way the formula dialog does.
    /// </summary>
    private static async Task LoadAlternatingSpecialsAsync(string series)
    {
        await Draws.SyncAsync(Draws.AlternatingHorseRat(series, 12));
        // InitDataAsync must run after the sync for the calculator to see the new draws.
        await XyCalculator.Instance.InitDataAsync();
    }

    [Theory]
    [InlineData("[L生肖类]特肖+06", 11)]   // the next special's zodiac is always six on
    [InlineData("[L生肖类]特肖+03", 0)]
    public async Task Verification_MarksEachDrawnIssueTheFormulaForetold(string formula, int hits)
    {
        await LoadAlternatingSpecialsAsync("202612" + (10 + hits));   // a fresh series per row

        var report = XyCalculator.Instance.MakeXy2Yangzheng(formula, 6, 50);   // 6 = 特码

        // Each verified line that ends with "| ✓" counts as one hit.
        Assert.Equal(hits, report.Split('\n').Count(l => l.TrimEnd().EndsWith("| ✓")));
    }

    [Fact]
    public async Task Verification_TotalsCountOnlyDrawnIssues()
    {
        await LoadAlternatingSpecialsAsync("20261211");

        var report = XyCalculator.Instance.MakeXy2Yangzheng("[L生肖类]特肖+06", 6, 50);

        // The first draw has no predecessor to predict it, so the total is 11 rather than 12.
        Assert.Contains("总计: 11 中, 0 错", report);
        Assert.Contains("准确率: 100.0%", report);
    }

    [Fact]
    public async Task OtherVerifications_TestThePairsAmongTheDrawnIssues()
    {
        await LoadAlternatingSpecialsAsync("20261240");   // 12 drawn issues: 11 pairs
        var calculator = XyCalculator.Instance;
        const string formula = "[L生肖类]特肖+06";

        Assert.Contains("总计命中: 11 / 11 期", calculator.MakeXy2BallYangzheng(formula, 50));
        Assert.Contains("属性一致性准确率: 11/11 (100.0%)", calculator.MakeXy2RegionYangzheng(formula, 50));
        Assert.Contains("外星人命中: 4 / 11", calculator.MakeXy2AlienYangzheng(formula, 50));   // the noise is 0 on every third row

        // The batch folders.
        var folders = new[] { Path.Combine(calculator.TxDir, "批量公式"), Path.Combine(calculator.TxDir, "Xy", "批量公式") };
        // The same formula file is written to both batch folders under TxDir.
        foreach (var folder in folders) FormulaToolTests.WriteFormulas(folder, "特肖.txt", formula);
        try
        {
            // The row for the file shows 100.0 % and 11 hits.
            Assert.Matches(@"特肖\.txt\s+\| 100\.0\s+% \| 11 ", calculator.MakeXy2PlYangzheng());
            Assert.Contains("外星人命中: 4 / 11", calculator.MakeXy2PlYangzheng(17, 50));
        }
        finally
        {
            // The folders are deleted recursively so later batch runs do not pick up this formula.
            foreach (var folder in folders) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task OtherVerifications_FoldAFormulaOf49NumbersByTwelve()
    {
        await LoadAlternatingSpecialsAsync("20261242");
        var calculator = XyCalculator.Instance;
        const string formula = "[L肖位类]特肖+06";   // type 0: its values 7..18 lie in 1..49

        Assert.Contains("属性一致性准确率: 11/11 (100.0%)", calculator.MakeXy2RegionYangzheng(formula, 50));
        Assert.Contains("总计命中: 11 / 11 期", calculator.MakeXy2BallYangzheng(formula, 50));
        var folder = Path.Combine(calculator.TxDir, "批量公式");
        FormulaToolTests.WriteFormulas(folder, "肖位.txt", formula);
        try
        {
            Assert.Matches(@"肖位\.txt\s+\| 100\.0\s+% \| 11 ", calculator.MakeXy2PlYangzheng());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task ZodiacNamesOfIds_FollowThisYearsMapping()
    {
        await LoadAlternatingSpecialsAsync("20261241");   // the newest special is 鼠
        // The rat's id comes from the same mapping the report uses, so the expected text holds for
        // any year's mapping.
        var rat = XyAttributeCalculator.GetZodiacId("鼠");

        var report = XyCalculator.Instance.MakeXy1ChaXunM49(new StepOfFangan { m_iWorkType = 36 }, new XiaZhu());   // 36: the special's zodiac

        Assert.Contains("总期数: 12", report);
        Assert.Contains($"期 : 特码肖={rat}(鼠)", report);

        // The system recommendation "T02" is expected to map to the zodiac of "02", so the "T"
        // prefix is not part of the number.
        RecommendationAggregator.Instance.AddSystemTopRecommendation(new List<string> { "T02" }, "系统");
        var system = RecommendationAggregator.Instance.GetCurrentStatistics().Recommendations.Single(r => r.SourceModule == "系统推荐");
        Assert.Equal(new[] { ZodiacMappingHelper.GetZodiac("02") }, system.RecommendedZodiacs);
        // The shared aggregator is cleared so this recommendation does not show up in other tests.
        RecommendationAggregator.Instance.ClearRecommendations();
    }

    [Theory]
    [InlineData("[L生肖类]特肖+06")]
    [InlineData("[L生肖类]特肖+06=马")]
    [InlineData("[L生肖类]特肖+06=")]
    public void FormulaLine_ReadsItsTypeItemsAndConstant(string line)
    {
        var f = XyFormulaParser.ParseFormulaLine(line);

        // All three lines should give type 1, sort 0, constant 6 and a single item 36. Neither a
        // trailing "=马" nor a bare "=" changes these fields.
        Assert.Equal("1|0|6|36", $"{f.m_nType}|{f.m_nSort}|{f.m_nCanshu}|{string.Join(",", f.m_nItem.Take(f.m_nCount))}");
    }

    [Theory]
    [InlineData("[L生肖类]平二段+00", 45)]
    [InlineData("[L生肖类]特码段+00", 50)]
    [InlineData("[L生肖类]合单双大小1+00", 470)]
    public void AttributeNames_EachStandForOneAttribute(string line, int id)
    {
        Assert.Equal(id, XyFormulaParser.ParseFormulaLine(line).m_nItem[0]);
    }

    [Fact]
    public void XykFile_IsReadRecordByRecord_DroppingDeletedAndTornRecords()
    {
        // .xyk layout: type, number (int16), sort, count (int8), 36 int16 items = 78 bytes a record.
        var path = Path.Combine(TestEnvironment.Root, "特肖.xyk");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The count byte is the number of items given, and the items are zero-padded to 36
            // slots.
            void Record(short type, short number, sbyte sort, params short[] items)
            {
                w.Write(type); w.Write(number); w.Write(sort); w.Write((sbyte)items.Length);
                for (int i = 0; i < 36; i++) w.Write(i < items.Length ? items[i] : (short)0);
            }
            Record(1, 6, 0, 36);        // [L生肖类]特肖+06
            // Type -1 marks a deleted record, which the reader skips.
            Record(-1, 9, 0, 6);        // deleted
            Record(0, 3, 1, 6, 27);     // [D肖位类]特码+特码尾+03
            // Three trailing bytes are shorter than a 78-byte record, so they form a torn record
            // that must be dropped.
            w.Write(new byte[] { 1, 2, 3 });
        }

        var formulas = XyFormulaParser.ReadFromBinaryFile(path);

        // Only the first m_nCount items are printed, while the item array itself always holds 36
        // slots.
        static string Text(GongShiT g) => $"{g.m_nType}|{g.m_nNumber}|{g.m_nSort}|{string.Join(",", g.m_nItem.Take(g.m_nCount))}";
        Assert.Equal(new[] { "1|6|0|36", "0|3|1|6,27" }, formulas.Select(Text));
        Assert.All(formulas, g => Assert.Equal(36, g.m_nItem.Length));
    }
}
