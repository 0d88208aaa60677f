/*
 * Covers the text-based data paths. LotteryDataManager saves, appends and loads a per-type data
 * file. DataMigrationService reads text lines into a repository. The remaining tests cover the
 * validation services, gap detection within a day, and parsing and rebuilding issue numbers. Tests
 * that write the OldValrelia data file delete it in finally, because each test uses the same path
 * for that type. SavedIssues stands in for the migration's repository and keeps the issues and log
 * it receives.
 */
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Managers;
using CP_ChartAnalysis.Business.Models.Betting;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Repositories;
using CP_ChartAnalysis.Data.Services;
using Xunit;

namespace TalleNia.Tests;

public class TextDataTests
{
    [Fact]
    public async Task DataFile_KeepsEachDrawWithItsTime_AndAppendsOnlyNewIssues()
    {
        var manager = new LotteryDataManager();
        // These two issues differ by the index argument; the expected load shows them drawn five
        // minutes apart.
        var first = Draws.Issue("20261240", 0, new[] { 1, 2, 3, 4, 5, 6, 7 });
        var second = Draws.Issue("20261240", 1, new[] { 11, 12, 13, 14, 15, 16, 17 });
        try
        {
            Assert.True(await manager.SaveLotteryDataAsync(LotteryType.OldValrelia, new List<LotteryIssue> { first }));
            // The append includes the already-saved first issue, and the load below still holds it
            // once, so only the second issue is added.
            Assert.True(await manager.AppendLotteryDataAsync(LotteryType.OldValrelia, new List<LotteryIssue> { first, second }));

            var loaded = await manager.LoadLotteryDataAsync(LotteryType.OldValrelia);

            // The load returns the newest issue first, and the special code is the last ball as
            // two digits (7 becomes "07").
            Assert.Equal(new[] { (second.IssueNumber, new DateTime(2026, 12, 1, 0, 5, 0), "17"), (first.IssueNumber, new DateTime(2026, 12, 1), "07") },
                loaded.Select(i => (i.IssueNumber, i.DrawTime, i.SpecialCode)));
        }
        finally
        {
            File.Delete(FilePathHelper.GetLotteryDataFilePath(LotteryType.OldValrelia));
        }
    }

