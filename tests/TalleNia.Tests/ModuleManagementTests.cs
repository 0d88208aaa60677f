/*
 * Checks that what the management page sets survives a new start. One module is moved to the top,
 * another pinned and a third disabled; then a second ModuleManager, built through its private
 * constructor, must load the same id, enabled, order and pin values and show the pinned and moved
 * modules first. The singleton's states are snapshotted beforehand, then written back, saved at
 * once and rebuilt in finally, so other tests see the original setup.
 */
using CommunityToolkit.Mvvm.Messaging;
using TalleNia.Modules.Core;
using TalleNia.Modules.Implements.Gameplays;
using TalleNia.Modules.Implements.Monitoring;
using TalleNia.Modules.Implements.Trend;
using Xunit;

namespace TalleNia.Tests;

/// <summary>Module management: what the user sets on the management page and the module cards is there on the next start.</summary>
[Collection(StandInCollection.Name)]
public class ModuleManagementTests
{
    [Fact]
    public async Task Order_enabled_and_pinned_state_survive_a_new_ModuleManager()
    {
        var vm = TestApp.Get<ModuleManagementViewModel>();
        var manager = ModuleManager.Instance;
        // Refreshing first fills the view model's lists that the move and pin commands act on.
        await TestApp.OnMain(() => vm.RefreshListCommand.ExecuteAsync(null));
        var saved = manager.AllModules.Select(m => (m, m.IsEnabled, m.Order, m.Metadata.IsPinned)).ToList();
        var shake = manager.AllModules.OfType<ShakeModule>().Single();
        var trend = manager.AllModules.OfType<TrendModule>().Single();
        var monitor = manager.AllModules.OfType<MonitorModule>().Single();
        try
        {
            await TestApp.OnMain(() =>
            {
                vm.MoveToTopCommand.Execute(shake);
                vm.TogglePinCommand.Execute(trend);
            });
            // the card's close command; its save runs after the page's queued ones
            await TestApp.OnMain(() => manager.DisableModuleAsync(monitor));

            var next = (ModuleManager)Activator.CreateInstance(typeof(ModuleManager), nonPublic: true);
            await next.EnsureLoadedAsync();
            // The second manager is unregistered so it doesn't react to messages sent while later
            // tests run.
            WeakReferenceMessenger.Default.UnregisterAll(next);

            Assert.Equal(manager.AllModules.Select(m => (m.Id, m.IsEnabled, m.Order, m.Metadata.IsPinned)),
                         next.AllModules.Select(m => (m.Id, m.IsEnabled, m.Order, m.Metadata.IsPinned)));
            var shown = ModuleManager.OrderModules(next.AllModules.Where(m => m.IsEnabled)).Select(m => m.Id).ToList();
            // The pinned trend module is expected ahead of shake, which was only moved to the top.
            Assert.Equal(new[] { trend.Id, shake.Id }, shown.Take(2));
            Assert.DoesNotContain(monitor.Id, shown);
        }
        finally
        {
            await TestApp.OnMain(() =>
            {
                foreach (var (m, enabled, order, pinned) in saved) (m.IsEnabled, m.Order, m.Metadata.IsPinned) = (enabled, order, pinned);
                // The restored values are saved immediately, so a later manager reading the
                // settings sees them.
                manager.SaveSettingsImmediate();
                manager.RebuildActiveModules(false);
            });
        }
    }
}
