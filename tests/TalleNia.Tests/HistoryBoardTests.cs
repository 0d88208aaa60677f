/*
 * Enables the history board module, takes its view model from the view's BindingContext, and waits
 * until it holds 100 rows with the first 10 shown. Each ball is then checked against the test
 * server's draw for that issue: number, wave name, background colour and 家/野. Highlight is a
 * toggle that paints matching balls gold, and copying a row puts one line of text on the
 * clipboard. The lottery is then switched to HK and back, and the module is reactivated, to show
 * that the board reloads its own lottery's draws. The module's enabled flag and the lottery type
 * are put back in finally.
 */
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using TalleNia.Modules.Core;
using TalleNia.Modules.Implements.History;
using TalleNia.ViewModels;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The history board module: the current lottery's draws as rows with wave colour and 家/野; highlight and copy;
/// its own draws again when the 模块 tab is shown after another lottery was chosen and this one again.
/// </summary>
[Collection(StandInCollection.Name)]
public class HistoryBoardTests(StandInServerFixture server)
{
    /// <summary>
    /// Zodiacs counted as 家; every other zodiac is expected to show 野.
    /// </summary>
    static readonly string[] Domestic = { "牛", "马", "羊", "鸡", "狗", "猪" };

    [Fact]
    public async Task Rows_show_the_draws_colours_and_jiaye_a_ball_can_be_highlighted_a_row_copied_and_switching_back_shows_them_again()
    {
        _ = TestApp.Services;
        var module = ModuleManager.Instance.AllModules.OfType<HistoryStandModule>().Single();
        // Saved so the finally block can put both back.
        var (enabled, type) = (module.IsEnabled, GlobalDataManager.CurrentLotteryType);
        module.IsEnabled = true;
        var vm = await TestApp.OnMain(() => (HistoryStandViewModel)((Microsoft.Maui.Controls.View)module.GetView()).BindingContext);
        try
        {
            // Rows fill in the background; the view model is polled until loading is done and both
            // lists have their full size.
            await Wait.Until(() => !vm.IsBusy && vm.FullHistoryRows.Count == 100 && vm.HistoryRows.Count == 10);
            var cbid = MobileLotteryApiClient.GetCbid(type);
            var served = StandInDraws.ByIssueNumber(type);
            var rows = vm.FullHistoryRows.ToList();
            Assert.Equal(rows.Take(10), vm.HistoryRows);
            foreach (var row in rows)
            {
                // A row whose issue number is not among the 1000 newest served draws fails here
                // with a missing key.
                var draw = served[row.IssueNumber];
                for (int p = 1; p <= 7; p++)
                {
                    int n = draw.Balls[p - 1];
                    Assert.Equal(n.ToString("D2"), row.GetBall(p));
                    Assert.Equal(Waves.Name(n), Prop<string>(row, "Color", p));
                    Assert.Equal(Color.FromArgb(Waves.Hex(n)), Prop<Color>(row, "BgColor", p));
                    Assert.Equal(Domestic.Contains(draw.Zodiacs[p - 1]) ? "家" : "野", Prop<string>(row, "JiaYe", p));
                }
            }

            // The special ball of the newest row; executing the command a second time with the
            // same ball clears the highlight.
            var ball = rows[0].Ball7;
            await TestApp.OnMain(() => vm.HighlightCommand.Execute(ball));
            foreach (var row in rows)
                for (int p = 1; p <= 7; p++)
                    Assert.Equal(row.GetBall(p) == ball, Prop<Color>(row, "BgColor", p) == Colors.Gold);
            await TestApp.OnMain(() => vm.HighlightCommand.Execute(ball));
            Assert.Null(vm.HighlightedBall);
            // Once the highlight is cleared, the ball goes back to its wave colour.
            Assert.Equal(Color.FromArgb(Waves.Hex(int.Parse(ball))), rows[0].BgColor7);

            await vm.CopyRowCommand.ExecuteAsync(rows[0]);
            var d0 = served[rows[0].IssueNumber].Balls.Select(b => b.ToString("D2")).ToList();
            // Expected clipboard text is "issue: six balls + special", each ball written with two
            // digits.
            Assert.Equal($"{rows[0].IssueNumber}: {string.Join(" ", d0.Take(6))} + {d0[6]}", await Clipboard.Default.GetTextAsync());

            // The board shows 港彩 while it is the lottery; this lottery is chosen again and the 模块 tab shown.
            GlobalDataManager.SetLotteryTypeQuiet("HK");
            await vm.LoadAsync();
            // Waiting until no row carries the current lottery's cbid prefix proves the board has
            // reloaded for HK.
            await Wait.Until(() => !vm.IsBusy && vm.FullHistoryRows.Count > 0 && vm.FullHistoryRows.All(r => !r.IssueNumber.StartsWith(cbid)));
            GlobalDataManager.SetLotteryTypeQuiet(type);
            await ModuleManager.Instance.DeactivateModulesAsync();
            // Reactivating after SetLotteryTypeQuiet must bring back 100 rows under the original
            // cbid.
            await TestApp.OnMain(() => ModuleManager.Instance.ActivateModulesAsync()); // as ModuleHostPage.OnAppearing
            await Wait.Until(() => !vm.IsBusy && vm.FullHistoryRows.Count == 100 && vm.FullHistoryRows.All(r => r.IssueNumber.StartsWith(cbid + "-")));
        }
        finally
        {
            await ModuleManager.Instance.DeactivateModulesAsync();
            GlobalDataManager.SetLotteryTypeQuiet(type);
            module.IsEnabled = enabled;
        }
        server.AssertOnlyLoopback();
    }

    /// <summary>
    /// Reads numbered properties such as Color1..Color7 by reflection. A misspelt name makes
    /// GetProperty return null, which fails with a NullReferenceException.
    /// </summary>
    static T Prop<T>(object row, string name, int position) => (T)row.GetType().GetProperty(name + position)!.GetValue(row);
}
