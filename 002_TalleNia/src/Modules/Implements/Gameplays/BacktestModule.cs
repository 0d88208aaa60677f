/*
 * Gameplay module that only hosts the backtest screen. All replay and hit-rate work lives in the
 * view's BacktestViewModel.
 */
using Microsoft.Maui;
using TalleNia.Modules.Core;
using TalleNia.ViewModels;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 回测模块：按规则回放最近若干期，统计九肖、平肖、特码尾命中率（BacktestViewModel）。
/// </summary>
public class BacktestModule : ModuleBase
{
    private BacktestModuleView? _view;

    public override string Id => "backtest";
    public override string Name => "规则回测";
    public override string Description => "按所选规则回放最近若干期，统计九肖、平肖、特码尾命中率。";

    public BacktestModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "analysis"
        };
    }

    /// <summary>
    /// The view and its view model are created once and reused on every later call.
    /// </summary>
    public override IView GetView() => _view ??= new BacktestModuleView { BindingContext = new BacktestViewModel() };
}
