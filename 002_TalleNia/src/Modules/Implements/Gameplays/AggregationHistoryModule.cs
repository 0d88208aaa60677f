/*
 * Shows the home screen's one-click deductions in a lazily created view and repaints it on every
 * data push. The list comes from the PanoramaViewModel resolved through the service helper, with
 * current history first and previous deductions after. The pushed issues themselves are not read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using Microsoft.Maui;
using TalleNia.Modules.Core;
using TalleNia.Utils;
using TalleNia.ViewModels;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 推演聚合历史模块：首页已运行的一键推演（本期与往期）的特肖、平肖、平尾、特码各项，命中项高亮；每次推送开奖数据时刷新。
/// </summary>
public class AggregationHistoryModule : ModuleBase
{
    private AggregationHistoryModuleView? _view;

    public override string Id => "aggregation_history";
    public override string Name => "推演聚合历史";
    public override string Description => "历次一键推演的特肖、平肖、平尾与特码，命中项高亮。";

    public AggregationHistoryModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "history"
        };
    }

    public override IView GetView()
    {
        // The first request builds the view and fills it at once, so it is not blank until the
        // next data push.
        if (_view == null)
        {
            _view = new AggregationHistoryModuleView();
            ShowDeductions();
        }
        return _view;
    }

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
    {
        ShowDeductions();
        return Task.CompletedTask;
    }

    private void ShowDeductions()
    {
        var home = ServiceHelper.GetService<PanoramaViewModel>();
        // Does nothing before GetView has run, or when the home view model can't be resolved.
        if (_view == null || home == null) return;
        _view.ShowDeductions(home.DeductionHistory.Concat(home.PreviousDeductions));
    }
}
