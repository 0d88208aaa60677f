/*
 * Exposes a history display as a module whose view is built lazily on first request, and whose
 * data updates are passed on to that view's model as a reload.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using TalleNia.Modules.Core;
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui;

namespace TalleNia.Modules.Implements.History;

public class HistoryStandModule : ModuleBase
{
    private HistoryStandView? _view;
    private HistoryStandViewModel? _viewModel;

    public override string Id => "history_stand";
    public override string Name => "开奖展示台";
    public override string Description => "极简风格开奖历史，包含五行与家野参数。";
    
    // 默认收纳
    public override ModuleMetadata Metadata { get; set; } = new ModuleMetadata 
    { 
        Category = "History", 
        Icon = "history", 
        IsStickyTop = false 
    };

    public override IView GetView()
    {
        // Build the view and view model once, so every later call returns the same instance still
        // bound to the same view model.
        if (_view == null)
        {
            _viewModel = new HistoryStandViewModel();
            _view = new HistoryStandView
            {
                BindingContext = _viewModel
            };
        }
        
        return _view;
    }

    /// <summary>
    /// The issues list is not passed on, because the view model reloads by itself. Before GetView
    /// has run, the view model is null, so a completed task is returned.
    /// </summary>
    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
        => _viewModel?.LoadAsync() ?? Task.CompletedTask;
}
