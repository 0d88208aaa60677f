/*
 * Drives the layout prediction view on the main thread and checks what it shows. The first test
 * opens the view through the tools hub onto a fresh Shell, clicks generate twice, and checks that
 * a ball tap opens a PopupActionSheet and no dialog. The other tests go through RecommendedFor,
 * which builds the view directly, selects a play by code, runs it once and returns the children of
 * RecommendedNumbersGrid for layout checks. All UI reads and writes go through TestApp.OnMain, and
 * Wait.Until polls the view model so that checks run only after a run has finished.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using TalleNia.Services;
using TalleNia.ViewModels;
using TalleNia.Views.Tools;
using Xunit;

namespace TalleNia.Tests;

/// <summary>The layout prediction tool as the tools hub opens it (its view pushed onto the shell).</summary>
[Collection(StandInCollection.Name)]
public class PredictionToolTests(StandInServerFixture server)
{
    [Fact]
    public async Task TwoRuns_ShowOneSummary_AndABallTapOpensTheActionSheet()
    {
        var hub = TestApp.Get<ToolsHubViewModel>();
        // This dictionary is put back on Application.Current in the same main-thread call that
        // opens the tool, so the view pushed there is built against the application's resources.
        var resources = await TestApp.OnMain(() => ((Application)TestApp.Get<IApplication>()).Resources);
        var shell = await TestApp.OnMain(() => new Shell { Items = { new ShellContent { Content = new ContentPage() } } });
        // dialogs records every dialog shown on this shell until it is disposed; the test later
        // requires that it stays empty.
        using var dialogs = await HeadlessDialogs.ShowAsync(shell);
        var view = await TestApp.OnMain(async () =>
        {
            Application.Current!.Resources = resources;
            // The prediction tool is picked as the only hub entry whose Route is null; Single
            // throws if there is none or more than one. The view is then read back from the
            // shell's current page.
            await hub.OpenToolCommand.ExecuteAsync(hub.Tools.Single(t => t.Route == null));
            return (PredictionView)((ContentPage)Shell.Current.CurrentPage).Content;
        });
        // The button is found by its localized caption, so Single fails if a second button carries
        // the same text.
        var generate = view.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == Lang.Tool_Prediction_BtnGenerate);

        // Two runs are made so the summary check below proves that a second run replaces the first
        // run's summary instead of adding another.
        for (int run = 0; run < 2; run++)
        {
            await TestApp.OnMain(() => ((IButtonController)generate).SendClicked());
            // The next click waits until IsBusy clears, so it never lands while a run is still in
            // progress.
            await Wait.Until(() => !view.PageVm.IsBusy);
        }

        // Both values are read in one main-thread call. The ball is the first Border in tree order
        // that has any gesture recognizer.
        var (summaries, ball) = await TestApp.OnMain(() => (
            view.GetVisualTreeDescendants().OfType<Label>().Count(l => l.Text?.Contains("分析完成") == true),
            view.GetVisualTreeDescendants().OfType<Border>().First(b => b.GestureRecognizers.Count > 0)));
        Assert.Equal(1, summaries);

        // The first recommended ball (特码: numbers, smallest first); its art is the shipped placeholder.
        var number = ((Label)ball.Content!).Text;
        // The tap's command is executed directly with a null parameter, which skips simulating a
        // touch.
        await TestApp.OnMain(() => ((TapGestureRecognizer)ball.GestureRecognizers[0]).Command.Execute(null));
        // Exactly one popup may be open, and it must be a PopupActionSheet.
        var sheet = Assert.IsType<PopupActionSheet>(Assert.Single(PopupExtensions.OpenPopups));
        var texts = await TestApp.OnMain(() => sheet.GetVisualTreeDescendants().OfType<IText>().Select(t => t.Text).ToList());
        // The sheet's first text in tree order is its title: the ball's number, a space and the
        // zodiac that LotteryHelper.GetZodiacFor gives for it.
        Assert.Equal(Lang.UI_DialogActionSheet_PageTitle($"{number} {LotteryHelper.GetZodiacFor(number)}"), texts[0]);
        Assert.Contains(Lang.UI_DialogActionSheet_Option_View, texts);
        Assert.Empty(dialogs.Shown);
        // Closing the sheet keeps it out of PopupExtensions.OpenPopups for later tests.
        await TestApp.OnMain(() => sheet.CloseAsync(null));
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task SpecialNumberBalls_EachSitInTheirOwnCell()
    {
        // Each ball's (row, column) pair is collected, so a count of 12 distinct pairs means no
        // two balls share a cell.
        var balls = await RecommendedFor("TM");

        // 特码 recommends 12 numbers, six to a row.
        Assert.Equal(12, balls.Select(b => (Grid.GetRow(b), Grid.GetColumn(b))).Distinct().Count());
    }

    [Fact]
    public async Task CombinationPair_ShowsTheChipBesideTheBall()
    {
        var pairs = await RecommendedFor("Z2");

        // Every recommended item here must itself be a Grid; its children, in order, sit in
        // columns 0 and 1.
        Assert.All(pairs, p => Assert.Equal(new[] { 0, 1 }, ((Grid)p).Children.Select(c => Grid.GetColumn((BindableObject)c))));
    }

    [Fact]
    public async Task CombinationPairs_DoNotShareColumns()
    {
        var pairs = await RecommendedFor("Z4");

        // Six pairs, each spanning two of the grid's seven columns: no column holds two pairs of one row.
        var cells = pairs.SelectMany(p => Enumerable.Range(Grid.GetColumn(p), Grid.GetColumnSpan(p)).Select(c => (Grid.GetRow(p), c))).ToList();
        // Six pairs of two cells give 12 cells, so 12 distinct cells means no overlap. Every cell
        // must also fall in columns 0 through 6.
        Assert.Equal(12, cells.Distinct().Count());
        Assert.All(cells, c => Assert.InRange(c.c, 0, 6));
    }

    /// <summary>The recommended numbers' views after one run of the given play.</summary>
    static async Task<List<View>> RecommendedFor(string playCode)
    {
        // A separate view with its own PredictionViewModel from TestApp is built with the app
        // resources, not opened through the hub.
        var view = await HeadlessDialogs.WithAppResources(() => new PredictionView { BindingContext = TestApp.Get<PredictionViewModel>() });
        var play = LotteryHelper.Plays.Single(p => p.Code == playCode);
        var grid = await TestApp.OnMain(() =>
        {
            // The play is set before the click in the same main-thread call, so generation uses
            // the chosen play.
            view.PageVm.SelectedPlay = play;
            ((IButtonController)view.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == Lang.Tool_Prediction_BtnGenerate)).SendClicked();
            return view.FindByName<Grid>("RecommendedNumbersGrid");
        });
        // Results arrive asynchronously, so the test waits until the grid holds one child per pick
        // of the play.
        await Wait.Until(() => grid.Children.Count == play.PickCount);
        return await TestApp.OnMain(() => grid.Children.Cast<View>().ToList());
    }
}
