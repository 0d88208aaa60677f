/*
 * Builds the expert panel. RefreshDataAsync loads recent draws and ranks zodiacs with the
 * think-tank scorer. It then takes the AI judgment report from the service cache, or runs a
 * one-key deduction when nothing is cached, and ApplyReport copies the report's fields into bound
 * strings. A report obtained this way is adopted by the AI judgment service and broadcast, so
 * other screens use the same report. Deduction start and progress messages from the library arrive
 * through the messenger and are applied on the main thread. RunBacktestAsync separately replays
 * recent AI judgments and summarizes their hit counts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.AppMessages;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.GarravanDialog.Business;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// 专家智库：生肖智囊评分（ZodiacThinkTankScorer）与一键推演（DeductionService）的 AI 研判报告，
/// 以及 AI 研判的历史回测；推演的开始、结束与进度跟随库的推演消息
/// </summary>
public partial class ExpertAnalysisViewModel : BaseViewModel
{
    /// <summary>
    /// Draws requested before scoring; an empty result stops the refresh early.
    /// </summary>
    private const int DrawCount = 100;
    /// <summary>
    /// Issues replayed by the backtest; ten more than this are ensured loaded first.
    /// </summary>
    private const int BacktestPeriods = 20;

    public ObservableCollection<ZodiacThinkTankResult> ThinkTankResults { get; } = new();

    public ObservableCollection<CP_ChartAnalysis.Business.Services.AI.BacktestResult> BacktestResults { get; } = new();

    [ObservableProperty]
    private string statusMessage = "下拉或点击刷新获取专家研判";

    [ObservableProperty]
    private string targetIssue = "---";

    [ObservableProperty]
    private string predictedZodiacs = string.Empty;

    [ObservableProperty]
    private string recommendedNumbers = string.Empty;

    [ObservableProperty]
    private string excludedZodiacs = string.Empty;

    [ObservableProperty]
    private string pingxiao = string.Empty;

    [ObservableProperty]
    private string pingwei = string.Empty;

    [ObservableProperty]
    private bool isDeducing;

    [ObservableProperty]
    private double deductionProgress;

    [ObservableProperty]
    private string opinion = string.Empty;

    [ObservableProperty]
    private bool isBacktesting;

    [ObservableProperty]
    private string backtestSummary = "尚未回测";

    public ExpertAnalysisViewModel()
    {
        Title = "专家智库";
        // IsDeducing becomes true only when the value equals "Start"; any other value ends the
        // deducing state.
        WeakReferenceMessenger.Default.Register<DeductionStartedMessage>(this, (r, m) =>
            MainThread.BeginInvokeOnMainThread(() => IsDeducing = m.Value == "Start"));
        WeakReferenceMessenger.Default.Register<DeductionProgressMessage>(this, (r, m) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DeductionProgress = m.Progress;
                StatusMessage = m.Text;
            }));
        // The refresh starts during construction, and the constructor does not wait for the async
        // work to finish.
        RefreshDataCommand.Execute(null);
    }

    public override void Dispose()
    {
        // Removes both messenger registrations so no handlers run after disposal.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        base.Dispose();
    }

    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        IsBusy = true;
        try
        {
            var type = DrawDataHelper.CurrentLotteryType;
            StatusMessage = "正在获取开奖数据...";
            var issues = await DrawDataHelper.LoadRecentAsync(DrawCount, _cts.Token);
            if (issues.Count == 0)
            {
                StatusMessage = "暂无开奖数据，请检查网络后重试";
                return;
            }

            // Scoring runs on a worker thread, and its results replace the whole list.
            var ranking = await Task.Run(() => ZodiacThinkTankScorer.ComputeFromMainData(10, 50));
            ThinkTankResults.Clear();
            foreach (var result in ranking)
            {
                ThinkTankResults.Add(result);
            }

            StatusMessage = "智囊评分完成，正在进行一键推演...";
            // A cached report avoids rerunning deduction. A deduction may still yield a null
            // report, which ApplyReport turns into placeholders.
            var report = AIJudgmentService.Instance.GetCachedReport(type)
                         ?? (await DeductionService.Instance.PerformOneKeyDeductionAsync(type, _cts.Token)).Report;
            ApplyReport(report);
            if (report != null)
            {
                // 本期报告交给砍肖显示（GetCachedReport）与首页（Top 码、机器人提示）
                AIJudgmentService.Instance.AdoptReport(report, type);
                WeakReferenceMessenger.Default.Send(new TalleNia.AppMessages.AdvancedReportChangedMessage(report));
            }
            // The status distinguishes three cases: no report, a report without status text, and a
            // report whose status is shown in parentheses.
            StatusMessage = report == null
                ? "智囊评分完成；AI 研判暂无结果"
                : string.IsNullOrEmpty(report.Status) ? "研判完成" : $"研判完成（{report.Status}）";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "已取消";
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[ExpertAnalysis] 刷新失败: " + ex.Message);
            StatusMessage = "刷新失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 回放最近 20 期的 AI 研判（九肖、一肖、10/15/20 码命中）
    /// </summary>
    [RelayCommand]
    private async Task RunBacktestAsync()
    {
        IsBacktesting = true;
        try
        {
            BacktestSummary = "正在回测...";
            // For the 20-issue replay, 30 issues are ensured loaded.
            await DrawDataHelper.EnsureLoadedAsync(BacktestPeriods + 10, _cts.Token);
            await XyCalculator.Instance.InitDataAsync();
            var results = await AIJudgmentService.Instance.RunBacktestAsync(DrawDataHelper.CurrentLotteryType, BacktestPeriods, _cts.Token);

            BacktestResults.Clear();
            foreach (var result in results)
            {
                BacktestResults.Add(result);
            }

            BacktestSummary = results.Count == 0
                ? "数据不足，无法回测"
                : $"回测 {results.Count} 期：九肖命中 {results.Count(r => r.Hit9)}，一肖命中 {results.Count(r => r.Hit1)}，号码命中 {results.Count(r => r.IsAnyCodeHit)}";
        }
        catch (OperationCanceledException)
        {
            BacktestSummary = "已取消";
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[ExpertAnalysis] 回测失败: " + ex.Message);
            BacktestSummary = "回测失败: " + ex.Message;
        }
        finally
        {
            IsBacktesting = false;
        }
    }

    private void ApplyReport(AIJudgmentReport? report)
    {
        // A null report or an empty target issue falls back to "---".
        TargetIssue = string.IsNullOrEmpty(report?.TargetIssue) ? "---" : report.TargetIssue;
        PredictedZodiacs = report?.PredictedZodiacs ?? string.Empty;
        RecommendedNumbers = report?.RecommendedNumbers ?? string.Empty;
        // A null or empty exclusion list shows "无" instead of an empty string.
        ExcludedZodiacs = report?.TeXiaoExcluded is { Count: > 0 } cut ? string.Join(",", cut) : "无";
        Pingxiao = string.Join(",", report?.Pingxiao ?? new List<string>());
        Pingwei = string.Join(",", report?.Pingwei ?? new List<string>());
        // The LLM opinion is preferred. When it is blank, the recommendation text is used, and
        // with no report at all the opinion is empty.
        Opinion = string.IsNullOrWhiteSpace(report?.LLMOpinion) ? report?.Recommendation ?? string.Empty : report.LLMOpinion;
    }
}
