// Settings from the app's container: settings saved through ConfigService, the update check against
// the stand-in's own backend, today's log exported.
using System.Net.Http.Json;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using TalleNia.Platform;
using TalleNia.ViewModels;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The collection shares ConfigService.Instance and the server with other tests, so they never run
/// in parallel.
/// </summary>
[Collection(StandInCollection.Name)]
public class SettingsScreenTests(StandInServerFixture server)
{
    [Fact]
    public async Task Saved_settings_survive_a_new_ConfigService_load_and_out_of_range_values_come_back_clamped()
    {
        var cfg = ConfigService.Instance;
        // These values are written back in the finally block, because the saved file outlives this
        // test.
        var saved = (cfg.FireworksLaunchCount, cfg.SchoolTheme, cfg.RobotScalePercent);
        var vm = await TestApp.OnMain(() => TestApp.Get<SettingsViewModel>());
        try
        {
            await TestApp.OnMain(async () =>
            {
                vm.FireworksLaunchCount = saved.FireworksLaunchCount + 3;
                vm.SchoolTheme = 2;
                // Below the allowed range: the save clamps it to 50, as the reload confirms.
                vm.RobotScalePercent = 30;
                await vm.SaveSettingsCommand.ExecuteAsync(null);
            });

            Assert.Equal(50, vm.RobotScalePercent);
            // A fresh load from disk proves the values were saved, not just held in memory.
            var reloaded = LicenceAndSettingsTests.LoadConfigAgain();
            Assert.Equal((saved.FireworksLaunchCount + 3, 2, 50), (reloaded.FireworksLaunchCount, reloaded.SchoolTheme, reloaded.RobotScalePercent));
        }
        finally
        {
            (cfg.FireworksLaunchCount, cfg.SchoolTheme, cfg.RobotScalePercent) = saved;
            // Restores the file as well as the in-memory values.
            await cfg.SaveConfigAsync();
        }
    }

    [Fact]
    public async Task Update_check_shows_the_newer_version_the_own_backend_offers()
    {
        var vm = await TestApp.OnMain(() => TestApp.Get<SettingsViewModel>());
        // Reset in the finally block, so later update checks see no newer version.
        server.Server.Configuration["LatestVersion"] = "9.9.9";
        try
        {
            await TestApp.OnMain(() => vm.ManualCheckUpdateCommand.ExecuteAsync(null));
        }
        finally { server.Server.Configuration["LatestVersion"] = null; }

        Assert.True(vm.IsUpdateAvailable);
        // Only the start is checked, since the rest of the text follows "（".
        Assert.StartsWith("发现新版本 v9.9.9（", vm.LatestVersionInfo);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Todays_log_is_exported_as_a_copy()
    {
        // The Guid makes the line unique, so this run's entry is found in the export.
        LogHelper.LogCriticalSync("[SettingsScreenTests] 导出日志 " + Guid.NewGuid());
        var vm = await TestApp.OnMain(() => TestApp.Get<SettingsViewModel>());
        await TestApp.OnMain(() => vm.ExportTodayLogCommand.ExecuteAsync(null));

        // The export keeps the log's file name under AppData/Exports.
        var exported = Path.Combine(PlatformStubs.AppDataDirectory, "Exports", Path.GetFileName(vm.CurrentLogPath));
        Assert.Equal(LogHelper.GetTodayLogFilePath(), vm.CurrentLogPath);
        // The export must be a prefix of the live log; lines written after the copy may extend the
        // live log but never the export.
        Assert.StartsWith(File.ReadAllText(exported), File.ReadAllText(vm.CurrentLogPath));
        Assert.Contains("[SettingsScreenTests] 导出日志", File.ReadAllText(exported));
    }
}
