/*
 * Checks that settings messages sent over WeakReferenceMessenger make the advanced analytics page
 * produce a report from the synced draws, and that a later message wins. The test registers its
 * own recipient for the report message and sends two settings messages back to back on the main
 * thread. It waits for the view model to carry the second message's level, then compares the
 * report with the page's labels and the newest fetched draw.
 */
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;
using Microsoft.Maui.Controls;
using TalleNia.AppMessages;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class AdvancedAnalyticsTests(StandInServerFixture server)
{
    [Fact]
    public async Task SettingsMessage_BringsANewReportOnTheSyncedDrawsToThePage()
    {
        var page = await HeadlessDialogs.PageFromContainer<AdvancedPage>();
        var vm = (AdvancedViewModel)page.BindingContext;
        var received = new List<AdvancedAnalyticsReport>();
        // The recipient is held in a local so its weakly held registration stays alive until
        // UnregisterAll in finally.
        var recipient = new object();
        WeakReferenceMessenger.Default.Register<AdvancedAnalyticsChangedMessage>(recipient, (_, m) => received.Add(m.Value));
        try
        {
            // The second message cancels the first run in progress: only its report goes out.
            await TestApp.OnMain(() =>
            {
                WeakReferenceMessenger.Default.Send(new AdvancedAnalyticsSettingsChangedMessage { AggressionLevel = 3f, HistoryPeriod = 120 });
                WeakReferenceMessenger.Default.Send(new AdvancedAnalyticsSettingsChangedMessage { AggressionLevel = 8f, HistoryPeriod = 120 });
            });
            // This waits on the second message's level, because a report from the first run would
            // carry 3.
            await Wait.Until(() => vm.Report?.AggressionLevel == 8f, 60);
            await Task.Delay(2000); // time for the cancelled run's analysis to end, had it gone on

            // Exactly one report proves the cancelled run published nothing.
            var report = Assert.Single(received);
            Assert.Same(report, vm.Report);
            Assert.Equal(8f, report.AggressionLevel);
            // Oldest first, as the library expects: the report's issue is the newest synced draw.
            var newest = (await MobileLotteryApiClient.Instance.FetchRecentAsync(GlobalDataManager.CurrentLotteryType, 1))[0];
            Assert.Equal(newest.IssueNumber, report.IssueNumber);
            var shown = await TestApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList());
            Assert.Contains(shown, t => t?.StartsWith($"期号 {newest.IssueNumber} ") == true);
            // The analysed count shown on the page is the HistoryPeriod of 120 sent in the
            // messages.
            Assert.Contains("已分析 120 期", shown);
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
        }
        server.AssertOnlyLoopback();
    }
}
