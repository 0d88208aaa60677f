/*
 * Runs two operations over the shared AI services: a sandbox evolution whose weight map is listed
 * highest first, and an evolutionary training pass on recent draws. RefreshEvolutionState reads
 * training results back from the learning service singleton. It also runs whenever that service
 * raises TrainingCompleted, queued onto the main thread. Dispose detaches that handler so the
 * singleton stops referencing this view model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// 进化实验室：沙盒演化（AIEvolutionSandbox，探索多源仲裁权重）与进化训练（EvolutionaryLearningService）
/// </summary>
public partial class EvolutionLabViewModel : BaseViewModel
{
    private const int TrainingDrawCount = 100;

    public ObservableCollection<string> OptimalWeights { get; } = new();

    public ObservableCollection<string> LabLogs { get; } = new();

    [ObservableProperty]
    private string sandboxSummary = "尚未运行沙盒演化";

    [ObservableProperty]
    private double simulatedHitRate;

    [ObservableProperty]
    private double stabilityScore;

    [ObservableProperty]
    private double performanceImprovement;

    [ObservableProperty]
    private string evolutionStatus = string.Empty;

    [ObservableProperty]
    private string currentFocus = string.Empty;

    [ObservableProperty]
    private int iterationCount;

    [ObservableProperty]
    private string healthReport = string.Empty;

    public EvolutionLabViewModel()
    {
        Title = "进化实验室";
        EvolutionaryLearningService.Instance.TrainingCompleted += OnTrainingCompleted;
        RefreshEvolutionState();
    }

    [RelayCommand]
    private async Task RunSandboxAsync()
    {
        IsBusy = true;
        try
        {
            SandboxSummary = "沙盒演化中...";
            var result = await AIEvolutionSandbox.Instance.EvolveAsync(DrawDataHelper.CurrentLotteryType, 50);
            SimulatedHitRate = result.SimulatedHitRate;
            StabilityScore = result.StabilityScore;
            PerformanceImprovement = result.PerformanceImprovement;
            SandboxSummary = result.Summary;

            OptimalWeights.Clear();
            // Sorted by weight, highest first; for example, {A: 0.3, B: 0.7} lists "B: 0.70" and
            // then "A: 0.30".
            foreach (var pair in result.OptimalWeights.OrderByDescending(p => p.Value))
            {
                OptimalWeights.Add($"{pair.Key}: {pair.Value:F2}");
            }

            // An empty weight map still logs the summary, with a note that no source weights came
            // back.
            AddLog(OptimalWeights.Count == 0 ? $"{result.Summary}（暂无来源权重）" : result.Summary);
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[EvolutionLab] 沙盒演化失败: " + ex.Message);
            SandboxSummary = "沙盒演化失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TrainAsync()
    {
        IsBusy = true;
        try
        {
            AddLog("正在获取训练数据...");
            var issues = await DrawDataHelper.LoadRecentAsync(TrainingDrawCount, _cts.Token);
            await EvolutionaryLearningService.Instance.TrainAsync(issues);
            RefreshEvolutionState();
            // EvolutionStatus was just refreshed from the service, so the log records the
            // post-training status.
            AddLog(EvolutionStatus);
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[EvolutionLab] 进化训练失败: " + ex.Message);
            AddLog("进化训练失败: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnTrainingCompleted(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(RefreshEvolutionState);
    }

    private void RefreshEvolutionState()
    {
        var service = EvolutionaryLearningService.Instance;
        EvolutionStatus = service.EvolutionStatus;
        CurrentFocus = service.CurrentFocus;
        IterationCount = service.IterationCount;
        HealthReport = service.GetHealthReport();
    }

    private void AddLog(string message)
    {
        // Newest entries first, stamped with local time.
        LabLogs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    public override void Dispose()
    {
        EvolutionaryLearningService.Instance.TrainingCompleted -= OnTrainingCompleted;
        base.Dispose();
    }
}