    [Fact]
    public async Task Append_ToADataFileThatCannotBeRead_FailsAndKeepsTheFile()
    {
        var manager = new LotteryDataManager();
        var path = FilePathHelper.GetLotteryDataFilePath(LotteryType.OldValrelia);
        var first = Draws.Issue("20261242", 0, new[] { 1, 2, 3, 4, 5, 6, 7 });
        var second = Draws.Issue("20261242", 1, new[] { 11, 12, 13, 14, 15, 16, 17 });
        try
        {
            Assert.True(await manager.SaveLotteryDataAsync(LotteryType.OldValrelia, new List<LotteryIssue> { first }));
            // Held open exclusively elsewhere, the file can be neither read nor written.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(await manager.AppendLotteryDataAsync(LotteryType.OldValrelia, new List<LotteryIssue> { second }));

            // After the failed append, the file still holds only the first issue.
            Assert.Equal(new[] { first.IssueNumber }, (await manager.LoadLotteryDataAsync(LotteryType.OldValrelia)).Select(i => i.IssueNumber));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DocumentedLines_AreRead_AndMigratedOncePerIssue()
    {
        // Six numbers are followed by a "T"-prefixed field. That field becomes both the seventh
        // ball and the special code, and the sixth ball stays 47.
        var parsed = DataFormattingService.Instance.ParseLineToIssue("2025-11-27,25036,01,02,03,04,05,47,T12", "A");
        Assert.Equal(("47", "12", "12"), (parsed.Ball6, parsed.Ball7, parsed.SpecialCode));

        var path = Path.Combine(TestEnvironment.Root, "kaijiang.txt");
        // The file repeats one issue, has a line with unpadded numbers and ends with a line of
        // only three numbers.
        File.WriteAllLines(path, new[]
        {
            "2025/11/26 21:17, 25035, 08,09,12,28,29,47, T 12",
            "2025/11/26 21:17, 25035, 08,09,12,28,29,47, T 12",   // the same issue again
            "2025/11/27 21:17, 25036, 1,2,3,4,5,6,T7",
            "2025/11/28 21:17, 25037, 1,2,3",                    // short
        });
        var repository = new SavedIssues();

        // Two issues are migrated: the repeated issue counts once and the short line is dropped.
        Assert.Equal(2, await new DataMigrationService(repository).MigrateFromTextFileAsync(path, "A"));

        // The issue number is the type, a hyphen, the date as yyyyMMdd and the issue. Numbers are
        // padded to two digits and include the special as the seventh ball, for example "1,...,T7"
        // becomes "01,...,07" with special "07".
        Assert.Equal(new[] { ("A-2025112625035", "08,09,12,28,29,47,12", "12", "红波"), ("A-2025112725036", "01,02,03,04,05,06,07", "07", "红波") },
            repository.Issues.Select(i => (i.IssueNumber, string.Join(",", i.Numbers), i.SpecialCode, i.Color7)));
        // The time of day on the line is kept in DrawTime.
        Assert.Equal(new DateTime(2025, 11, 26, 21, 17, 0), repository.Issues[0].DrawTime);
        Assert.Equal(("SUCCESS", 2), (repository.Log.Status, repository.Log.RecordsMigrated));
    }

    [Fact]
    public async Task MigratedLines_CarryTheZodiacOfEachBall()
    {
        var path = Path.Combine(TestEnvironment.Root, "kaijiang-zodiacs.txt");
        File.WriteAllLines(path, new[] { "2026/12/01 21:17, 26335, 08,09,12,28,29,47, T 1" });
        var repository = new SavedIssues();

        await new DataMigrationService(repository).MigrateFromTextFileAsync(path, "A");

        var issue = Assert.Single(repository.Issues);
        // Animals holds the zodiac of each of the seven balls in order, as
        // ZodiacCalculationService gives it for each two-digit number. Zodiac equals the seventh
        // ball's zodiac.
        Assert.Equal(new[] { 8, 9, 12, 28, 29, 47, 1 }.Select(n => ZodiacCalculationService.Instance.RunGetZodiacSync(n.ToString("D2"))), issue.Animals);
        Assert.Equal(issue.Animal7, issue.Zodiac);
    }

    [Fact]
    public void Validation_DropsLinesWithoutNumbers_AndReportsBadDrawsAndDuplicates()
    {
        var path = Path.Combine(TestEnvironment.Root, "validate.txt");
        // The empty line and the line with only an issue and no numbers are expected to be
        // dropped. The tab-separated line is kept verbatim.
        File.WriteAllLines(path, new[] { "2026001 01,02,03,04,05,06,07", "", "2026002", "2026003\t08 09 10 11 12 13 14" });
        var good = Draws.Issue("20261241", 0, new[] { 1, 2, 3, 4, 5, 6, 7 });
        // Balls 0 and 50 lie outside 1..49; the expected errors name exactly these two, with 0
        // padded as "00".
        var bad = Draws.Issue("20261241", 1, new[] { 0, 2, 3, 4, 5, 6, 50 });

        var (valid, lines) = DataValidationService.Instance.ValidateKaijiangFile(path);
        var manager = new DataValidationManager();
        // The good issue is passed twice, so the report should count 3 records, 2 valid ones (the
        // bad issue fails), and list the good issue number once as a duplicate.
        var report = manager.CheckDataIntegrity(new List<LotteryIssue> { good, good, bad });

        Assert.True(valid);
        Assert.Equal(new[] { "2026001 01,02,03,04,05,06,07", "2026003\t08 09 10 11 12 13 14" }, lines);
        Assert.True(manager.ValidateLotteryIssue(good).IsValid);
        Assert.Equal(new[] { "号码 00 超出有效范围 (1-49)", "号码 50 超出有效范围 (1-49)" }, manager.ValidateLotteryIssue(bad).Errors);
        Assert.Equal((true, 3, 2, good.IssueNumber), (report.HasIssues, report.TotalRecords, report.ValidRecords, Assert.Single(report.DuplicateIssues)));
    }

    [Fact]
    public void Gaps_AreTheMissingNumbersWithinEachDay()
    {
        var issues = new[] { "CBMO5HK-20261201-001", "CBMO5HK-20261201-002", "CBMO5HK-20261201-005", "CBMO5HK-20261202-003" }
            .Select(n => new LotteryIssue { IssueNumber = n }).ToList();

        // Only numbers between the lowest and highest issue of a day count as gaps. Day 20261201
        // has 001, 002 and 005, so 003 and 004 are missing. Day 20261202 has only 003, so nothing
        // before it is reported.
        Assert.Equal(new[] { "CBMO5HK-20261201-003", "CBMO5HK-20261201-004" }, GapDetectionService.Instance.DetectGaps(issues, "CBMO5HK"));
    }

    /// <summary>
    /// The rows cover the standard form, type-year-issue (dated 1 January), an 11-digit
    /// date-and-issue, a 7-digit year-and-issue, and an impossible month 13. The last row parses as
    /// Invalid and has no standard form to rebuild.
    /// </summary>
    [Theory]
    [InlineData("CBMO5HK-20261201-005", "[CBMO5HK] 2026-12-01 #5", "CBMO5HK-20261201-005")]
    [InlineData("CBHK-2025-123", "[CBHK] 2025-01-01 #123", "CBHK-20250101-123")]
    [InlineData("20240622110", "[] 2024-06-22 #110", "-20240622-110")]
    [InlineData("2024110", "[] 2024-01-01 #110", "-20240101-110")]
    [InlineData("CBMO5HK-20261301-005", "[Invalid] ", null)]
    public void IssueNumbers_ParseEveryFormat_AndRebuildTheStandardOne(string issue, string parsed, string standard)
    {
        var p = IssueNumberParser.Parse(issue);

        Assert.Equal(parsed, p.ToString());
        if (standard != null)
            Assert.Equal(standard, IssueNumberParser.Generate(p.LotteryType, p.Date, p.IssueNum));
    }

    /// <summary>The repository the migration writes to, keeping what it is given.</summary>
    private sealed class SavedIssues : ILotteryRepository
    {
        /// <summary>
        /// Issues grows across batch calls, and BatchSaveIssueDataAsync returns the running total.
        /// </summary>
        public List<LotteryIssue> Issues = new();
        public MigrationLog Log;
        public Task<int> GetTotalCountAsync(string lotteryType = null) => Task.FromResult(Issues.Count);
        /// <summary>
        /// Only the most recent migration log is kept.
        /// </summary>
        public Task<int> AddMigrationLogAsync(MigrationLog log) { Log = log; return Task.FromResult(1); }
        public Task<int> BatchSaveIssueDataAsync(IEnumerable<LotteryIssue> issues, string lotteryType) { Issues.AddRange(issues); return Task.FromResult(Issues.Count); }
        public void Dispose() { }
    }
}
