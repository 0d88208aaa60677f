/*
 * Checks that the CSV export writes a UTF-8 byte order mark, then a header and one row per result
 * in list order, under both zh-CN and de-DE as the current culture. Rows are compared as whole
 * lines, so the rank, the quoting of text fields and the number formats are all fixed. Because
 * de-DE writes decimals with a comma, expecting "62.5" in both runs shows that the export's
 * numbers don't follow the current culture.
 */
using System.Globalization;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;
using Xunit;

namespace TalleNia.Tests;

public class ExportTests
{
    [Theory]
    [InlineData("zh-CN")]
    [InlineData("de-DE")]
    public void Csv_HasTheHeaderAndOneRowPerResult(string culture)
    {
        // The second result leaves CurLianRight and RecentHits unset, so its row must show 0 and
        // an empty quoted field.
        var results = new List<FormulaAnalysisResult>
        {
            new()
            {
                FileName = "特肖精选.xyk", FormulaName = "[L生肖类]特肖+06=", HitRate = 62.5, CurLianRight = 3, MaxLianRight = 5, Score = 87.25,
                RecentHits = { new PeriodPrediction { Period = "2026120", ZodiacName = "马" }, new PeriodPrediction { Period = "2026121", ZodiacName = "鼠" } },
                NextPeriodPrediction = new PeriodPrediction { Period = "2026122", ZodiacName = "马" },
            },
            new()
            {
                FileName = "平肖.txt", FormulaName = "[D平肖类]一肖+02=", HitRate = 40, MaxLianRight = 2, Score = 10.5,
                NextPeriodPrediction = new PeriodPrediction { Period = "2026122", ZodiacName = "牛" },
            },
        };
        var path = Path.Combine(TestEnvironment.Root, "智能分析结果.csv");
        // The culture is restored in finally, so a failing export doesn't leave the thread's
        // culture changed for later tests.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            new ExportService().ExportToCsv(results, path);
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }

        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path)[..3]);   // BOM, so Excel reads the Chinese
        // Ranks are 1-based in list order. The hit rate keeps at least one decimal (40 → 40.0) and
        // the score two (10.5 → 10.50). Recent hits are joined with spaces as period→zodiac.
        Assert.Equal(new[]
        {
            "排名,文件名,公式名称,命中率(%),连准期数,最大连准,综合评分,最近连中,未来预测",
            "1,\"特肖精选.xyk\",\"[L生肖类]特肖+06=\",62.5,3,5,87.25,\"2026120→马 2026121→鼠\",\"2026122→马\"",
            "2,\"平肖.txt\",\"[D平肖类]一肖+02=\",40.0,0,2,10.50,\"\",\"2026122→牛\"",
        }, File.ReadAllLines(path));
    }
}
