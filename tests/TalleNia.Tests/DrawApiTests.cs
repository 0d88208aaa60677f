// Draws reach the DataContainer from the stand-in's draw APIs (settings DrawHistoryBaseUrl,
// LatestDrawBaseUrl) and the own backend's draw proxy and skills (setting ApiBaseUrl).
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;
using Served = TalleNia.StubServers.Draws;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class DrawApiTests(StandInServerFixture server)
{
    [Fact]
    public async Task FetchRecent_then_sync_fills_the_table_newest_first()
    {
        var issues = await MobileLotteryApiClient.Instance.FetchRecentAsync("HK", 50);
        await GlobalDataManager.SyncDataFromIssuesAsync(issues);

        // The server's own newest-first list is the expected order for every table row.
        var served = Served.Newest("CBHK", 0, 50);
        var rows = GlobalDataManager.MainData!.Rows;
        Assert.Equal(50, rows.Count);
        for (int i = 0; i < served.Count; i++)
        {
            var d = served[i];
            Assert.Equal(StandInDraws.IssueNumber("CBHK", d), rows[i]["displayissue"]);
            // The seven ball columns are read in order, with the special last.
            Assert.Equal(d.Balls, new[] { "一", "二", "三", "四", "五", "六", "特" }.Select(c => Convert.ToInt32(rows[i][c])));
            Assert.Equal(d.Zodiacs, Enumerable.Range(1, 7).Select(k => rows[i]["sx" + k].ToString()));
        }
        // The latest known issue number is the one in the top row.
        Assert.Equal(rows[0]["displayissue"], GlobalDataManager.LatestKnownIssueNumber);
        // Fifty draws at a page size of 20 take three pages: 20, 20 and 10.
        Assert.Contains(server.Received, r => r.StartsWith("/api/result?cbid=CBHK&page=3&pagesize=20"));
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task FetchRecent_after_a_call_cancelled_up_front_fetches_afresh()
    {
        // Cancelled before it starts, the first call ends at once; it must not stay the shared request.
        var cancelled = MobileLotteryApiClient.Instance.FetchRecentAsync("HK", 30, new CancellationToken(true));
        await cancelled;
        var again = MobileLotteryApiClient.Instance.FetchRecentAsync("HK", 30);

        // A new task means the cancelled call was not kept as the shared request.
        Assert.NotSame(cancelled, again);
        Assert.Equal(Served.Newest("CBHK", 0, 30).Select(d => StandInDraws.IssueNumber("CBHK", d)), (await again).Select(i => i.IssueNumber));
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task FetchLatest_falls_back_to_the_proxy_when_the_latest_draw_address_fails()
    {
        var config = ConfigService.Instance;
        // The /gone prefix makes the latest-draw address fail, and it is restored in finally.
        config.LatestDrawBaseUrl = server.BaseUrl + "/gone";
        int mark = server.Received.Count;
        try
        {
            var issue = await MobileLotteryApiClient.Instance.FetchLatestAsync("NewValrelia");

            var newest = Served.Newest("CBMACHK", 0, 1)[0];
            Assert.Equal(newest.Balls, issue.Numbers.Select(int.Parse));
            Assert.Equal(newest.DrawTime, issue.DrawTime);
            // Only requests for CBMACHK, the code that NewValrelia is fetched under, are kept,
            // with their query strings cut off.
            var paths = server.ReceivedSince(mark).Where(r => r.Contains("cbid=CBMACHK", StringComparison.OrdinalIgnoreCase))
                              .Select(r => r.Split('?')[0]).ToList();
            // The failing address is tried first, then the proxy, and nothing else.
            Assert.Equal(new[] { "/gone/USR/API/Result/getNewResultNumber.jsp", "/api/vote/proxy/latest" }, paths);
        }
        finally { config.LatestDrawBaseUrl = server.BaseUrl; }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Skills_are_reported_to_and_read_from_the_own_backend()
    {
        // The random suffix makes the skill unique, so Contains cannot match one posted by an
        // earlier run.
        string skill = "连开三期后降低同生肖权重 " + Guid.NewGuid().ToString("N")[..6];
        Assert.True(await MobileLotteryApiClient.Instance.PostSkillAsync("HK", skill, 0.9));
        Assert.Contains(skill, await MobileLotteryApiClient.Instance.GetGlobalSkillsAsync("HK"));
        server.AssertOnlyLoopback();
    }
}
