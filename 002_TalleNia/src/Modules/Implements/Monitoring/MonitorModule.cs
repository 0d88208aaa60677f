/*
 * Shows a monitoring page whose bound report is refreshed through messaging. A data update or the
 * refresh command broadcasts a refresh request, and each incoming report-changed message replaces
 * MonitorReport, which the view reads through its binding context. InitializeAsync must run before
 * reports can arrive, because it registers the handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Models;
using TalleNia.AppMessages;
using TalleNia.Modules.Core;
using TalleNia.Modules.Implements.Monitoring.Views;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalleNia.Modules.Implements.Monitoring;

public partial class MonitorModule : ModuleBase
{
    [ObservableProperty] private LotteryMonitorReport? monitorReport;
    private MonitorView? _view;

    public override string Id => "monitor_data";
    public override string Name => "核心数据监控";
    public override string Description => "实时长遗漏与临界点位监控。";

    public MonitorModule()
    {
        Metadata = new ModuleMetadata
        {
            IsStickyTop = false,
            Category = "Monitoring",
            Icon = "timeline",
            Version = "1.0.0",
            Author = "Sample Author"
        };
    }

    /// <summary>
    /// The view is built once and cached, so repeated calls return the same instance.
    /// </summary>
    public override Microsoft.Maui.IView GetView() => _view ??= new MonitorView { BindingContext = this };

    public override Task InitializeAsync()
    {
        // Each report message overwrites MonitorReport, which raises the generated property-change
        // notification for the bound view.
        WeakReferenceMessenger.Default.Register<MonitorReportChangedMessage>(this, (r, m) => MonitorReport = m.Value);
        return base.InitializeAsync();
    }

    /// <summary>
    /// The passed issues are ignored, so any update only triggers a refresh request.
    /// </summary>
    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
    {
        RefreshData();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RefreshData()
    {
        // 通知管理器请求数据，管理器会通过消息回传 Report
        WeakReferenceMessenger.Default.Send(new RequestMonitorRefreshMessage());
    }
}
