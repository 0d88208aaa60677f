/*
 * Code-behind for the monitoring view; its constructor only loads the XAML layout.
 */
using Microsoft.Maui.Controls;

namespace TalleNia.Modules.Implements.Monitoring.Views;

/// <summary>
/// 核心数据监控视图：绑定 MonitorModule.MonitorReport（长遗漏、告警与摘要）。
/// </summary>
public partial class MonitorView : ContentView
{
    public MonitorView()
    {
        InitializeComponent();
    }
}
