using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Core;
using CP_ChartAnalysis.Models;
#if ANDROID
using Android.Content;
#endif
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using TalleNia.AppMessages;
using TalleNia.Modules.Core;
using TalleNia.Services;
using TalleNia.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Dispatching;
using SkiaSharp;

namespace TalleNia.ViewModels
{
    public partial class PanoramaViewModel : ObservableObject, IDisposable
    {
        public PanoramaViewModel()
        {
            // 一键推演完成后的 AI 研判报告（Top 码等）
            WeakReferenceMessenger.Default.Register<AdvancedReportChangedMessage>(this, (r, m) => AdvancedReport = m.Value);
        }

        public void Dispose()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            GC.SuppressFinalize(this);
        }

        private List<string> BuildSmartRobotPrompts()
        {
            var prompts = new List<string>(6);

            var nextPeriodText = string.IsNullOrWhiteSpace(NextPeriod) ? "下一期" : NextPeriod;
            var lotteryText = string.IsNullOrWhiteSpace(SelectedLotteryType) ? "当前彩种" : SelectedLotteryType;
            var hour = DateTime.Now.Hour;
            var isNightWindow = hour >= 19 || hour <= 2;

            if (hour >= 6 && hour <= 11)
            {
                prompts.Add($"早盘速览：{lotteryText} 当前走势的关键拐点");
            }
            else if (isNightWindow)
            {
                prompts.Add($"夜盘实战：围绕 {nextPeriodText} 给出主攻与防守方案");
            }
            else
            {
                prompts.Add($"日间节奏：{lotteryText} 当前阶段该偏稳还是偏进攻");
            }

            prompts.Add($"围绕 {nextPeriodText} 给出三档风险建议");
            prompts.Add($"{lotteryText} 最近20期异常波动点有哪些");
            prompts.Add("结合当前走势，给我一个稳健+激进双方案");

            if (AdvancedReport?.Codes5 != null && AdvancedReport.Codes5.Any())
            {
                var compactCodes = string.Join(",", AdvancedReport.Codes5.Take(3).Select(x => x.ToString("D2")));
                prompts.Add($"用 Top 码 {compactCodes} 做一段简洁复盘");
            }

            if (!string.IsNullOrWhiteSpace(CurrentPeriod) && CurrentPeriod != "---")
            {
                prompts.Add($"对 {CurrentPeriod} 到 {nextPeriodText} 做路径衔接解读");
            }

            return prompts
                .Distinct(StringComparer.Ordinal)
                .Take(5)
                .ToList();
        }

