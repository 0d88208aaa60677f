/*
 * Shows the AISmartLearningService singleton's statistics, model assessment, per-source weights
 * and recent audit entries. The constructor subscribes to AssessmentUpdated and loads once.
 * LoadStatistics copies the counters into observable properties and rebuilds both collections from
 * scratch. RefreshDataAsync first syncs recent draws and then reloads the statistics, while
 * assessment events queue the same reload on the main thread. Dispose unsubscribes so the
 * singleton stops calling into this instance.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models.AI;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// AI 学习中心：AISmartLearningService 的学习统计、模型评估、来源权重与最近的学习审计
/// </summary>
public partial class SmartLearningViewModel : BaseViewModel
{
    public ObservableCollection<SourceWeightItem> SourceWeights { get; } = new();

    public ObservableCollection<TrainingAuditItem> RecentAudits { get; } = new();

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private int totalPredictions;

    [ObservableProperty]
    private int totalHits;

    [ObservableProperty]
    private double overallHitRate;

    [ObservableProperty]
    private double f1Score;

    [ObservableProperty]
    private string currentVersion = string.Empty;

    [ObservableProperty]
    private string lastEvolveReason = string.Empty;

    [ObservableProperty]
    private bool isAnomaly;

    public SmartLearningViewModel()
    {
        Title = "AI 学习中心";
        // The singleton's event keeps this view model reachable until Dispose removes the handler.
        AISmartLearningService.Instance.AssessmentUpdated += OnAssessmentUpdated;
        LoadStatistics();
    }

    /// <summary>
    /// 拉取最新开奖（同步进数据表时会触发学习循环对待评估的预测打分），再读取学习统计
    /// </summary>
    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        IsBusy = true;
        try
        {
            StatusMessage = "正在同步最新开奖...";
            // Asks for 50 recent draws. Cancelling through _cts ends here and is swallowed by the
            // empty catch below.
            var issues = await DrawDataHelper.LoadRecentAsync(50, _cts.Token);
            LoadStatistics();
            // Statistics were reloaded either way, so an empty sync still shows the locally stored
            // learning records.
            StatusMessage = issues.Count == 0
                ? "暂无网络数据，显示本地学习记录"
                : $"已同步 {issues.Count} 期，学习记录已更新";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[SmartLearning] 刷新失败: " + ex.Message);
            StatusMessage = "刷新失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnAssessmentUpdated(object? sender, AssessmentMetrics e)
    {
        // The event can be raised off the UI thread, and LoadStatistics changes bound collections,
        // so the reload is queued on the main thread.
        MainThread.BeginInvokeOnMainThread(LoadStatistics);
    }

    private void LoadStatistics()
    {
        // A reload queued by BeginInvokeOnMainThread can run after Dispose, and this check makes
        // it a no-op.
        if (_disposed)
        {
            return;
        }

        var service = AISmartLearningService.Instance;
        var stats = service.GetCurrentStatistics();
        var assessment = service.GetCurrentAssessment();

        TotalPredictions = stats.TotalPredictions;
        TotalHits = stats.TotalHits;
        OverallHitRate = stats.OverallHitRate;
        F1Score = assessment.F1Score;
        CurrentVersion = stats.CurrentVersion;
        // A null or empty reason is shown as a dash rather than a blank cell.
        LastEvolveReason = string.IsNullOrEmpty(stats.LastEvolveReason) ? "—" : stats.LastEvolveReason;
        IsAnomaly = assessment.IsAnomalyDetected;

        SourceWeights.Clear();
        // Heaviest source first: weights {A: 0.2, B: 0.5} list B before A.
        foreach (var pair in service.GetSourceWeights().OrderByDescending(p => p.Value))
        {
            SourceWeights.Add(new SourceWeightItem(pair.Key, pair.Value));
        }

        RecentAudits.Clear();
        // Passes 20 as the count and copies the returned items in their given order.
        foreach (var audit in service.GetRecentAuditItems(20))
        {
            RecentAudits.Add(audit);
        }
    }

    public override void Dispose()
    {
        AISmartLearningService.Instance.AssessmentUpdated -= OnAssessmentUpdated;
        base.Dispose();
    }
}

/// <summary>
/// 一个推荐来源的当前权重
/// </summary>
public record SourceWeightItem(string Source, double Weight);
