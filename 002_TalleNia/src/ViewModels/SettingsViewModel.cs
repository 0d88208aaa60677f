/*
 * Copies persisted settings from ConfigService, plus one preferences flag, into bindable
 * properties at construction. On save it writes them all back, then reloads the values the config
 * may have adjusted. Theme choices apply immediately through the theme service instead of waiting
 * for save. Other commands check the backend for a newer version, open a download link, post
 * feedback, export or delete log files, and reset local draw data by clearing in-memory data,
 * aggregated recommendations and cached recent_*.json files. All network calls share one static
 * HttpClient, and failures are reported through alerts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using TalleNia.Services;
using TalleNia.Utils;
using TalleNia.Views;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 设置页 ViewModel：各项偏好从 ConfigService 读出，“保存设置”时写回并落盘；
    /// 另含版本检查（自有后端 api/version/check）、意见反馈、日志导出/清理与本地数据重置。
    /// </summary>
    public partial class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// The AI popup flag lives in Preferences rather than in ConfigService. It is read with a
        /// default of true.
        /// </summary>
        private const string AiPopupPreferenceKey = "EnableAiPopup";

        /// <summary>
        /// Static, so every instance shares one client. The 15-second timeout applies to both the
        /// update check and feedback posts.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

        private readonly IThemeService _themeService;
        /// <summary>
        /// Set only by an update check that returned a version. DownloadUpdateAsync falls back to
        /// the default download path when this value or its URL is missing.
        /// </summary>
        private VersionInfo? _latestVersion;

        public IReadOnlyList<string> AutoDrawMagnifierModes { get; } = new[] { "首次提醒即放大", "连续提醒 3 次后放大" };
        public IReadOnlyList<string> ThemeModes => _themeService.ThemeModes;
        public IReadOnlyList<string> FireworksIntensityLevels { get; } = new[] { "轻柔", "标准", "绚烂" };
        public IReadOnlyList<string> FireworksStyleLevels { get; } = new[] { "经典礼花", "金色瀑布", "彩虹环" };
        public IReadOnlyList<string> RobotThemeOptions { get; } = new[] { "科技蓝", "赛博紫", "暖阳橙" };
        public IReadOnlyList<string> SchoolThemeOptions { get; } = new[] { "默认", "学院风", "夜读" };

        [ObservableProperty] private int anomalyAlertDurationSeconds;

        [ObservableProperty] private bool enableAutoDrawMagnifier;
        [ObservableProperty] private int autoDrawMagnifierMode;
        [ObservableProperty] private int autoDrawMagnifierScalePercent;
        [ObservableProperty] private int autoDrawMagnifierDurationSeconds;

        [ObservableProperty] private string aiHostingStatusSummary = string.Empty;
        [ObservableProperty] private bool enableAiHosting;
        [ObservableProperty] private bool enableAiPopup;
        [ObservableProperty] private int customZodiacThreshold;
        [ObservableProperty] private int customNumberThreshold;
        [ObservableProperty] private double aiSensitivity;

        [ObservableProperty] private int selectedThemeIndex;

        [ObservableProperty] private bool enableFireworks;
        [ObservableProperty] private int fireworksIntensity;
        [ObservableProperty] private int fireworksStyle;
        [ObservableProperty] private int fireworksLaunchCount;

        [ObservableProperty] private int robotTheme;
        [ObservableProperty] private int robotScalePercent;
        [ObservableProperty] private int robotMotionSpeedPercent;
        [ObservableProperty] private int schoolTheme;
        [ObservableProperty] private bool enableSound;

        [ObservableProperty] private string currentVersion = string.Empty;
        [ObservableProperty] private bool isUpdateAvailable;
        [ObservableProperty] private string latestVersionInfo = string.Empty;
        [ObservableProperty] private string feedbackContent = string.Empty;
        [ObservableProperty] private string currentLogPath = string.Empty;

        public SettingsViewModel()
        {
            Title = "设置";
            _themeService = new ThemeService();

            var cfg = ConfigService.Instance;
            AnomalyAlertDurationSeconds = cfg.AnomalyAlertDurationSeconds;
            EnableAutoDrawMagnifier = cfg.EnableAutoDrawMagnifier;
            AutoDrawMagnifierMode = cfg.AutoDrawMagnifierMode;
            AutoDrawMagnifierScalePercent = cfg.AutoDrawMagnifierScalePercent;
            AutoDrawMagnifierDurationSeconds = cfg.AutoDrawMagnifierDurationSeconds;
            EnableAiHosting = cfg.IsAiHostingEnabled;
            // A missing key yields true, so popups start enabled.
            EnableAiPopup = Preferences.Default.Get(AiPopupPreferenceKey, true);
            CustomZodiacThreshold = cfg.ZodiacThreshold;
            CustomNumberThreshold = cfg.NumberThreshold;
            AiSensitivity = cfg.AiSensitivity;
            EnableFireworks = cfg.EnableFireworks;
            FireworksIntensity = cfg.FireworksIntensity;
            FireworksStyle = cfg.FireworksStyle;
            FireworksLaunchCount = cfg.FireworksLaunchCount;
            RobotTheme = cfg.RobotTheme;
            RobotScalePercent = cfg.RobotScalePercent;
            RobotMotionSpeedPercent = cfg.RobotMotionSpeedPercent;
            SchoolTheme = cfg.SchoolTheme;
            EnableSound = cfg.EnableSound;
            // The theme index comes from the theme service, not from ConfigService.
            SelectedThemeIndex = _themeService.CurrentIndex;

            CurrentVersion = VersionManagementService.Instance.ShortVersionString;
            CurrentLogPath = LogHelper.GetTodayLogFilePath();
            // The change hooks fire only when a value differs from its field default, so without
            // this call the summary could remain empty.
            UpdateAiHostingStatusSummary();
        }

        /// <summary>
        /// Each of the three inputs shown in the summary refreshes it when it changes.
        /// </summary>
        partial void OnEnableAiHostingChanged(bool value) => UpdateAiHostingStatusSummary();
        partial void OnEnableAiPopupChanged(bool value) => UpdateAiHostingStatusSummary();
        partial void OnAiSensitivityChanged(double value) => UpdateAiHostingStatusSummary();

        /// <summary>
        /// Out-of-range indices are ignored, and a valid index is applied at once.
        /// </summary>
        partial void OnSelectedThemeIndexChanged(int value)
        {
            if (value >= 0 && value < ThemeModes.Count) _themeService.Apply(value);
        }

        private void UpdateAiHostingStatusSummary()
        {
            // P0 formats the sensitivity as a whole percentage. For example, 0.75 shows as 75%.
            AiHostingStatusSummary = EnableAiHosting
                ? $"AI 托管：运行中 · 弹窗提醒{(EnableAiPopup ? "开" : "关")} · 灵敏度 {AiSensitivity:P0}"
                : "AI 托管：已关闭";
        }

        [RelayCommand]
        private void ApplyTheme(string mode)
        {
            // Unknown mode names are ignored. If the index already matches, setting the property
            // would not raise the change hook, so the theme is applied directly. Otherwise the
            // hook applies it.
            var index = ThemeModes.ToList().IndexOf(mode);
            if (index < 0) return;
            if (index == SelectedThemeIndex) _themeService.Apply(index);
            else SelectedThemeIndex = index;
        }

        [RelayCommand]
        private async Task SaveSettingsAsync()
        {
            var cfg = ConfigService.Instance;
            cfg.AnomalyAlertDurationSeconds = AnomalyAlertDurationSeconds;
            cfg.EnableAutoDrawMagnifier = EnableAutoDrawMagnifier;
            cfg.AutoDrawMagnifierMode = AutoDrawMagnifierMode;
            cfg.AutoDrawMagnifierScalePercent = AutoDrawMagnifierScalePercent;
            cfg.AutoDrawMagnifierDurationSeconds = AutoDrawMagnifierDurationSeconds;
            // The hosting flag is also pushed into the monitor service's hosting config when that
            // service can be resolved.
            cfg.IsAiHostingEnabled = EnableAiHosting;
            var monitor = ServiceHelper.GetService<MonitorService>();
            if (monitor != null) monitor.HostingConfig.IsAi托管Enabled = EnableAiHosting;
            cfg.ZodiacThreshold = CustomZodiacThreshold;
            cfg.NumberThreshold = CustomNumberThreshold;
            // The config stores sensitivity as a float, so the bound double is narrowed here.
            cfg.AiSensitivity = (float)AiSensitivity;
            cfg.EnableFireworks = EnableFireworks;
            cfg.FireworksIntensity = FireworksIntensity;
            cfg.FireworksStyle = FireworksStyle;
            cfg.FireworksLaunchCount = FireworksLaunchCount;
            cfg.RobotTheme = RobotTheme;
            cfg.RobotScalePercent = RobotScalePercent;
            cfg.RobotMotionSpeedPercent = RobotMotionSpeedPercent;
            cfg.SchoolTheme = SchoolTheme;
            cfg.EnableSound = EnableSound;
            // The popup flag is written to Preferences whether or not the config save below
            // succeeds.
            Preferences.Default.Set(AiPopupPreferenceKey, EnableAiPopup);

            // The reload after this line runs even if saving failed, showing whatever the config
            // currently holds.
            bool ok = await cfg.SaveConfigAsync();
            // The config clamps out-of-range values on save; show what was actually stored.
            AnomalyAlertDurationSeconds = cfg.AnomalyAlertDurationSeconds;
            AutoDrawMagnifierMode = cfg.AutoDrawMagnifierMode;
            AutoDrawMagnifierScalePercent = cfg.AutoDrawMagnifierScalePercent;
            AutoDrawMagnifierDurationSeconds = cfg.AutoDrawMagnifierDurationSeconds;
            RobotScalePercent = cfg.RobotScalePercent;

            // The alert reports only the boolean result of the save.
            await UiHost.ShowAlertAsync("设置", ok ? "设置已保存。" : "保存失败，请稍后重试。", "确定");
        }

        [RelayCommand]
        private async Task GoToRegistrationAsync()
        {
            // Nothing happens if the page cannot be resolved or there is no root navigation.
            var page = ServiceHelper.GetService<RegistrationPage>();
            var navigation = UiHost.GetRootPage()?.Navigation;
            if (page == null || navigation == null) return;
            await navigation.PushAsync(page);
        }

        [RelayCommand]
        private async Task VersionTappedAsync()
        {
            await UiHost.ShowAlertAsync("版本信息", VersionManagementService.Instance.GetVersionSummary(), "确定");
        }

        [RelayCommand]
        private async Task ManualCheckUpdateAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // The current version is URL-escaped and appended as a query parameter.
                var url = ApiRegistry.GetFullUrl(ConfigService.Instance.ApiBaseUrl, ApiRegistry.Version.Check)
                          + "?currentVersion=" + Uri.EscapeDataString(CurrentVersion);
                // A non-success HTTP status or invalid JSON throws here and is reported by the
                // catch below.
                var info = await _http.GetFromJsonAsync<VersionInfo>(url);
                // A null body or blank version is treated as no update. The previously stored
                // _latestVersion is left unchanged.
                if (info == null || string.IsNullOrWhiteSpace(info.LatestVersion))
                {
                    LatestVersionInfo = "未获取到版本信息";
                    IsUpdateAvailable = false;
                    return;
                }

                _latestVersion = info;
                // Availability comes from the version service's comparison with the remote latest
                // version.
                IsUpdateAvailable = VersionManagementService.Instance.IsLessThan(info.LatestVersion);
                LatestVersionInfo = IsUpdateAvailable
                    ? $"发现新版本 v{info.LatestVersion}（{info.ReleaseDate}）{(info.IsMandatory ? " · 必须更新" : "")}\n{info.ReleaseNotes}"
                    : $"已是最新版本 v{CurrentVersion}";
                // An alert is shown only when no update is found. Otherwise the details stay in
                // LatestVersionInfo for the page.
                if (!IsUpdateAvailable)
                    await UiHost.ShowAlertAsync("检查更新", LatestVersionInfo, "确定");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[Settings] 检查更新失败: {ex.Message}");
                IsUpdateAvailable = false;
                await UiHost.ShowAlertAsync("检查更新", "无法连接更新服务器：" + ex.Message, "确定");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task DownloadUpdateAsync()
        {
            var url = _latestVersion?.DownloadUrl;
            if (string.IsNullOrWhiteSpace(url))
                url = ApiRegistry.GetFullUrl(ConfigService.Instance.ApiBaseUrl, ApiRegistry.Version.DownloadPrefix);
            try
            {
                // A malformed URL throws from the Uri constructor and is reported by the same
                // catch as launch failures.
                await Launcher.Default.OpenAsync(new Uri(url));
            }
            catch (Exception ex)
            {
                await UiHost.ShowAlertAsync("下载更新", "无法打开下载地址：" + ex.Message, "确定");
            }
        }

        [RelayCommand]
        private async Task SubmitFeedbackAsync()
        {
            // Trimming means whitespace-only input counts as empty.
            var content = FeedbackContent?.Trim() ?? string.Empty;
            if (content.Length == 0)
            {
                await UiHost.ShowAlertAsync("意见反馈", "请先填写反馈内容。", "确定");
                return;
            }

            try
            {
                var url = ApiRegistry.GetFullUrl(ConfigService.Instance.ApiBaseUrl, ApiRegistry.Feedback.Submit);
                // This anonymous object is serialized as JSON using the member names as written.
                var body = new
                {
                    content,
                    machineCode = HardwareFingerprintService.GetMachineCode(),
                    appVersion = CurrentVersion,
                    platform = DeviceInfo.Current.Platform.ToString(),
                    lotteryType = GlobalDataManager.CurrentLotteryType,
                };
                using var response = await _http.PostAsJsonAsync(url, body);
                // A non-success status throws, so the feedback text is kept for another attempt.
                response.EnsureSuccessStatusCode();
                FeedbackContent = string.Empty;
                await UiHost.ShowAlertAsync("意见反馈", "感谢您的反馈，我们会尽快处理。", "确定");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[Settings] 提交反馈失败: {ex.Message}");
                await UiHost.ShowAlertAsync("意见反馈", "提交失败：" + ex.Message, "确定");
            }
        }

        [RelayCommand]
        private async Task ExportTodayLogAsync()
        {
            // The path is re-read on each export, so the current day's file is used.
            CurrentLogPath = LogHelper.GetTodayLogFilePath();
            if (!File.Exists(CurrentLogPath))
            {
                await UiHost.ShowAlertAsync("导出日志", "今天还没有日志。", "确定");
                return;
            }

            FileSaverResult result;
            // The logger keeps appending to this file, so read it shared.
            await using (var stream = new FileStream(CurrentLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The save completes inside the using block, so the file handle is closed before
                // the alert is shown.
                result = await FileSaver.Default.SaveAsync(Path.GetFileName(CurrentLogPath), stream);
            }
            await UiHost.ShowAlertAsync("导出日志",
                result.IsSuccessful ? $"已导出到：{result.FilePath}" : "导出失败：" + result.Exception?.Message, "确定");
        }

        [RelayCommand]
        private async Task ClearLogsAsync()
        {
            // Only files actually deleted are counted. Files that hit IO or permission errors are
            // skipped silently.
            int deleted = 0;
            var dir = LogHelper.GetCurrentLogDirectory();
            if (Directory.Exists(dir))
            {
                // Only files at the top level of the log directory are removed. Subdirectories are
                // left as they are.
                foreach (var file in Directory.GetFiles(dir))
                {
                    try { File.Delete(file); deleted++; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            await UiHost.ShowAlertAsync("清理日志", $"已删除 {deleted} 个日志文件。", "确定");
        }

        /// <summary>
        /// 重置本地开奖数据：清空内存数据表、聚合推荐与本地开奖缓存（Cache/recent_*.json），下次加载时重新下载。
        /// </summary>
        [RelayCommand]
        private async Task ResetDatabaseAsync()
        {
            (GlobalDataManager.DataContainer as DataContainer)?.Clear();
            // Clearing the latest known issue means later next-issue calculations no longer start
            // from the discarded data.
            GlobalDataManager.LatestKnownIssueNumber = string.Empty;
            // Recommendations from earlier runs are cleared together with the data they were
            // derived from.
            RecommendationAggregator.Instance.ClearRecommendations();

            int deleted = 0;
            // The cache folder is resolved under the platform's local application data directory.
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cache");
            if (Directory.Exists(cacheDir))
            {
                // Only cached recent-draw files are deleted. Other files in the cache folder are
                // kept.
                foreach (var file in Directory.GetFiles(cacheDir, "recent_*.json"))
                {
                    try { File.Delete(file); deleted++; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }

            // Listeners are notified after everything is cleared, so any reload they start sees
            // the empty state.
            GlobalDataManager.NotifyDataRefreshed();
            LogHelper.LogInfo($"[Settings] 本地数据已重置，删除缓存 {deleted} 个");
            // The count in the alert covers deleted cache files only, not the in-memory data that
            // was cleared.
            await UiHost.ShowAlertAsync("重置数据库", $"本地数据已重置（清除缓存 {deleted} 个），下次加载将重新下载开奖数据。", "确定");
        }
    }
}
