using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using TalleNia.Services;
using TalleNia.ViewModels;
using Xunit;

namespace TalleNia.Tests;

/// <summary>Monitoring: the module asks for a report, MonitorService answers it for the current lottery.</summary>
[Collection(StandInCollection.Name)]
public class MonitorTests(StandInServerFixture server)
{
    [Fact]
    public async Task A_refresh_request_brings_the_report_of_the_last_200_draws_and_too_few_draws_are_said_so()
    {
        var module = TestApp.Get<MonitorViewModel>().Module;
        var type = GlobalDataManager.CurrentLotteryType;
        var start = DateTime.Now;
        await TestApp.OnMain(() => module.RefreshDataCommand.Execute(null));
        await Wait.Until(() => module.MonitorReport?.GeneratedTime >= start);

        var report = module.MonitorReport;
        Assert.Equal(type, report.LotteryType);
        // the stand-in's draws behind the 200 issues the service read
        var window = await LotterySyncManager.Instance.GetRecentIssuesAsync(type, 200);
        var draws = StandInDraws.Of(type, window);
        Assert.Equal(draws.Select(d => d.Balls), window.Select(i => i.Numbers.Select(int.Parse).ToArray()));
        var specialMiss = Enumerable.Range(1, 49).Select(n => (n, miss: draws.FindIndex(d => d.Balls[6] == n) is var i && i >= 0 ? i : 200));
        Assert.Equal(specialMiss.OrderByDescending(x => x.miss).Take(5).Select(x => (x.n.ToString("D2"), x.miss)),
                     report.TopNumberOmissions.Select(o => (o.Key, o.SpecialOmission)));
        Assert.NotEmpty(report.Summary);

        // a lottery this phone never loaded, while the draw servers can't be reached
        var config = ConfigService.Instance;
        CustomLotteryService.Instance.Add("离线彩", "CBI12AOFF");
        GlobalDataManager.SetLotteryTypeQuiet("CBI12AOFF");
        config.DrawHistoryBaseUrl = config.ApiBaseUrl = server.BaseUrl + "/gone";
        try
        {
            start = DateTime.Now;
            await TestApp.OnMain(() => module.RefreshDataCommand.Execute(null));
            await Wait.Until(() => module.MonitorReport?.GeneratedTime >= start);
            Assert.Equal("CBI12AOFF", module.MonitorReport.LotteryType);
            Assert.Equal("数据基准不足50期，无法生成深度监控报告", module.MonitorReport.Summary);
            Assert.Empty(module.MonitorReport.TopNumberOmissions);
        }
        finally
        {
            config.DrawHistoryBaseUrl = config.ApiBaseUrl = server.BaseUrl;
            GlobalDataManager.SetLotteryTypeQuiet(type);
            CustomLotteryService.Instance.Remove("CBI12AOFF");
        }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public void Summary_CallsANumberDueWithinItsAverageGapAnImmediateReturn()
    {
        // 60 draws of seven consecutive numbers, wrapping round 49: every number comes every 7 draws.
        // The newest specials are 28, 21, 14, 07, 49, 42, 35: only 35 (6 draws ago) has a gap score.
        var history = Enumerable.Range(0, 60).Select(t => Draws.Issue("20991210", t,
            Enumerable.Range(0, 7).Select(k => (7 * t + k) % 49 + 1).ToArray())).ToList();

        var report = LotteryMonitorService.Instance.GenerateReport("CBMO5HK", history);

        Assert.Equal(("35", 6), (report.TopScorers[0].Key, report.TopScorers[0].SpecialOmission));
        // 6 draws is within 35's average gap of 7
        Assert.Contains("累积遗漏 6 期 (即时回归)", report.Summary);
    }
}
