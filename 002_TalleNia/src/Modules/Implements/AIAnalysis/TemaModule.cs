/*
 * Supplies the Tema module's view on first request: it builds a TemaViewModel, passes it to a
 * TemaPage, takes the page's content and caches both. Data updates forward the issues to the view
 * model. Before the view exists, they complete without effect.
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
/// 特码模块：模块页显示 TemaPage 的内容（多源推荐、热门特码、AI 深度研判），新开奖交给 TemaViewModel.UpdateDataAsync。
/// </summary>
public class TemaModule : ModuleBase
{
    private View? _view;
    private TemaViewModel? _viewModel;

    /// <summary>与 TemaViewModel.ModuleId 相同</summary>
    public override string Id => "TemaModule";
    public override string Name => "特码全量深度研判";
    public override string Description => "多源推荐碰撞统计、热门特码与 AI 深度研判。";

    public TemaModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "AIAnalysis",
            Icon = "local_fire_department"
        };
    }

    public override IView GetView()
    {
        if (_view == null)
        {
            _viewModel = new TemaViewModel();
            var page = new TemaPage(_viewModel);
            _view = page.Content;
            // The content is detached from the page so it can be hosted elsewhere, and its binding
            // context is reassigned to the same view model.
            page.Content = null;
            _view.BindingContext = _viewModel;
        }
        return _view;
    }

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
        => _viewModel?.UpdateDataAsync(issues) ?? Task.CompletedTask;
}
