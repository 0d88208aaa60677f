/*
 * Supplies the MivaVik module's view by taking the content and view model of a new MivaVikPage on
 * first request, then caching both. Each data update reruns the view model's load command and
 * ignores the passed issues. Before GetView runs, updates do nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using TalleNia.Modules.Core;
using TalleNia.ViewModels;
using TalleNia.Views;

namespace TalleNia.Modules.Implements.AIAnalysis;

/// <summary>
/// 家益（MivaVik）智研模块：模块页显示 MivaVikPage 的内容（生肖异常监控与深度研判），新开奖时重新载入。
/// </summary>
public class MivaVikModule : ModuleBase
{
    private View? _view;
    private MivaVikViewModel? _viewModel;

    /// <summary>开屏选择页按此 ID 默认选中、启用并星标</summary>
    public override string Id => "MivaVikModule";
    public override string Name => "家益智研";
    public override string Description => "近期生肖 Z-Score 异常监控，大模型深度研判与三期共振图。";

    public MivaVikModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "AIAnalysis",
            Icon = "psychology"
        };
    }

    public override IView GetView()
    {
        if (_view == null)
        {
            // 页面的内容连同页面自己的视图模型移入模块
            var page = new MivaVikPage();
            // If the page's BindingContext is not a MivaVikViewModel, _viewModel stays null and
            // data updates are skipped.
            _viewModel = page.BindingContext as MivaVikViewModel;
            _view = page.Content;
            // The content is detached from the page so it can be placed in another parent, and its
            // binding context is then set explicitly.
            page.Content = null;
            _view.BindingContext = _viewModel;
        }
        return _view;
    }

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
        => _viewModel?.LoadDataCommand.ExecuteAsync(null) ?? Task.CompletedTask;
}
