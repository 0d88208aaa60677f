/*
 * Runs the module tab against the shared draw server. Each test enables, pins or reorders modules
 * on the singleton ModuleManager, activates them, and checks what the host page, the management
 * cards, the first-run picker or the modules' own view models show. InitializeAsync snapshots
 * every module's enabled flag, order and pin, plus IsFirstRun. DisposeAsync deactivates the
 * modules, writes that snapshot back into the same module objects, makes the manager save and
 * rebuild, and clears the shared recommendation aggregator, so no test leaks state into the next.
 * Reflection reaches private state in two places: the sync cache, to fake draws that arrived after
 * the first sync, and the private constructor, to fake a new start reading the saved settings.
 */
using System.Collections.Concurrent;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Models;
using Microsoft.Maui.Controls;
using TalleNia.Modules.Core;
using TalleNia.Modules.Implements.AIAnalysis;
using TalleNia.Modules.Implements.Gameplays;
using TalleNia.Modules.Implements.Trend;
using TalleNia.Services;
using TalleNia.StubServers;
using TalleNia.Utils;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The 模块 tab: ModuleHostPage shows the active modules' views, the modules get each new draw of the
/// current lottery, the management cards, the first-run picker and the modules hosted for the
/// views that had none. Module states are put back after each test.
/// </summary>
[Collection(StandInCollection.Name)]
public class ModuleHostTests(StandInServerFixture server) : IAsyncLifetime
{
    /// <summary>
    /// Every test works on this one shared instance, so anything a test changes stays changed
    /// unless DisposeAsync undoes it.
    /// </summary>
    static ModuleManager Manager => ModuleManager.Instance;
    (ModuleBase Module, bool Enabled, int Order, bool Pinned)[] _saved = [];
    bool _firstRun;

