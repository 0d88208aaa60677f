/*
 * Admin dashboard code-behind that opens the notice-admin page on a click and, on appearing, loads
 * view-model data when no customers are loaded yet, showing any failure as an alert.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views;

public partial class AdminDashboardPage : ContentPage
{
    public AdminDashboardViewModel PageVm => (AdminDashboardViewModel)BindingContext;

    public AdminDashboardPage()
    {
        InitializeComponent();
    }

    private async void OnNoticeAdminClicked(object sender, EventArgs e)
    {
        try
        {
            await Navigation.PushAsync(new NoticeAdminPage());
        }
        catch (Exception ex)
        {
            await DisplayAlert("提示", "无法打开公告管理页：" + ex.Message, "确定");
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // An empty customer list means "not loaded", so a dashboard with zero customers
            // reloads on every appearance.
            if (BindingContext is AdminDashboardViewModel vm &&
                vm.Customers.Count == 0)
            {
                await vm.LoadInitialDataAsync();
            }
        }
        catch (Exception ex)
        {
            // The alert's own failure is swallowed, because an exception escaping async void would
            // crash the app.
            try { await DisplayAlert("加载失败", ex.Message, "确定"); } catch { }
        }
    }
}
