/*
 * Tests for the home panorama, the robot prompts it hands to the chat, the tools hub routes, and
 * the tema, pingxiao, expert and backtest screens. Each screen comes from the app's service
 * container, and its bound values are compared with draws fetched through the same lottery client
 * or synced in by the test. The tests share global state: GlobalDataManager.CurrentLotteryType,
 * preferences, the XyCalculator data, the AI judgment cache and the RecommendationAggregator
 * singleton. Tests that change the lottery, preferences or the aggregator put them back in finally
 * blocks or at their end. Wait.Until polls each condition on the UI thread, because bound values
 * change there.
 */
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The home (panorama), its robot prompts into the chat, and the tema, pingxiao, expert and backtest
/// screens, taken from the app's container behind the licence gate, on the stand-in server's draws.
/// </summary>
[Collection(StandInCollection.Name)]
public class HomeAndAnalysisTests(StandInServerFixture server)
{
    /// <summary>
    /// Read on every use, so after the picker switches lotteries it gives the new id rather than
    /// one captured earlier.
    /// </summary>
    static string Type => GlobalDataManager.CurrentLotteryType;

    /// <summary>
    /// Both wait conditions matter: an idle flag alone would let the test read the history before
    /// the deduction for the next period is in it.
    /// </summary>
    static async Task<PanoramaViewModel> LoadedHome()
    {
        var vm = await TestApp.OnMain(() => TestApp.Get<PanoramaViewModel>());
        await Wait.Until(() => !vm.IsLoading && vm.DeductionHistory.Any(d => d.IssueNumber == vm.NextPeriod), 90);
        return vm;
    }

    [Fact]
    public async Task Home_FillsLotteriesPeriodsAndADeductionFromTheSyncedDraws_AndThePickerSetsTheCurrentLottery()
    {
        var vm = await LoadedHome();
        // Expected values come from the client the app itself uses; draws[0] is the newest draw.
        var draws = await MobileLotteryApiClient.Instance.FetchRecentAsync(Type, 50);

        Assert.Equal(LotteryTypeRegistry.GetAllNames(), vm.AvailableLotteryTypes);
        Assert.Equal(LotteryTypeRegistry.GetNameById(Type), vm.SelectedLotteryType);
        Assert.Equal(draws[0].IssueNumber, vm.CurrentPeriod);
        Assert.Equal(GlobalDataManager.CalculateNextIssue(draws[0].IssueNumber, Type, true), vm.NextPeriod);
        var deduction = vm.DeductionHistory.First(d => d.IssueNumber == vm.NextPeriod);
        // The deduction's special zodiacs are the report's Zodiac9 joined with commas, and it must
        // hold exactly nine items.
        Assert.Equal(string.Join(",", vm.AdvancedReport!.Zodiac9), deduction.TeXiao);
        Assert.Equal(9, deduction.TeXiaoItems.Count);
        // Core recommendations are Codes5 as two-digit strings, e.g. 7 becomes "07".
        Assert.Equal(vm.AdvancedReport.Codes5.Select(c => c.ToString("D2")), vm.CoreRecommendations);
        var page = await HeadlessDialogs.PageFromContainer<PanoramaPage>();
        // The visual tree is UI state, so the label texts are read on the main thread.
        var labels = await TestApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList());
        Assert.Contains("当前期: " + vm.CurrentPeriod, labels);
        Assert.Contains("特肖: " + deduction.TeXiao, labels);
        Assert.Contains(vm.RobotPrompts[0], labels);
        // This counts every zodiac over all seven balls of the 50 draws and keeps the highest
        // count. If one zodiac appears 23 times, the first high-frequency line must end in " 23次".
        var topZodiac = draws.SelectMany(d => new[] { d.Animal1, d.Animal2, d.Animal3, d.Animal4, d.Animal5, d.Animal6, d.Animal7 })
            .GroupBy(z => z).Max(g => g.Count());
        Assert.EndsWith($" {topZodiac}次", vm.HighFreqZodiacs[0]);

