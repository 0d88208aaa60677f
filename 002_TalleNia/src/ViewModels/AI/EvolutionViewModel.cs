/*
 * Drives the AI evolution screen. It loads recent draws and hands them to the shared evolutionary
 * learning singleton for training. It also runs a cloud sync whose downloaded weights are fed back
 * into that same service. Both singletons raise events (training completed, sync progress) that
 * are queued onto the main thread before bound properties change. RefreshState is the one place
 * that copies service and config state into the view, so it runs after construction, training,
 * sync and each training-completed event. Dispose detaches the two singleton handlers, which
 * otherwise keep this view model reachable.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using TalleNia.Helpers;

namespace TalleNia.ViewModels.AI;

/// <summary>
/// AI 进化与同步：进化训练（EvolutionaryLearningService）与云端训练数据同步（DataSyncService）
/// </summary>
public partial class EvolutionViewModel : BaseViewModel
{
    /// <summary>
    /// Number of most recent draws loaded as one training batch.
    /// </summary>
    private const int TrainingDrawCount = 100;

    public ObservableCollection<string> EvolutionLogs { get; } = new();

    [ObservableProperty]
    private string geneHealth = "0%";

    [ObservableProperty]
    private int iterations;

    [ObservableProperty]
    private double learningRate;

    [ObservableProperty]
    private int syncProgress;

    [ObservableProperty]
    private string syncStatusText = "未同步";

    [ObservableProperty]
    private string lastSyncTime = "从未";

    /// <summary>
    /// A read-through with no backing field, so RefreshState raises its change notification by
    /// hand.
    /// </summary>
    public ScoringWeights CurrentWeights => EvolutionaryLearningService.Instance.CurrentWeights;

    public EvolutionViewModel()
    {
        Title = "AI 进化与同步";
        EvolutionaryLearningService.Instance.TrainingCompleted += OnTrainingCompleted;
        DataSyncService.Instance.SyncProgressChanged += OnSyncProgressChanged;
        RefreshState();
    }

    [RelayCommand]
    private async Task StartTrainingAsync()
    {
        IsBusy = true;
        try
        {
            AddLog("正在获取训练数据...");
            // The base class token cancels this load when the view model is disposed.
            var issues = await DrawDataHelper.LoadRecentAsync(TrainingDrawCount, _cts.Token);
            await EvolutionaryLearningService.Instance.TrainAsync(issues);
            RefreshState();
            AddLog(EvolutionaryLearningService.Instance.EvolutionStatus);
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[Evolution] 训练失败: " + ex.Message);
            AddLog("训练失败: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        try
        {
            SyncStatusText = "正在同步...";
            var result = await DataSyncService.Instance.StartSyncAsync();
            if (result.DownloadSuccess)
            {
                // 云端权重已写入配置，进化服务改用这套权重继续演化
                await EvolutionaryLearningService.Instance.UpdateWeightsFromCloudAsync(ConfigService.Instance.AIWeights);
            }

            // A non-empty error message wins. Otherwise a successful result shows the upload and
            // download outcomes, and an unsuccessful one without an error falls back to the
            // result's own Message.
            SyncStatusText = !string.IsNullOrEmpty(result.ErrorMessage)
                ? "同步失败: " + result.ErrorMessage
                : result.WasSuccessful
                    ? $"同步完成（上传{(result.UploadSuccess ? "成功" : "失败")}，下载{(result.DownloadSuccess ? "成功" : "无更新")}）"
                    : result.Message;
            AddLog(SyncStatusText);
            RefreshState();
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[Evolution] 同步失败: " + ex.Message);
            SyncStatusText = "同步失败: " + ex.Message;
        }
    }

    private void OnTrainingCompleted(object? sender, EventArgs e)
    {
        // The event may arrive off the UI thread, so the refresh is queued onto the main thread.
        MainThread.BeginInvokeOnMainThread(RefreshState);
    }

    private void OnSyncProgressChanged(object? sender, SyncProgressEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SyncProgress = e.Progress;
            SyncStatusText = e.Message;
        });
    }

    private void RefreshState()
    {
        var service = EvolutionaryLearningService.Instance;
        // 与 GetHealthReport 同一标尺：平均适应度 20 为满分
        GeneHealth = service.IterationCount == 0 ? "—" : $"{Math.Clamp(service.LastAverageFitness / 20.0, 0, 1):P0}";
        Iterations = service.IterationCount;
        LearningRate = service.LearningRate;
        var last = ConfigService.Instance.LastSyncTime;
        // MinValue marks that no sync has happened yet.
        LastSyncTime = last == DateTime.MinValue ? "从未" : last.ToString("yyyy-MM-dd HH:mm");
        OnPropertyChanged(nameof(CurrentWeights));
    }

    private void AddLog(string message)
    {
        // Each new entry goes to index 0, so the log reads newest first.
        EvolutionLogs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    public override void Dispose()
    {
        EvolutionaryLearningService.Instance.TrainingCompleted -= OnTrainingCompleted;
        DataSyncService.Instance.SyncProgressChanged -= OnSyncProgressChanged;
        base.Dispose();
    }
}
