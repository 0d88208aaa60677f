/*
 * Holds a fixed list of analysis tools and opens the one that is tapped. An entry with a route
 * navigates through Shell.Current.GoToAsync. The entry with a null route gets a new ContentPage
 * built around a PredictionView, bound to a PredictionViewModel resolved from the injected
 * provider, and that page is pushed. Failures are logged and not rethrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using Microsoft.Extensions.DependencyInjection;
using TalleNia.Views.Tools;

namespace TalleNia.ViewModels;

/// <summary>
/// 工具中心：列出分析工具，点按进入。页面工具走 Shell 路由（AppShell 以页面类型名注册），
/// 只有视图的工具（布局预测）包进一个页面后压栈
/// </summary>
public partial class ToolsHubViewModel : ObservableObject
{
    /// <summary>
    /// Used only to resolve PredictionViewModel for the route-less entry.
    /// </summary>
    private readonly IServiceProvider _services;

    /// <summary>
    /// Each Route string must match a Shell route name. Only the first entry has a null Route.
    /// </summary>
    public ObservableCollection<ToolEntry> Tools { get; } = new()
    {
        new ToolEntry("🎯", "布局预测", "按玩法生成推荐号码与概率矩阵", null),
        new ToolEntry("🧠", "专家智库", "生肖智囊评分、AI 研判与研判回测", "ExpertAnalysisPage"),
        new ToolEntry("📊", "回测", "平肖、九肖与特码尾的历史命中率", "BacktestPage"),
        new ToolEntry("📈", "走势图", "特码与平码均值走势", "TrendPage"),
        new ToolEntry("🎓", "AI 学习中心", "学习统计、来源权重与学习记录", "SmartLearningPage"),
        new ToolEntry("🧬", "AI 进化与同步", "进化训练、评分权重与云端同步", "EvolutionPage"),
        new ToolEntry("🧪", "进化实验室", "沙盒演化探索仲裁权重", "EvolutionLabPage"),
        new ToolEntry("🔬", "高级分析", "高级统计分析", "AdvancedPage"),
        new ToolEntry("🤖", "智能托管", "AI 托管与模块设置", "IntelligencePage"),
        new ToolEntry("🔥", "特码研判", "多源推荐碰撞、热门特码与 AI 深度研判", "TemaPage"),
        new ToolEntry("🐾", "平肖研判", "生肖智囊评分、双推荐位回测与三连挑战", "PingxiaoPage"),
        new ToolEntry("📉", "统计", "近 200 期热门号码与生肖频次", "StatsPage"),
        new ToolEntry("🧩", "形态统计", "相似历史走势与同尾号的下一期特码", "PatternStatisticsPage"),
        new ToolEntry("📡", "核心数据监控", "开奖数据监控报告", "MonitorPage"),
        new ToolEntry("🏡", "家益", "生肖异常监控与大模型深度研判", "MivaVikPage"),
        new ToolEntry("📜", "开奖历史", "开奖展示台：波色、五行与家野", "HistoryPage"),
        new ToolEntry("🗺️", "互动路图", "量子路径追踪与传统路图", "InteractiveRoadmapPage"),
        new ToolEntry("ℹ️", "关于我们", "版本、官网与联系方式", "AboutPage"),
        new ToolEntry("🛡️", "客户管理", "客户授权列表、吊销与公告管理（管理员）", "AdminDashboardPage")
    };

    public ToolsHubViewModel(IServiceProvider services)
    {
        _services = services;
    }

    [RelayCommand]
    private async Task OpenToolAsync(ToolEntry? tool)
    {
        // With no tool or no Shell there is nothing to navigate with, so the tap is ignored.
        if (tool == null || Shell.Current == null)
        {
            return;
        }

        try
        {
            if (tool.Route != null)
            {
                await Shell.Current.GoToAsync(tool.Route);
                // Returns so that routed tools never reach the page-wrapping code below.
                return;
            }

            // A new page and view are built on every tap. GetRequiredService throws if
            // PredictionViewModel is not registered, and the catch below logs that.
            var page = new ContentPage
            {
                Title = tool.Title,
                Content = new PredictionView { BindingContext = _services.GetRequiredService<PredictionViewModel>() }
            };
            await Shell.Current.Navigation.PushAsync(page);
        }
        catch (Exception ex)
        {
            // The user gets no message; the failure only reaches the log.
            LogHelper.LogError($"[ToolsHub] 打开 {tool.Title} 失败: {ex.Message}");
        }
    }
}

/// <summary>
/// 工具中心的一项；Route 为空表示只有视图、需包成页面打开
/// </summary>
public record ToolEntry(string Icon, string Title, string Description, string? Route);
