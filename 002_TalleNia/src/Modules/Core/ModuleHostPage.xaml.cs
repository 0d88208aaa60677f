/*
 * Host page bound to the ModuleManager singleton that activates all modules when it appears and
 * deactivates them when it disappears.
 */
using Microsoft.Maui.Controls;

namespace TalleNia.Modules.Core;

/// <summary>
/// 模块加载器 - 在独立页面加载指定模块
/// </summary>
public partial class ModuleHostPage : ContentPage
{
    public ModuleHostPage()
    {
        InitializeComponent();
        BindingContext = ModuleManager.Instance;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ModuleManager.Instance.ActivateModulesAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        await ModuleManager.Instance.DeactivateModulesAsync();
    }
}