        // A deduction made before the newest draw is settled: its special zodiac hit, moved to the past ones.
        var settled = new DeductionResult
        {
            LotteryType = Type,
            IssueNumber = GlobalDataManager.CalculateNextIssue(draws[1].IssueNumber, Type, true),
            TeXiao = draws[0].Animal7,
            Pingwei = (int.Parse(draws[0].Ball7) % 10 + 1) % 10 + "尾",
        };
        // The history collection is bound to the view, so it is changed on the main thread. The
        // settled deduction sits for the issue after draws[1], and its tail is one past the
        // special's, wrapping 9 to 0: special 37 gives "8尾", special 29 gives "0尾".
        await TestApp.OnMain(() => vm.DeductionHistory.Add(settled));
        await TestApp.OnMain(() => vm.LoadCommand.ExecuteAsync(null));
        // Assert.Same requires the deduction object itself to move to the front of the past
        // deductions on reload.
        Assert.Same(settled, vm.PreviousDeductions[0]);
        Assert.DoesNotContain(settled, vm.DeductionHistory);
        Assert.True(settled.TeXiaoHit);
        Assert.Equal("√ 命中", settled.HitStatusText);
        var flatTails = draws[0].Numbers.Take(6).Select(n => (int.Parse(n) % 10).ToString());
        // The flat tail may or may not appear among the first six balls' tails, so the hit flag is
        // only required to match that lookup.
        Assert.Equal(flatTails.Contains(settled.Pingwei.TrimEnd('尾')), settled.PingweiHit);

