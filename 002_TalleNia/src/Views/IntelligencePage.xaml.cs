/*
 * Code-behind for a page that turns on AI hosting and sends taps to other pages. The start button
 * sets the hosting flag in two places and saves the config. The strategy taps navigate through
 * Shell. Every handler shows a failure in an alert instead of letting it escape the async void
 * method.
 */
using System;
using CP_ChartAnalysis.Business.Services;
using TalleNia.Services;
using TalleNia.Utils;

namespace TalleNia.Views;

public partial class IntelligencePage : ContentPage
{
    public IntelligencePage()
    {
        InitializeComponent();
        
        // 页面卸载时释放资源
        this.Unloaded += (s, e) => {
            // Disposal runs only when the binding context implements IDisposable, so that object
            // must not be reused after the page unloads.
            if (BindingContext is IDisposable disposable) disposable.Dispose();
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        IosEdgeSwipeBackHelper.TryEnableForPage(this);
    }

    private async void OnStartHostingClicked(object sender, EventArgs e)
    {
        try
        {
            var monitorService = ServiceHelper.GetService<MonitorService>();
            // If MonitorService cannot be resolved, only the saved config flag is set.
            if (monitorService is not null)
            {
                monitorService.HostingConfig.IsAi托管Enabled = true;
            }

            ConfigService.Instance.IsAiHostingEnabled = true;
            // If saving throws, both flags stay true in memory even though the alert reports
            // failure.
            await ConfigService.Instance.SaveConfigAsync();

            await DisplayAlert("智能托管已开启", "AI 托管已启用，后台将按配置进行实时监控与预警。", "知道了");
        }
        catch (Exception ex)
        {
            await DisplayAlert("开启失败", ex.Message, "确定");
        }
    }

    private async void OnManageStrategiesClicked(object sender, TappedEventArgs e)
    {
        try
        {
            // A relative route pushes the page onto the current navigation stack.
            await Shell.Current.GoToAsync("ModuleManagementPage");
        }
        catch (Exception ex)
        {
            await DisplayAlert("跳转失败", ex.Message, "确定");
        }
    }

    private async void OnStrategyEngineTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // The "//" prefix is an absolute route that switches to the root SettingsPage.
            await Shell.Current.GoToAsync("//SettingsPage");
        }
        catch (Exception ex)
        {
            // The exception is discarded, and the user sees only the fixed message.
            _ = ex;
            await DisplayAlert("提示", "无法跳转到系统设置，请稍后重试。", "知道了");
        }
    }

    private async void OnHostingProfileTapped(object sender, TappedEventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("//SettingsPage");
        }
        catch (Exception ex)
        {
            _ = ex;
            await DisplayAlert("提示", "无法跳转到系统设置，请稍后重试。", "知道了");
        }
    }

    private async void OnHostingCycleTapped(object sender, TappedEventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("//SettingsPage");
        }
        catch (Exception ex)
        {
            _ = ex;
            await DisplayAlert("提示", "无法跳转到系统设置，请稍后重试。", "知道了");
        }
    }
}
