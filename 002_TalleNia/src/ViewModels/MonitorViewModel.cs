/*
 * Holds one monitoring module for the page to show, and starts the module's asynchronous
 * initialization from the constructor without awaiting it, so errors from that task are not
 * observed here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalleNia.Modules.Implements.Monitoring;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 数据监控视图模型（DI 单例）：持有一个「核心数据监控」模块，MonitorPage 显示该模块的视图。
    /// 报告的请求与接收都由模块完成（RequestMonitorRefreshMessage / MonitorReportChangedMessage）。
    /// </summary>
    public class MonitorViewModel : ObservableObject
    {
        public MonitorModule Module { get; } = new MonitorModule();

        public MonitorViewModel()
        {
            // 模块在 InitializeAsync 里登记接收监控报告
            _ = Module.InitializeAsync();
        }
    }
}
