/*
 * Shows the backtest module and, once loaded, has its view model refresh the Kanxiao display.
 */
using TalleNia.ViewModels;
using UraniumUI.Icons.MaterialSymbols;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 回测模块视图
/// </summary>
public partial class BacktestModuleView : ContentView
{
    public BacktestModuleView()
    {
        InitializeComponent();
    }

    private void OnBacktestModuleLoaded(object sender, EventArgs e)
    {
        // Does nothing if the binding context is unset or is not a BacktestViewModel.
        if (BindingContext is BacktestViewModel viewModel)
        {
            viewModel.RefreshKanxiaoDisplay();
        }
    }
}