        // The previous selection is kept so the finally block can restore it even if the HK wait
        // fails, since later tests read the global lottery type.
        var original = vm.SelectedLotteryType;
        try
        {
            // The picker takes a display name, and setting it switches the global type to the
            // matching id.
            await TestApp.OnMain(() => vm.SelectedLotteryType = "港彩");
            Assert.Equal("HK", GlobalDataManager.CurrentLotteryType);
            var hk = await MobileLotteryApiClient.Instance.FetchRecentAsync("HK", 1);
            // The switch is done only when loading has stopped and the current period is HK's
            // newest issue.
            await Wait.Until(() => !vm.IsLoading && vm.CurrentPeriod == hk[0].IssueNumber, 90);
        }
        finally
        {
            await TestApp.OnMain(() => vm.SelectedLotteryType = original);
            // The restore starts another load; waiting it out keeps the next test from seeing a
            // half-loaded home.
            await Wait.Until(() => !vm.IsLoading, 90);
        }
        Assert.Equal(LotteryTypeRegistry.GetIdByName(original), GlobalDataManager.CurrentLotteryType);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task RobotPrompt_ReachesTheChat_AndIsRecordedAsRecent()
    {
        var home = await LoadedHome();
        var chat = await TestApp.OnMain(() => TestApp.Get<ChatViewModel>());
        // Executing a prompt rewrites the usage map and recent list, so both are saved here and
        // written back in finally.
        var saved = (Preferences.Get("RobotPromptUsageMap", ""), Preferences.Get("RobotPromptRecentList", ""));
        try
        {
            // A prompt naming the next period is taken, so the prompt is tied to what the home
            // just loaded.
            var prompt = home.RobotPrompts.First(p => p.Contains(home.NextPeriod));
            // These counts mark where this test's messages and server requests begin, so the
            // assertions look only at what follows.
            var before = chat.Messages.Count;
            var mark = server.Received.Count;

            // The command runs on the home view model, but the result is read from the separately
            // resolved chat view model. The wait needs the user message plus a reply, and the chat
            // no longer busy.
            await TestApp.OnMain(() => home.SelectRobotPromptCommand.ExecuteAsync(prompt));
            await Wait.Until(() => chat.Messages.Count >= before + 2 && !chat.IsBusy, 90);

            Assert.Equal(prompt, chat.Messages[before].Text);
            Assert.True(chat.Messages[before].IsUser);
            Assert.False(chat.Messages[before + 1].IsUser);
            Assert.DoesNotContain("异常", chat.Messages[before + 1].Text);
            Assert.Contains(server.ReceivedSince(mark), r => r.Contains("/chat/"));
            // The pending prompt preference must be empty once delivered, so the prompt is not
            // delivered a second time.
            Assert.Equal("", Preferences.Get("PendingRobotPrompt", ""));
            // The prompt just used moves to the front of the home's prompt list.
            Assert.Equal(prompt, home.RobotPrompts[0]);
        }
        finally
        {
            Preferences.Set("RobotPromptUsageMap", saved.Item1);
            Preferences.Set("RobotPromptRecentList", saved.Item2);
        }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task ToolsHub_ListsThePagesNoOneCouldReach_AndTheirRoutesOpenThem()
    {
        // Touching Services builds the app container before anything is resolved from it.
        _ = TestApp.Services;
        var tools = TestApp.Get<ToolsHubViewModel>().Tools;
        // Running AppShell's static constructor puts in place whatever its static initialisation
        // registers before routes are resolved below.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(AppShell).TypeHandle);
        foreach (var route in new[] { "TemaPage", "PingxiaoPage", "StatsPage", "PatternStatisticsPage", "MonitorPage", "MivaVikPage", "HistoryPage", "InteractiveRoadmapPage", "AboutPage" })
        {
            // Each route must appear exactly once in the hub's list.
            Assert.Single(tools, t => t.Route == route);
            // Each page is created from its route through the container, with the app's resources
            // available, and must be the page type the route names.
            var page = await HeadlessDialogs.WithAppResources(() => Routing.GetOrCreateContent(route, TestApp.Services));
            Assert.Equal(route, page.GetType().Name);
            // The page's own load ends before the next test.
            if (page.BindingContext is BaseViewModel vm) await Wait.Until(() => !vm.IsBusy, 90);
        }
        RecommendationAggregator.Instance.ClearRecommendations(); // what the tema page pushed
    }

    [Fact]
    public async Task Tema_FirstLoad_CarriesTheNewestPeriodAndItsRecommendations()
    {
        // A formula library of 特肖+01 … 特肖+12, a file each; the calculator holds the draws as
        // they stood before the newest, as another screen may have left it.
        var library = Path.Combine(TestEnvironment.LocalAppData, "Data", MobileLotteryApiClient.GetCbid(Type), "jy", "批量公式");
        // Twelve files are written, one per offset from 01 to 12, each holding one formula.
        for (int k = 1; k <= 12; k++)
            FormulaToolTests.WriteFormulas(Path.Combine(library, "特肖"), $"特肖{k:D2}.txt", $"[L生肖类]特肖+{k:D2}");
        // A draw landing between the sync and the fetch below would make the page and the expected
        // list disagree, so one due within 30 s is waited out.
        await StandInDraws.WaitOutDrawDueWithin(30);
        // Skip(1) drops the newest of 51 draws, so the synced data and calculator stop one draw
        // short. The screen must still report the newest period.
        await GlobalDataManager.SyncDataFromIssuesAsync((await MobileLotteryApiClient.Instance.FetchRecentAsync(Type, 51)).Skip(1).ToList());
        await XyCalculator.Instance.InitDataAsync();

        var vm = await TestApp.OnMain(() => TestApp.Get<TemaViewModel>());
        await Wait.Until(() => vm.StatusText.StartsWith("分析完成"), 90);
        // The formula library is removed once the analysis is done, so later tests do not load it.
        Directory.Delete(library, true);
        var drawn = await MobileLotteryApiClient.Instance.FetchRecentAsync(Type, 50);
        var newest = drawn[0].IssueNumber;

        // The elite list follows these draws: of the twelve, the formula that turns each zodiac id
        // (01's zodiac is 1) into the next's by this step has hit the newest draws in a row.
        var ids = drawn.Select(i => (int.Parse(i.Ball7) - 1) % 12 + 1).ToList();
        // The step is the id change from the second-newest to the newest draw, taken mod 12: ids 5
        // then 3 give step 2, and ids 1 then 11 also give 2.
        int step = (ids[0] - ids[1] + 12) % 12;
        // Adjacent pairs from the newest onward are counted while their difference equals the
        // step. For ids 5, 3, 1, 4 the differences are 2, 2, 9, so the streak is 2.
        int streak = ids.Zip(ids.Skip(1), (a, b) => (a - b + 12) % 12).TakeWhile(d => d == step).Count();
        // The formula continues one more step and wraps to 1..12: id 5 with step 2 gives
        // (5+2+11)%12+1 = 7, and id 11 with step 2 gives 1.
        var next = XyAttributeCalculator.GetZodiacName((ids[0] + step + 11) % 12 + 1);
        Assert.Contains(vm.Recommendations, r => r.SourceModule == "🔥 1项组合 ★1" && r.RecommendedZodiacs.SequenceEqual(new[] { next }) && r.Description.Contains($"连准: {streak}期"));

        Assert.Equal(newest, vm.CurrentPeriod);
        Assert.Equal(GlobalDataManager.CalculateNextIssue(newest, Type, true), vm.NextPeriod);
        Assert.Contains(vm.Recommendations, r => r.SourceModule == "❄️ 冷门遗漏防线");
        Assert.All(vm.Recommendations, r => Assert.Equal(vm.NextPeriod, r.Issue));
        // 热门特码: the most drawn specials of the 50 draws, with their counts
        var specials = drawn.Select(i => int.Parse(i.Ball7)).ToList();
        // Tied specials can be listed in any order, so this compares only the twelve highest
        // counts in descending order; the next line checks each shown number's count.
        Assert.Equal(specials.GroupBy(n => n).Select(g => g.Count()).OrderByDescending(c => c).Take(12), vm.TopNumbers.Select(n => n.Count));
        Assert.All(vm.TopNumbers, n => Assert.Equal(specials.Count(s => s == n.Number), n.Count));
        // Ranks of one zodiac make one entry.
        Assert.Equal(vm.Recommendations.Count, vm.Recommendations.Select(r => r.SourceModule + string.Join(",", r.RecommendedNumbers)).Distinct().Count());

        // A reload within the debounce window reports done instead of staying at the collision step.
        await TestApp.OnMain(() => vm.LoadDataCommand.ExecuteAsync(null));
        Assert.StartsWith("分析完成", vm.StatusText);
        // Dispose runs on the main thread because the view model is bound there.
        await TestApp.OnMain(vm.Dispose);
        RecommendationAggregator.Instance.ClearRecommendations();
    }

    [Fact]
    public async Task Pingxiao_ButtonsAndCaptionsHaveText_AndHitHistoryShowsHitOrMiss()
    {
        var page = await TestApp.OnMain(() => TestApp.Get<PingxiaoPage>());
        var vm = (PingxiaoViewModel)page.BindingContext;
        // The page's own load must be finished and the first recommendation present before the
        // tree is read.
        await Wait.Until(() => !vm.IsBusy && vm.Recommendation1 != null, 90);

        var (buttons, labels) = await TestApp.OnMain(() =>
        {
            var all = page.GetVisualTreeDescendants();
            return (all.OfType<Button>().Select(b => b.Text).ToList(), all.OfType<Label>().Select(l => l.Text).ToList());
        });
        // The page shows exactly these two buttons, in this order.
        Assert.Equal(new[] { "AI 深度研判", "清除" }, buttons);
        Assert.Contains("推荐生肖: " + vm.Recommendation1!.RecommendedZodiac, labels);
        Assert.Contains("下一期: " + vm.NextPeriod, labels);
        // Labels reading exactly 中 or 挂 are joined in tree order. They must spell recommendation
        // 1's history and then recommendation 2's, with true as 中: [true, false] plus [false]
        // gives "中挂挂".
        var shown = string.Concat(labels.Where(t => t is "中" or "挂"));
        var expected = string.Concat(vm.Recommendation1.HitHistory.Concat(vm.Recommendation2!.HitHistory).Select(h => h ? "中" : "挂"));
        Assert.Equal(expected, shown);
        await TestApp.OnMain(vm.Dispose);
    }

    [Fact]
    public async Task Expert_RunsTheOneKeyDeduction_ShowsItsReportWithProgress_AndHandsItOn()
    {
        _ = TestApp.Services;
        await TestApp.LoadDrawsAsync(100);
        // Clearing the cache makes the page's load run the deduction itself, which the handler
        // below observes.
        AIJudgmentService.Instance.InvalidateJudgmentCache();
        var page = await HeadlessDialogs.PageFromContainer<ExpertAnalysisPage>();
        var vm = (ExpertAnalysisViewModel)page.BindingContext;
        var seen = new List<string>();
        // The handler is attached before the wait so no change is missed. The expected sequence
        // allows 100% to be seen only once, between start and stop.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.IsDeducing)) seen.Add(vm.IsDeducing ? "start" : "stop");
            if (e.PropertyName == nameof(vm.DeductionProgress) && vm.DeductionProgress >= 1) seen.Add("100%");
        };
        // "---" is the target issue shown until a report is in.
        await Wait.Until(() => !vm.IsBusy && vm.TargetIssue != "---", 90);

        // The report the page produced is the one now cached for the lottery, and every shown
        // field must come from it.
        var report = AIJudgmentService.Instance.GetCachedReport(Type);
        Assert.NotNull(report);
        Assert.Equal(report.TargetIssue, vm.TargetIssue);
        Assert.Equal(report.PredictedZodiacs, vm.PredictedZodiacs);
        Assert.Equal(string.Join(",", report.Pingxiao), vm.Pingxiao);
        Assert.Equal(string.Join(",", report.Pingwei), vm.Pingwei);
        Assert.NotEmpty(vm.Pingxiao);
        Assert.NotEmpty(vm.Pingwei);
        Assert.Equal(new[] { "start", "100%", "stop" }, seen);
        var labels = await TestApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList());
        Assert.Contains("平肖：" + vm.Pingxiao, labels);
        Assert.Contains("平尾：" + vm.Pingwei, labels);
        await TestApp.OnMain(vm.Dispose);
    }

    [Fact]
    public async Task Backtest_KanxiaoLinesShowTheJudgmentJustMade_AndEachRowIsTheLibrarysBacktest()
    {
        _ = TestApp.Services;
        await TestApp.LoadDrawsAsync(100);
        // The judgment runs first, so the backtest view model's kanxiao lines are built from this
        // report when it is resolved.
        var report = await AIJudgmentService.Instance.PerformAdvancedJudgmentAsync(Type, 20, 20, 0);
        var vm = await TestApp.OnMain(() => TestApp.Get<BacktestViewModel>());

        Assert.Equal($"第 {report.TargetIssue} 期九肖：{report.PredictedZodiacs}", vm.KanxiaoHintLine);
        // An empty exclusion list gives the "本期未砍" line; otherwise the excluded zodiacs are joined
        // with commas.
        Assert.Equal(report.TeXiaoExcluded.Count == 0 ? "砍肖：本期未砍" : "砍肖：" + string.Join(",", report.TeXiaoExcluded), vm.KanxiaoStatusLine);

        await TestApp.OnMain(() => vm.StartTestCommand.ExecuteAsync(null));
        // The calculator is reloaded and the library backtest is run for the view model's period,
        // so each hit text can be checked as hits over rows, e.g. "12/20".
        await XyCalculator.Instance.InitDataAsync();
        var library = await AIJudgmentService.Instance.RunBacktestAsync(Type, vm.TestPeriod);
        Assert.NotEmpty(library);
        Assert.Equal($"{library.Count(r => r.Hit9)}/{library.Count}", vm.JiuXiaoHitText);
        Assert.Equal($"{library.Count(r => r.HitCodes20)}/{library.Count}", vm.JiuXiaoCutHitText);
        Assert.Equal($"{library.Count(r => r.IsAnyCodeHit)}/{library.Count}", vm.JiuXiaoAutoCutHitText);
    }

    [Fact]
    public async Task Backtest_PrecisionAndRecall_CountThePredictedAndTheDrawnZodiacs()
    {
        // 30 draws of seven zodiacs each; the backtest predicts three a period.
        await Draws.SyncAsync(Draws.HotAndCold("20261256", "马", "鼠"));

        // The configuration named 精确率 covers 20 periods.
        var result = BacktestEngine.Instance.RunBacktest(BacktestConfigService.Instance.CreateConfiguration("精确率", 20));

        var hits = result.PeriodResults.Sum(p => p.CorrectCount);
        // Precision divides the hits by the 3 zodiacs predicted in each of 20 periods, and recall
        // by the 7 drawn. With 15 hits that is 15/60 = 0.25 and 15/140 ≈ 0.107.
        Assert.Equal(((double)hits / (3 * 20), (double)hits / (7 * 20)), (result.Precision, result.Recall));
        Assert.True(result.Precision > 0);
    }

    [Fact]
    public async Task Judgment_LiveRun_PenalisesTheNewestDrawsZodiac_NotTheOldests()
    {
        // 30 draws whose specials run 01..30, oldest first: 01's zodiac is not that of 29 or 30.
        await Draws.SyncAsync(Enumerable.Range(0, 30).Select(t => Draws.Issue("20261255", t, new[] { 41, 42, 43, 44, 45, 46, t + 1 })));
        // The calculator reload and the cleared cache make the judgment below read these draws and
        // not an earlier report.
        await XyCalculator.Instance.InitDataAsync();
        AIJudgmentService.Instance.InvalidateJudgmentCache();

        var report = await AIJudgmentService.Instance.PerformAdvancedJudgmentAsync(Type, 20, 20, 0);

        string Zodiac(int special) => XyAttributeCalculator.GetZodiacName(XyAttributeCalculator.GetZodiacOfNumber(special));
        var breakdowns = report.Tuning.ZodiacBreakdowns.ToDictionary(b => b.Zodiac);
        // The newest special's zodiac must be penalised below 0.999, while the oldest special's
        // zodiac keeps a factor of exactly 1 to six places.
        Assert.True(breakdowns[Zodiac(30)].RecentPenaltyFactor < 0.999);
        Assert.Equal(1, breakdowns[Zodiac(1)].RecentPenaltyFactor, 6);
    }
}
