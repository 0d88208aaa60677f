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
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Core;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Models;
#if ANDROID
using Android.Content;
#endif
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using TalleNia.AppMessages;
using TalleNia.Helpers;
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
    /// <summary>
    /// 首页全景：彩种选择（设定当前彩种）、当前/下一期、一键推演与往期推演（开奖后标出命中）、
    /// 高频生肖与尾数、走势图、AI 研判摘要与核心推荐，以及送进 AI 助手的机器人提示词
    /// </summary>
    public partial class PanoramaViewModel : ObservableObject, IDisposable
    {
        private const int DrawCount = 50;

        public PanoramaViewModel()
        {
            // 一键推演完成后的 AI 研判报告（Top 码等）
            WeakReferenceMessenger.Default.Register<AdvancedReportChangedMessage>(this, (r, m) => AdvancedReport = m.Value);
            // 一键推演的开始/结束与进度（库的推演消息）
            WeakReferenceMessenger.Default.Register<CP_ChartAnalysis.Business.AppMessages.DeductionStartedMessage>(this, (r, m) =>
                MainThread.BeginInvokeOnMainThread(() => IsDeducing = ShowDeductionProgress = m.Value == "Start"));
            WeakReferenceMessenger.Default.Register<CP_ChartAnalysis.Business.AppMessages.DeductionProgressMessage>(this, (r, m) =>
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    DeductionProgress = m.Progress;
                    DeductionStatus = m.Text;
                }));

            foreach (var name in LotteryTypeRegistry.GetAllNames())
            {
                AvailableLotteryTypes.Add(name);
            }
            SelectedLotteryType = LotteryTypeRegistry.GetCurrentDisplayName();
            LoadCommand.Execute(null);
        }

        /// <summary>
        /// 选择彩种即设定当前彩种并重新载入
        /// </summary>
        partial void OnSelectedLotteryTypeChanged(string value)
        {
            var typeId = LotteryTypeRegistry.GetIdByName(value);
            if (typeId == GlobalDataManager.CurrentLotteryType)
            {
                return;
            }

            GlobalDataManager.CurrentLotteryType = typeId;
            LoadCommand.Execute(null);
        }

        partial void OnAdvancedReportChanged(CP_ChartAnalysis.Business.Services.AI.AIJudgmentReport? value)
        {
            CoreRecommendations = new ObservableCollection<string>((value?.Codes5 ?? new List<int>()).Select(c => c.ToString("D2")));
            AiAnalysisSummary = string.IsNullOrWhiteSpace(value?.LLMOpinion) ? value?.Recommendation ?? string.Empty : value.LLMOpinion;
            RefreshRobotPrompts();
        }

        /// <summary>
        /// 同步当前彩种最近开奖，刷新期号、高频生肖/尾数与走势，结清已开奖的推演；下一期还没有推演时执行一键推演
        /// </summary>
        [RelayCommand]
        private async Task LoadAsync()
        {
            if (IsLoading)
            {
                return;
            }

            IsLoading = true;
            try
            {
                CurrentUser = GlobalDataManager.CurrentUser;
                var type = DrawDataHelper.CurrentLotteryType;
                var issues = await DrawDataHelper.LoadRecentAsync(DrawCount);
                if (issues.Count == 0)
                {
                    DeductionStatus = "暂无开奖数据，请检查网络后重试";
                    return;
                }

                CurrentPeriod = GlobalDataManager.LatestKnownIssueNumber;
                NextPeriod = GlobalDataManager.CalculateNextIssue(CurrentPeriod, type, true);
                ShowDraws(issues);
                SettleDeductions(type, issues);
                RefreshRobotPrompts();

                if (!DeductionHistory.Any(d => d.LotteryType == type && AIJudgmentHandoffBuilder.IssuesLikelyMatch(d.IssueNumber, NextPeriod)))
                {
                    await DeduceAsync(type);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[Panorama] 加载失败: " + ex.Message);
                DeductionStatus = "加载失败: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 一键推演下一期；报告交给砍肖显示（AdoptReport）与订阅者（AdvancedReportChangedMessage）
        /// </summary>
        private async Task DeduceAsync(string type)
        {
            var (result, report) = await CP_ChartAnalysis.Business.Services.DeductionService.Instance.PerformOneKeyDeductionAsync(type);
            if (report == null || string.IsNullOrEmpty(result.IssueNumber))
            {
                DeductionStatus = "一键推演暂无结果";
                return;
            }

            result.Status = "Completed";
            result.SyncDetailedItems();
            DeductionHistory.Insert(0, result);
            AIJudgmentService.Instance.AdoptReport(report, type);
            WeakReferenceMessenger.Default.Send(new AdvancedReportChangedMessage(report));
        }

        /// <summary>
        /// 推演的期号已开奖时写入开奖结果（平码… + 特码，带生肖），SyncDetailedItems 随之标出命中，并移入往期推演
        /// </summary>
        private void SettleDeductions(string type, List<LotteryIssue> issues)
        {
            foreach (var deduction in DeductionHistory.Where(d => d.LotteryType == type).ToList())
            {
                var drawn = issues.FirstOrDefault(i => AIJudgmentHandoffBuilder.IssuesLikelyMatch(deduction.IssueNumber, i.IssueNumber));
                if (drawn == null)
                {
                    continue;
                }

                var animals = drawn.Animals;
                deduction.ActualResult = string.Join(" ", Enumerable.Range(0, 6).Select(k => drawn.Numbers[k] + animals[k])) + "+" + drawn.Numbers[6] + animals[6];
                DeductionHistory.Remove(deduction);
                PreviousDeductions.Insert(0, deduction);
            }
        }

        /// <summary>
        /// 近期开奖（最新在前）：七个号码的生肖与尾数出现次数前五，特码走势与生肖出现次数图
        /// </summary>
        private void ShowDraws(List<LotteryIssue> issues)
        {
            var zodiacs = issues
                .SelectMany(i => i.Animals)
                .Where(z => !string.IsNullOrEmpty(z))
                .GroupBy(z => z)
                .OrderByDescending(g => g.Count())
                .ToList();
            var tails = issues
                .SelectMany(i => i.Numbers)
                .Where(n => int.TryParse(n, out _))
                .GroupBy(n => int.Parse(n) % 10)
                .OrderByDescending(g => g.Count());
            HighFreqZodiacs = new ObservableCollection<string>(zodiacs.Take(5).Select(g => $"{g.Key} {g.Count()}次"));
            HighFreqTails = new ObservableCollection<string>(tails.Take(5).Select(g => $"{g.Key}尾 {g.Count()}次"));

            var oldestFirst = issues.AsEnumerable().Reverse().Where(i => int.TryParse(i.Ball7, out _)).ToList();
            TrendSeries = new LiveChartsCore.ISeries[]
            {
                new LineSeries<int> { Name = "特码", Values = oldestFirst.Select(i => int.Parse(i.Ball7)).ToArray(), GeometrySize = 6 }
            };
            TrendXAxes = ChartHelper.LabelAxes(oldestFirst.Select(i => i.IssueNumber), "期号");
            TrendYAxes = ChartHelper.ValueAxes(0, 50, "号码");

            Series = new LiveChartsCore.ISeries[]
            {
                new ColumnSeries<int> { Name = "生肖出现次数", Values = zodiacs.Select(g => g.Count()).ToArray() }
            };
            XAxes = ChartHelper.LabelAxes(zodiacs.Select(g => g.Key), "生肖");
            YAxes = ChartHelper.ValueAxes(0, null, "次数");
        }

        private void RefreshRobotPrompts()
        {
            RobotPrompts = new ObservableCollection<string>(LoadRecentRobotPrompts()
                .Concat(BuildSmartRobotPrompts())
                .Distinct(StringComparer.Ordinal)
                .Append("➕ 添加词条"));
        }

        /// <summary>
        /// 机器人提示词：记入使用次数与最近使用，作为待发提问交给 AI 助手（已打开时直接收到消息，未打开时构造时取走），
        /// 然后切到 AI 助手；「添加词条」则请 AI 助手展开提示词面板
        /// </summary>
        [RelayCommand]
        private async Task SelectRobotPromptAsync(string? prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            if (prompt == "➕ 添加词条")
            {
                WeakReferenceMessenger.Default.Send(new OpenChatPromptsMessage());
            }
            else
            {
                RecordRobotPromptUsage(prompt);
                RecordRecentRobotPrompt(prompt);
                Preferences.Set("PendingRobotPrompt", prompt);
                WeakReferenceMessenger.Default.Send(new RobotPromptSelectedMessage(prompt));
                RefreshRobotPrompts();
            }

            if (Shell.Current != null)
            {
                await Shell.Current.GoToAsync("//ChatPage");
            }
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

        [RelayCommand]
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
        private ObservableCollection<string> robotPrompts = new();

        [ObservableProperty]
        private CP_ChartAnalysis.Business.Services.AI.AIJudgmentReport? advancedReport;
    }
}
