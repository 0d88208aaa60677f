using TalleNia.ViewModels;
using Microsoft.Maui.Graphics;

namespace TalleNia.Views;

public partial class BacktestPage : ContentPage
{
    public BacktestPage()
    {
        InitializeComponent();
        
        // 頁面卸載時清理資源
        Unloaded += (s, e) => 
        {
            // Nothing here sets BindingContext, so disposal applies only if whoever sets it
            // supplies an IDisposable view model.
            if (BindingContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };
    }
}
