/*
 * Shows the backtest page, binds the injected view model and disposes it on unload if it is
 * disposable.
 */
using TalleNia.ViewModels;
using Microsoft.Maui.Graphics;

namespace TalleNia.Views;

public partial class BacktestPage : ContentPage
{
    public BacktestPage(BacktestViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        
        // 頁面卸載時清理資源
        Unloaded += (s, e) => 
        {
            // Checks the current binding context, which may no longer be the injected view model.
            if (BindingContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };
    }
}
