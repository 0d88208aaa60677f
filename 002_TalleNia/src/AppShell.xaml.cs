/*
 * Shell setup. A static constructor registers every listed page as a route once. Each instance
 * then sets the licence tab title and refreshes it whenever GlobalDataManager reports new data.
 */
using System;
using CP_ChartAnalysis.Data;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TalleNia.Modules.Core;
using TalleNia.Views;

namespace TalleNia;

public partial class AppShell : Shell
{
    /// <summary>
    /// 标签页之外的页面按类型名注册为路由（GoToAsync("页面名")）；页面由应用容器创建
    /// </summary>
    private static readonly Type[] RoutedPages =
    {
        typeof(SmartLearningPage), typeof(TrendPage), typeof(AdvancedPage), typeof(HistoryPage), typeof(IntelligencePage),
        typeof(BacktestPage), typeof(VotingPage), typeof(EvolutionLabPage), typeof(ExpertAnalysisPage), typeof(MonitorPage),
        typeof(MivaVikPage), typeof(PingxiaoPage), typeof(TemaPage), typeof(GlobalChatPage), typeof(ModuleManagementPage),
        typeof(StatsPage), typeof(PatternStatisticsPage), typeof(AboutPage), typeof(VipPaymentPage), typeof(AuthWebViewPage),
        typeof(Views.AI.EvolutionPage), typeof(InteractiveRoadmapPage), typeof(AdminDashboardPage)
    };

    static AppShell()
    {
        foreach (var page in RoutedPages)
        {
            // The route key is the bare class name, as in GoToAsync("TrendPage"), so the names in
            // this array must be unique.
            Routing.RegisterRoute(page.Name, page);
        }
    }

    public AppShell()
    {
        InitializeComponent();
        UpdateLicenseTab();
        // Posted to the main thread because LicenseTab is a UI element.
        GlobalDataManager.OnDataRefreshed += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateLicenseTab);
    }

    /// <summary>
    /// 授权标签：未激活显示"申请试用"，试用中显示剩余时间的截止点，已激活显示"已激活"
    /// </summary>
    private void UpdateLicenseTab()
    {
        var user = GlobalDataManager.CurrentUser;
        // A trial VIP expiring at 18:30 shows "试用至 18:30". No user, or a user who is not a VIP,
        // gets the trial request text.
        LicenseTab.Title = user?.IsVip != true ? "申请试用"
            : user.Phone == "Trial" ? $"试用至 {user.VipExpiryDate:HH:mm}"
            : "已激活";
    }
}