        private static Dictionary<string, int> LoadRobotPromptUsage()
        {
            try
            {
                var raw = Preferences.Get("RobotPromptUsageMap", string.Empty);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return new Dictionary<string, int>(StringComparer.Ordinal);
                }

                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(raw)
                    ?? new Dictionary<string, int>(StringComparer.Ordinal);
            }
            catch
            {
                return new Dictionary<string, int>(StringComparer.Ordinal);
            }
        }

        private static void SaveRobotPromptUsage(Dictionary<string, int> usage)
        {
            try
            {
                var compact = usage
                    .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && kv.Value > 0)
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Take(40)
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

                var raw = System.Text.Json.JsonSerializer.Serialize(compact);
                Preferences.Set("RobotPromptUsageMap", raw);
            }
            catch
            {
                // ignore persistence errors
            }
        }

        private static void RecordRobotPromptUsage(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt) || prompt == "➕ 添加词条")
            {
                return;
            }

            var usage = LoadRobotPromptUsage();
            var key = prompt.Trim();
            if (usage.TryGetValue(key, out var current))
            {
                usage[key] = Math.Min(current + 1, 9999);
            }
            else
            {
                usage[key] = 1;
            }

            SaveRobotPromptUsage(usage);
        }

        private static List<string> LoadRecentRobotPrompts()
        {
            try
            {
                var raw = Preferences.Get("RobotPromptRecentList", string.Empty);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return new List<string>();
                }

                return raw
                    .Split('|', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.Ordinal)
                    .Take(3)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        private static void RecordRecentRobotPrompt(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt) || prompt == "➕ 添加词条")
            {
                return;
            }

            try
            {
                var recent = LoadRecentRobotPrompts();
                var merged = new List<string> { prompt.Trim() };
                merged.AddRange(recent.Where(x => !string.Equals(x, prompt, StringComparison.Ordinal)));

                var compact = merged.Take(3).ToList();
                Preferences.Set("RobotPromptRecentList", string.Join("|", compact));
            }
            catch
            {
                // ignore persistence errors
            }
        }

        private void SaveAndRefresh()
        {
            ModuleManager.Instance.SaveSettingsImmediate();
            ModuleManager.Instance.RebuildActiveModules(true);
        }

        private async Task ShowOnboardingPopupAsync()
        {
            var steps = new[]
            {
                new OnboardingPopup.OnboardingStep(
                    "第 1 步：登录账户",
                    "先登录账户，系统才会同步你的彩种、预警和 AI 对话记录，避免在不同设备上配置丢失。"),
                new OnboardingPopup.OnboardingStep(
                    "第 2 步：选择彩种",
                    "第一个下拉框决定分析彩种，先从最近 7 天摇出最多的属相组合开始，再收缩到最稳的一类。"),
                new OnboardingPopup.OnboardingStep(
                    "第 3 步：切到躺板艺术",
                    "进入用户中心后打开躺板艺术，"),
                new OnboardingPopup.OnboardingStep(
                    "第 4 步：按模块使用",
                    "当前模块会跟随主菜单联动：神机出码、属性百科、属性走势、属性分析这 4 个模块彼此对应。"),
                new OnboardingPopup.OnboardingStep(
                    "第 5 步：打开预警",
                    "手机端可开启预警推送，系统会按模块边界收敛关键号码，输出 5 码或出码范围，至少支撑一对半押位。"),
                new OnboardingPopup.OnboardingStep(
                    "第 6 步：继续技巧",
                    "技巧栏继续按现有规则执行，主模型通过聊天和批量命令回写强势策略，平局技巧仅作为参考。"),
                new OnboardingPopup.OnboardingStep(
                    "第 7 步：稳态与压制",
                    "仅在现有组合逻辑内压制离谱预测与错误匹配，保证推荐结果稳定、可复核、可复算。")
            };

            await OnboardingPopup.ShowAsync(steps);
        }
        [ObservableProperty]
        private LiveChartsCore.ISeries[] series = Array.Empty<LiveChartsCore.ISeries>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.Axis[] xAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.Axis[] yAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.VisualElements.LabelVisual? title;

        [ObservableProperty]
        private ObservableCollection<string> availableLotteryTypes = new();

        [ObservableProperty]
        private string selectedLotteryType = string.Empty;

        [ObservableProperty]
        private UserInfo? currentUser;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool isDeducing;

        [ObservableProperty]
        private bool isAppUpdateAvailable;

        [ObservableProperty]
        private string currentPeriod = "---";

        [ObservableProperty]
        private string nextPeriod = "---";

        [ObservableProperty]
        private ObservableCollection<DeductionResult> deductionHistory = new();

        [ObservableProperty]
        private ObservableCollection<DeductionResult> previousDeductions = new();

        [ObservableProperty]
        private string deductionStatus = "---";

        [ObservableProperty]
        private double deductionProgress;

        [ObservableProperty]
        private bool showDeductionProgress;

        [ObservableProperty]
        private LiveChartsCore.ISeries[] trendSeries = Array.Empty<LiveChartsCore.ISeries>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.Axis[] trendXAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();

        [ObservableProperty]
        private LiveChartsCore.SkiaSharpView.Axis[] trendYAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();

        [ObservableProperty]
        private string aiAnalysisSummary = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> highFreqZodiacs = new();

        [ObservableProperty]
        private ObservableCollection<string> highFreqTails = new();

        [ObservableProperty]
        private ObservableCollection<string> coreRecommendations = new();

        [ObservableProperty]
        private CP_ChartAnalysis.Business.Services.AI.AIJudgmentReport? advancedReport;
    }
}
