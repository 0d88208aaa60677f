/*
 * Re-runs the advanced analysis whenever settings change, making sure only the newest run can
 * update the status label or publish a report. A newer call cancels the older one, and the older
 * one stops at its next cancellation check.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using Microsoft.AspNetCore.SignalR.Client;
using TalleNia.AppMessages;
using TalleNia.Helpers;
using UraniumUI.Icons.MaterialSymbols;

namespace TalleNia.Modules.Implements.Deduction;

public partial class AdvancedAnalyticsView : ContentView
{
    /// <summary>
    /// Belongs to the latest run. Each call replaces it, so at most one run is current.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// 按设置重算：取消进行中的一次（其报告不再发出），载入最近 HistoryPeriod 期并同步进数据表，
    /// 按旧在前交给 AdvancedAnalyticsService.PerformFullAnalysis，报告以 AdvancedAnalyticsChangedMessage 发出。
    /// </summary>
    private async Task RunAsync(AdvancedAnalyticsSettingsChangedMessage settings)
    {
        // Cancel before replacing, so an older run still awaiting sees cancellation at its next
        // check.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        StatusLabel.Text = "高级分析中...";
        try
        {
            // The load is shared with other callers of the same count, so it runs without this token.
            var issues = await DrawDataHelper.LoadRecentAsync(settings.HistoryPeriod);
            // The heavy analysis can't be interrupted, so a superseded run stops here or after it,
            // before sending anything.
            ct.ThrowIfCancellationRequested();
            // Runs on a thread-pool thread so the UI stays responsive.
            var report = await Task.Run(() => AdvancedAnalyticsService.Instance.PerformFullAnalysis(Enumerable.Reverse(issues).ToList(), settings.AggressionLevel));
            ct.ThrowIfCancellationRequested();
            // A null report means too little history, as the status text says.
            if (report == null)
            {
                StatusLabel.Text = "数据累积中（至少 20 期）";
                return;
            }
            StatusLabel.Text = $"已分析 {issues.Count} 期";
            WeakReferenceMessenger.Default.Send(new AdvancedAnalyticsChangedMessage(report));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors other than cancellation are logged and shown. A cancelled run stays silent so
            // the newer run's status isn't overwritten.
            LogHelper.LogError($"[AdvancedAnalytics] 分析失败: {ex.Message}");
            StatusLabel.Text = "高级分析失败: " + ex.Message;
        }
    }
}
