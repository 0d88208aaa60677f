/*
 * Produces monitor reports for the current lottery. A refresh request, or a DataHydratedMessage
 * with new issues for the current lottery while AI hosting is on, fires RefreshReportAsync without
 * awaiting it. That method reads up to 200 recent issues through LotterySyncManager, builds the
 * report with LotteryMonitorService and broadcasts it on the main thread.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using Microsoft.Maui.ApplicationModel;
using TalleNia.AppMessages;

namespace TalleNia.Services
{
    /// <summary>
    /// 数据监控服务（单例）：应答 RequestMonitorRefreshMessage，用 LotteryMonitorService 为当前彩种生成长遗漏/临界点报告，
    /// 以 MonitorReportChangedMessage 回传；AI 托管开启时，当前彩种每有新开奖也自动推送新报告。
    /// </summary>
    public class MonitorService
    {
        /// <summary>生成报告所用的历史期数（LotteryMonitorService 至少需要 50 期）</summary>
        private const int ReportDepth = 200;

        public MonitorHostingConfig HostingConfig { get; } = new();

        public MonitorService()
        {
            // The hosting flag is copied from ConfigService once, at construction. Later config
            // changes reach this service only if something also sets HostingConfig.
            HostingConfig.IsAi托管Enabled = ConfigService.Instance.IsAiHostingEnabled;

            // WeakReferenceMessenger holds the recipient weakly, so these registrations alone do
            // not keep the service alive.
            WeakReferenceMessenger.Default.Register<RequestMonitorRefreshMessage>(this, (r, m) => _ = RefreshReportAsync());
            WeakReferenceMessenger.Default.Register<DataHydratedMessage>(this, (r, m) =>
            {
                if (!HostingConfig.IsAi托管Enabled || m.NewCount <= 0) return;
                if (!LotterySyncManager.IsSameLottery(m.LotteryType, GlobalDataManager.CurrentLotteryType)) return;
                _ = RefreshReportAsync();
            });
        }

        /// <summary>为当前彩种生成监控报告并广播</summary>
        public async Task RefreshReportAsync()
        {
            try
            {
                var type = GlobalDataManager.CurrentLotteryType;
                // Any exception from fetching or building the report lands in the catch below and
                // is only written to debug output, so listeners get no message on failure.
                var history = await LotterySyncManager.Instance.GetRecentIssuesAsync(type, ReportDepth);
                var report = LotteryMonitorService.Instance.GenerateReport(type, history);
                // 模块在收到报告时更新绑定属性，故在主线程广播
                MainThread.BeginInvokeOnMainThread(() => WeakReferenceMessenger.Default.Send(new MonitorReportChangedMessage(report)));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MonitorService] 生成监控报告失败: {ex.Message}");
            }
        }
    }

    /// <summary>智能托管配置</summary>
    public class MonitorHostingConfig
    {
        public bool IsAi托管Enabled { get; set; }
    }
}
