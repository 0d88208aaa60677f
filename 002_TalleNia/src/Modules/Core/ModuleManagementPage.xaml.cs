/*
 * Hosts the module management screen: the injected view model becomes the binding context, its
 * list is refreshed whenever the page appears, a picker's string selection is passed to the shared
 * ModuleManager as the global style, and a finished reorder runs the view model's reorder command
 * after a 60 ms pause.
 */
using TalleNia.Services;
using TalleNia.Views;
using System;
using System.Threading.Tasks;

namespace TalleNia.Modules.Core;

public partial class ModuleManagementPage : ContentPage
{
    public ModuleManagementPage(ModuleManagementViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel; // View 和 ViewModel 連結
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is ModuleManagementViewModel viewModel)
        {
            // Runs on every appearance, not just once after construction.
            viewModel.RefreshListCommand.Execute(null);
        }
    }

    private void OnStyleChanged(object sender, EventArgs e)
    {
        // Selections that are null or not strings are ignored.
        if (sender is Picker picker && picker.SelectedItem is string style)
        {
            ModuleManager.Instance.SetGlobalStyle(style);
        }
    }

    private async void OnEnabledModulesReorderCompleted(object sender, EventArgs e)
    {
        if (BindingContext is ModuleManagementViewModel vm && vm.ReorderCompletedCommand.CanExecute(null))
        {
            // CanExecute is checked before this pause, not after it.
            await Task.Delay(60);
            vm.ReorderCompletedCommand.Execute(null);
        }
    }
}
