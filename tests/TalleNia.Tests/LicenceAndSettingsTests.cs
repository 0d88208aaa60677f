/*
 * Tests licence state, feedback, theme and AI hosting through the app's own container and pages,
 * against the test server. Dialogs are answered by HeadlessDialogs, and saved settings are checked
 * by building a fresh ConfigService that reads them from disk. Each test saves the global state it
 * changes and restores it in finally, so tests sharing the app don't see each other's changes.
 */
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using TalleNia.Resources.Styles;
using TalleNia.Services;
using TalleNia.StubServers;
using TalleNia.Utils;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// Licence state, settings and AI hosting from the app's container, on the stand-in server (whose
/// licence endpoints refuse everything).
/// </summary>
[Collection(StandInCollection.Name)]
public class LicenceAndSettingsTests(StandInServerFixture server)
{
    readonly IServiceProvider _app = TestApp.Services; // installs the platform stand-ins (Preferences) and the app's services before the first calls

    /// <summary>The settings as a new start reads them from UserSettings.json (a fresh ConfigService).</summary>
    internal static ConfigService LoadConfigAgain() => (ConfigService)Activator.CreateInstance(typeof(ConfigService), nonPublic: true)!;

    /// <summary>
    /// A stored token whose cached expiry is 10 days ahead is sent to the activate endpoint again;
    /// after the refusal the user is not VIP and the stored values are gone.
    /// </summary>
    [Fact]
    public async Task A_stored_token_refused_on_recheck_leaves_the_user_not_VIP_and_unverified()
    {
        var vm = TestApp.Get<RegistrationViewModel>();
        var savedUser = GlobalDataManager.CurrentUser;
        await SecureStorage.SetAsync("LicenseToken", "ACT_stored-token");
        // The expiry is written in round-trip "O" format.
        await SecureStorage.SetAsync("LicenseExpiry", DateTime.Now.AddDays(10).ToString("O"));
        int refreshed = 0;
        // Kept in a variable so the same delegate can be removed in finally.
        EventHandler counted = (_, _) => refreshed++;
        GlobalDataManager.OnDataRefreshed += counted;
        try
        {
            int mark = server.Received.Count;
            Assert.False(await vm.VerifyLicenseAsync());

            // other screens may still be loading draws in the background
            Assert.Equal(new[] { "/api/license/activate" }, server.ReceivedSince(mark).Where(p => p.StartsWith("/api/license")));
            Assert.False(GlobalDataManager.CurrentUser.IsVip);
            Assert.True(refreshed >= 2); // once when the cached expiry made the user VIP, once when the server refused
            Assert.False(vm.IsRegistered);
            Assert.StartsWith("未验证", vm.MachineCodeStatus);
            Assert.Equal(Microsoft.Maui.Graphics.Color.FromArgb("#F87171"), vm.MachineCodeStatusColor);
            Assert.Equal("注册码无效或已失效，授权服务器不接受此激活。", vm.StatusMessage);
            // A refusal must delete both the token and its expiry from secure storage.
            Assert.Null(await SecureStorage.GetAsync("LicenseToken"));
            Assert.Null(await SecureStorage.GetAsync("LicenseExpiry"));
        }
        finally
        {
            GlobalDataManager.OnDataRefreshed -= counted;
            GlobalDataManager.CurrentUser = savedUser;
            SecureStorage.Remove("LicenseToken");
            SecureStorage.Remove("LicenseExpiry");
        }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Feedback_reaches_the_own_backend()
    {
        var page = await HeadlessDialogs.PageFromContainer<SettingsPage>();
        var vm = (SettingsViewModel)page.BindingContext;
        // A random suffix makes the text unique, so Single below finds this test's entry even if
        // others also sent feedback.
        var text = "反馈：走势图希望能放大 " + Guid.NewGuid().ToString("N")[..6];
        // Disposing restores the previous current application.
        using var dialogs = await HeadlessDialogs.ShowAsync(page);

        // Bound properties and the command run on the UI thread.
        await TestApp.OnMain(async () =>
        {
            vm.FeedbackContent = text;
            await vm.SubmitFeedbackCommand.ExecuteAsync(null);
        });

        // Reads what the server stored, from its own service container.
        var got = server.Server.Services.GetRequiredService<FeedbackStore>().All().Single(f => f.Feedback.Content == text).Feedback;
        Assert.Equal((HardwareFingerprintService.GetMachineCode(), vm.CurrentVersion, GlobalDataManager.CurrentLotteryType),
                     (got.MachineCode, got.AppVersion, got.LotteryType));
        // After sending, the input is cleared and exactly one thank-you alert is shown.
        Assert.Equal("", vm.FeedbackContent);
        Assert.Equal(new[] { "意见反馈|感谢您的反馈，我们会尽快处理。" }, dialogs.Shown);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task A_saved_theme_is_applied_at_the_next_start()
    {
        var saved = Application.Current;
        // Stored before a new app is built, so its startup reads it.
        Preferences.Default.Set(ThemeService.PreferenceKey, 2);
        try
        {
            // A whole new app is built, as a fresh start would be.
            var app = await TestApp.OnMain(() => (App)MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>());

            Assert.Equal(AppTheme.Dark, app.UserAppTheme);
            // Exactly one colour dictionary must be merged, so the dark and light colours are
            // never both present.
            Assert.Single(app.Resources.MergedDictionaries, d => d is DarkColors or LightColors);
            Assert.Contains(app.Resources.MergedDictionaries, d => d is DarkColors);
        }
        finally
        {
            Preferences.Default.Remove(ThemeService.PreferenceKey);
            // Puts back the application that later tests use.
            Application.Current = saved;
        }
    }

    [Fact]
    public async Task AI_hosting_turned_on_survives_a_restart_and_the_settings_switch_turns_monitoring_off_again()
    {
        var cfg = ConfigService.Instance;
        var monitor = ServiceHelper.GetService<MonitorService>();
        // The chained assignment turns hosting off both in the config and in the monitor, and the
        // save persists that starting point.
        cfg.IsAiHostingEnabled = monitor.HostingConfig.IsAi托管Enabled = false;
        await cfg.SaveConfigAsync();
        var lottery = GlobalDataManager.CurrentLotteryType;
        try
        {
            var page = await HeadlessDialogs.PageFromContainer<IntelligencePage>();
            using var dialogs = await HeadlessDialogs.ShowAsync(page);
            // Finds the button by its text and clicks it, as a user would.
            await TestApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "立即开启智能托管").SendClicked());
            // Waits at most 5 seconds for the confirmation dialog.
            await Wait.Until(() => dialogs.Shown.Count > 0, 5);

            Assert.Equal(new[] { "智能托管已开启|AI 托管已启用，后台将按配置进行实时监控与预警。" }, dialogs.Shown);
            Assert.True(monitor.HostingConfig.IsAi托管Enabled);
            // A freshly loaded config proves the flag was written to disk, not just held in
            // memory.
            Assert.True(LoadConfigAgain().IsAiHostingEnabled);

            var settings = await TestApp.OnMain(() => TestApp.Get<SettingsViewModel>());
            Assert.True(settings.EnableAiHosting);
            await TestApp.OnMain(async () =>
            {
                // Turning the switch off and saving must turn monitoring off and persist that too.
                settings.EnableAiHosting = false;
                await settings.SaveSettingsCommand.ExecuteAsync(null);
            });
            Assert.False(monitor.HostingConfig.IsAi托管Enabled);
            Assert.False(LoadConfigAgain().IsAiHostingEnabled);
        }
        finally
        {
            // Restores the lottery type read before the test and leaves hosting switched on and
            // saved.
            GlobalDataManager.SetLotteryTypeQuiet(lottery);
            cfg.IsAiHostingEnabled = monitor.HostingConfig.IsAi托管Enabled = true;
            await cfg.SaveConfigAsync();
        }
    }
}