    /// <summary>
    /// EnsureLoadedAsync is awaited before the snapshot, so the saved states are the ones the
    /// manager actually loaded.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The discarded read only forces the app's service container to be built before the
        // manager is touched.
        _ = TestApp.Services;
        await Manager.EnsureLoadedAsync();
        _firstRun = Manager.IsFirstRun;
        _saved = Manager.AllModules.Select(m => (m, m.IsEnabled, m.Order, m.Metadata.IsPinned)).ToArray();
    }

    public async Task DisposeAsync()
    {
        await Manager.DeactivateModulesAsync();
        foreach (var (m, enabled, order, pinned) in _saved)
        {
            m.IsEnabled = enabled;
            m.Order = order;
            m.Metadata.IsPinned = pinned;
        }
        // Written through reflection, the same way the first-run test sets it, to put back the
        // value seen in InitializeAsync.
        typeof(ModuleManager).GetProperty(nameof(ModuleManager.IsFirstRun))!.SetValue(Manager, _firstRun);
        var any = Manager.AllModules.FirstOrDefault(m => !m.IsEnabled);
        // Disabling an already disabled module saves the restored states and rebuilds the list.
        if (any != null) await TestApp.OnMain(() => Manager.DisableModuleAsync(any));
        else await TestApp.OnMain(() => Manager.RebuildActiveModules(false));
        // The modules' own sources (tema's cold and odd/even picks) leave the shared aggregator.
        CP_ChartAnalysis.Business.Services.RecommendationAggregator.Instance.ClearRecommendations();
    }

    /// <summary>
    /// Single throws if a module type is registered zero times or more than once, so a changed
    /// module set fails early here.
    /// </summary>
    static T Module<T>() where T : ModuleBase => Manager.AllModules.OfType<T>().Single();

    [Fact]
    public async Task Host_ShowsEachActiveModulesOwnView()
    {
        // The page is created before activation; the check below needs it bound to the manager's
        // own ActiveModules collection, so modules activated later appear without rebinding.
        var page = await TestApp.OnMain(() => new ModuleHostPage());
        await Manager.ActivateModulesAsync();

        var shown = await TestApp.OnMain(() =>
        {
            var list = page.GetVisualTreeDescendants().OfType<CollectionView>().Single();
            Assert.Same(Manager.ActiveModules, list.ItemsSource);
            return Manager.ActiveModules.Select(m =>
            {
                // Each row is built from the list's template by hand, with the module as binding
                // context, the way the CollectionView would build it.
                var row = (View)list.ItemTemplate.CreateContent();
                row.BindingContext = m;
                // GetVisualTreeDescendants yields the row itself first, so Skip(1) makes the first
                // descendant the view the row hosts.
                return (m, row.GetVisualTreeDescendants().OfType<IView>().Skip(1).FirstOrDefault());
            }).ToList();
        });

        // The host must list exactly the enabled modules, in the order ModuleManager.OrderModules
        // gives them.
        Assert.Equal(ModuleManager.OrderModules(Manager.AllModules.Where(m => m.IsEnabled)), shown.Select(s => s.m));
        Assert.All(shown, s =>
        {
            // The row must host the module's own View instance, not a newly built copy.
            Assert.Same(s.m.View, s.Item2);
            // A view that failed to build is a plain ContentView with a warning label.
            Assert.NotEqual(typeof(ContentView), s.Item2!.GetType());
        });
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task NewDraws_AfterTheFirstSync_AllReachAnActiveModule()
    {
        var trend = Module<TrendModule>();
        // With the trend module on, at least one active module is there to receive the new draws.
        trend.IsEnabled = true;
        // The first sync, as deep as any part of the app reads, so no later read fetches again.
        await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, 200);
        await Manager.ActivateModulesAsync();

        // That sync was three draws before the newest came out: the sync cache lacks all three.
        var history = (ConcurrentDictionary<string, List<LotteryIssue>>)typeof(LotterySyncManager)
            .GetField("_history", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(LotterySyncManager.Instance)!;
        // The cache is keyed by lottery type, and index 0 holds the newest issue, so dropping the
        // first three makes the cache look three draws stale.
        var cached = history["CBMO5HK"];
        // The list object itself is the lock, so this removal can't interleave with other code
        // locking the same list.
        lock (cached) cached.RemoveRange(0, 3);

        // The tab is left and shown again.
        await Manager.DeactivateModulesAsync();
        // Activating again is the point where the three missing draws have to be fetched and
        // passed on to the modules.
        await Manager.ActivateModulesAsync();

        // The four newest served draws are the three dropped from the cache plus the one before
        // them. Reversed, they run oldest first, which is the order of the chart's right end.
        var newest = TalleNia.StubServers.Draws.Newest("CBMO5HK", 0, 4);
        newest.Reverse();
        // Chart axes and series are read on the main thread because the view binds them.
        var (labels, values) = await TestApp.OnMain(() => (trend.TrendXAxes[0].Labels!, ((LiveChartsCore.SkiaSharpView.LineSeries<int>)trend.TrendSeries[0]).Values!));
        // Labels are sub-issues padded to three digits and values are the special ball (Balls[6]);
        // TakeLast(4) looks at the newest points.
        Assert.Equal(newest.Select(d => d.SubIssue.ToString("D3")), labels.TakeLast(4));
        Assert.Equal(newest.Select(d => d.Balls[6]), values.TakeLast(4));
    }

    [Fact]
    public async Task Cards_ShowPinningAndEnabling()
    {
        var page = TestApp.Get<ModuleManagementPage>();
        var vm = (ModuleManagementViewModel)page.BindingContext;
        var shake = Module<ShakeModule>();
        // Shake starts enabled and unpinned, so the first card state is (Star, ExposurePlus2)
        // whatever earlier tests left.
        shake.IsEnabled = true;
        shake.Metadata.IsPinned = false;
        await TestApp.OnMain(() => vm.RefreshListCommand.ExecuteAsync(null));

        // (star glyph, enable glyph) of the card the page shows for the module now
        async Task<(string, string)> CardAsync() => await TestApp.OnMain(() =>
        {
            // The card comes from the page's own resource template and is bound to shake's item
            // from whichever list holds it now, so it shows what the page would show.
            var card = (View)((DataTemplate)page.Resources["ModuleItemTemplate"]).CreateContent();
            card.BindingContext = vm.EnabledModules.Concat(vm.DisabledModules).Single(i => i.Module == shake);
            var buttons = card.GetVisualTreeDescendants().OfType<ImageButton>().ToList();
            // The first ImageButton is taken as the pin star and the second as the enable toggle,
            // by their order in the template.
            return (((FontImageSource)buttons[0].Source).Glyph, ((FontImageSource)buttons[1].Source).Glyph);
        });

        Assert.Equal((ModuleCardIconCodes.Star, ModuleCardIconCodes.ExposurePlus2), await CardAsync());
        // Pinning changes only the star glyph; the following toggle changes only the enable glyph,
        // so each glyph tracks one flag.
        await TestApp.OnMain(() => vm.TogglePinCommand.Execute(shake));
        Assert.Equal((ModuleCardIconCodes.StarFilled, ModuleCardIconCodes.ExposurePlus2), await CardAsync());
        await TestApp.OnMain(() => vm.ToggleModuleCommand.Execute(shake));
        Assert.Equal((ModuleCardIconCodes.StarFilled, ModuleCardIconCodes.ExposureZero), await CardAsync());
    }

    [Fact]
    public async Task FirstRun_ShowsThePickerOnTheShell_AndCompleteKeepsMivaVikPinned_AcrossANewManager()
    {
        // Forcing the flag lets the onboarding path run on the already set-up manager.
        typeof(ModuleManager).GetProperty(nameof(ModuleManager.IsFirstRun))!.SetValue(Manager, true);
        var shell = await TestApp.OnMain(() => new AppShell());
        await UiHost.ShowOnboardingIfFirstRunAsync(shell);
        // The picker must be the topmost page of the shell's modal stack.
        var picker = await TestApp.OnMain(() => Assert.IsType<OnboardingPage>(shell.Navigation.ModalStack.Last()));
        var vm = Assert.IsType<OnboardingViewModel>(picker.BindingContext);
        // Sticky-top modules are not offered in the picker, and only MivaVikModule starts
        // selected.
        Assert.Equal(Manager.AllModules.Where(m => !m.Metadata.IsStickyTop).Select(m => m.Id), vm.Modules.Select(i => i.Id));
        Assert.Equal(["MivaVikModule"], vm.Modules.Where(i => i.IsSelected).Select(i => i.Id));

        // The user picks the colour wave and leaves MivaVik out.
        foreach (var item in vm.Modules) item.IsSelected = item.Id == "color_wave";
        await TestApp.OnMain(() => vm.CompleteCommand.ExecuteAsync(null));

        var mivaVik = Module<MivaVikModule>();
        Assert.False(Manager.IsFirstRun);
        // MivaVik stays enabled and pinned although the user deselected it, and it is listed ahead
        // of color_wave.
        Assert.True(mivaVik.IsEnabled && mivaVik.Metadata.IsPinned);
        Assert.Equal(["MivaVikModule", "color_wave"], Manager.ActiveModules.Select(m => m.Id));
        // Saves run in sequence, so this one returns after Complete's.
        await Manager.DisableModuleAsync(Module<ShakeModule>());

        // A second manager built through the private constructor reads the saved settings as a new
        // start would. Unregistering it from the messenger stops it reacting to messages meant for
        // the singleton.
        var next = (ModuleManager)Activator.CreateInstance(typeof(ModuleManager), nonPublic: true)!;
        WeakReferenceMessenger.Default.UnregisterAll(next);
        await next.EnsureLoadedAsync();
        Assert.False(next.IsFirstRun);
        Assert.Equal(["MivaVikModule", "color_wave"], ModuleManager.OrderModules(next.AllModules.Where(m => m.IsEnabled)).Select(m => m.Id));
        Assert.True(next.AllModules.Single(m => m.Id == "MivaVikModule").Metadata.IsPinned);
    }

    /// <summary>The module's view, built as the host builds it, after the module got the synced draws.</summary>
    static async Task<(View View, List<LotteryIssue> Synced)> ShownAfterSyncAsync(ModuleBase module)
    {
        // The view is built on the main thread before activation, as the host builds it. The 50
        // issues read afterwards are then the same window the module received.
        module.IsEnabled = true;
        var view = await TestApp.OnMain(() => (View)module.View);
        await Manager.ActivateModulesAsync();
        var synced = await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, 50);
        return (view, synced);
    }

    [Fact]
    public async Task MivaVikModule_ShowsTheNewestSyncedPeriod()
    {
        var (view, synced) = await ShownAfterSyncAsync(Module<MivaVikModule>());
        var vm = Assert.IsType<MivaVikViewModel>(view.BindingContext);
        // The wait ends once loading is over and the "---" placeholder has been replaced; 60 is
        // the limit handed to Wait.Until.
        await Wait.Until(() => !vm.IsBusy && vm.CurrentPeriod != "---", 60);

        Assert.Equal(synced[0].IssueNumber, vm.CurrentPeriod);
        Assert.Equal(GlobalDataManager.CalculateNextIssue(synced[0].IssueNumber, GlobalDataManager.CurrentLotteryType, true), vm.NextPeriod);
        // The 50 in the status text is the window size requested above.
        Assert.StartsWith("已载入 50 期", vm.StatusText);
    }

    [Fact]
    public async Task TemaModule_RecommendsTheColdSpecialsOfTheSyncedDraws()
    {
        var (view, synced) = await ShownAfterSyncAsync(Module<TemaModule>());
        var vm = Assert.IsType<TemaViewModel>(view.BindingContext);
        AggregatedRecommendation Cold() => vm.Recommendations.FirstOrDefault(r => r.SourceModule == "❄️ 冷门遗漏防线");
        await Wait.Until(() => Cold() != null, 60);

        // Numbers 1 to 49 are ordered by how often each was the special (Ball7) in the synced
        // draws, fewest first, and the first five are taken. OrderBy is stable, so ties keep
        // ascending order: if 3 and 8 never came, 3 is listed before 8.
        var cold = Enumerable.Range(1, 49).OrderBy(n => synced.Count(i => int.Parse(i.Ball7) == n)).Take(5);
        Assert.Equal(cold, await TestApp.OnMain(() => Cold().RecommendedNumbers));
    }

    [Fact]
    public async Task StrategicRadarModule_DrawsTheThinkTankScoresOfTheSyncedDraws()
    {
        var (view, _) = await ShownAfterSyncAsync(Module<StrategicRadarModule>());
        var vm = Assert.IsType<StrategicRadarViewModel>(view.BindingContext);
        await Wait.Until(() => !vm.IsBusy && vm.Series.Length > 0, 60);

        // The scores are recomputed with the same arguments (10, 50) and compared in GetAllZodiacs
        // order, the radar's axis order.
        var scores = CP_ChartAnalysis.Business.Services.ZodiacThinkTankScorer.ComputeFromMainData(10, 50).ToDictionary(r => r.Zodiac, r => r.TotalScore);
        var values = ((LiveChartsCore.SkiaSharpView.PolarLineSeries<double>)vm.Series[0]).Values!;
        Assert.Equal(CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetAllZodiacs().Select(z => scores[z]), values);
        // Requiring a positive score keeps an all-zero chart from passing.
        Assert.Contains(values, v => v > 0);
    }

    [Fact]
    public async Task AggregationHistoryModule_ListsTheDeductionsItemsWithTheirHits()
    {
        var module = Module<AggregationHistoryModule>();
        var (view, synced) = await ShownAfterSyncAsync(module);
        var drawn = synced[0];
        var zodiacs = new[] { drawn.Animal1, drawn.Animal2, drawn.Animal3, drawn.Animal4, drawn.Animal5, drawn.Animal6, drawn.Animal7 };
        // A zodiac missing from the newest draw, so every item built from it is a miss.
        var absent = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetAllZodiacs().First(z => !zodiacs.Contains(z));
        // The deduction gives one hit and one miss in TeXiao, a missed Pingxiao, and hits for
        // Pingwei (the first ball's last digit) and Tema (the special). ActualResult pairs each
        // ball, padded to two digits, with its zodiac, e.g. "05" followed by that ball's zodiac.
        var deduction = new DeductionResult
        {
            IssueNumber = drawn.IssueNumber,
            TeXiao = $"{drawn.Animal7},{absent}",
            Pingxiao = absent,
            Pingwei = (int.Parse(drawn.Ball1) % 10).ToString(),
            Tema = drawn.Ball7,
            ActualResult = string.Join(" ", drawn.Numbers.Select((b, i) => int.Parse(b).ToString("D2") + zodiacs[i])),
        };
        var home = TestApp.Get<PanoramaViewModel>();
        // Inserted at the front of the home's history, which the module lists once activated
        // again.
        await TestApp.OnMain(() => home.DeductionHistory.Insert(0, deduction));
        try
        {
            await Manager.ActivateModulesAsync();
            var shown = await TestApp.OnMain(() => view.GetVisualTreeDescendants().OfType<Label>()
                .Select(l => (l.Text, l.FontAttributes == FontAttributes.Bold)).ToList());

            (string, bool)[] expected =
            [
                (drawn.Animal7, true), (absent, false), (absent, false),
                ((int.Parse(drawn.Ball1) % 10) + "尾", true), (int.Parse(drawn.Ball7).ToString("D2"), true),
            ];
            // The home may have run deductions of its own; this one's items are shown in a row.
            Assert.True(Enumerable.Range(0, shown.Count).Any(i => shown.Skip(i).Take(5).SequenceEqual(expected)), string.Join(",", shown));
        }
        finally
        {
            // Removed in finally so the home's shared history is left as it was even when an
            // assertion fails.
            await TestApp.OnMain(() => home.DeductionHistory.Remove(deduction));
        }
    }
}
