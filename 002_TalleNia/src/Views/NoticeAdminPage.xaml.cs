using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 公告管理 Page。BindingContext 即 NoticeAdminViewModel 實例。
/// </summary>
public partial class NoticeAdminPage : ContentPage
{
    public NoticeAdminViewModel PageVm => (NoticeAdminViewModel)BindingContext;

    public NoticeAdminPage()
    {
        InitializeComponent();
        // Each page instance creates and binds its own view model.
        BindingContext = new NoticeAdminViewModel();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads only while Messages is empty, so the first appearance fetches data and later
        // visits keep the current list without reloading.
        if (BindingContext is NoticeAdminViewModel vm && vm.Messages.Count == 0)
            await vm.RefreshAsync();
    }
}
