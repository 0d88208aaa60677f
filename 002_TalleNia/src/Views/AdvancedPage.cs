/*
 * Shows the injected AdvancedView as the whole page with AdvancedViewModel as its binding context,
 * and runs one analysis on appearing when no report exists yet.
 */
using TalleNia.ViewModels;
using TalleNia.Views.Tools;

namespace TalleNia.Views
{
    /// <summary>
    /// 高级分析页：整页显示 AdvancedView（绑定 AdvancedViewModel），尚无报告时出现即按当前设置分析一次。
    /// </summary>
    public class AdvancedPage : ContentPage
    {
        private readonly AdvancedViewModel _viewModel;

        public AdvancedPage(AdvancedViewModel viewModel, AdvancedView view)
        {
            Title = "高级分析";
            _viewModel = viewModel;
            BindingContext = viewModel;
            Content = view;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Coming back to the page after a report exists keeps that report and does not run the
            // analysis again.
            if (_viewModel.Report == null) _viewModel.ApplySettingsCommand.Execute(null);
        }
    }
}
