/*
 * Shows the smart-learning screen with the injected view model as its binding context, refreshes
 * its data each time the page appears, and disposes it when the page unloads.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views
{
  public partial class SmartLearningPage : ContentPage
  {
    public SmartLearningPage(SmartLearningViewModel viewModel)
    {
      InitializeComponent();
      BindingContext = viewModel;

      // The check uses whatever binding context is set at unload time, not the constructor
      // argument.
      Unloaded += (s, e) =>
      {
        if (BindingContext is System.IDisposable disposableVm)
        {
          disposableVm.Dispose();
        }
      };
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();

      // 确保每次进入页面时刷新最新数据
      if (BindingContext is SmartLearningViewModel vm)
      {
        vm.RefreshDataCommand.Execute(null);
      }
    }
  }
}
