/*
 * Fills the page with the monitoring module's view, takes the title from the module's name, and
 * asks the module to refresh each time the page appears.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views
{
    /// <summary>
    /// 数据监控页：整页显示 MonitorViewModel 持有的「核心数据监控」模块，出现时请求一次最新报告。
    /// </summary>
    public class MonitorPage : ContentPage
    {
        private readonly MonitorViewModel _viewModel;

        public MonitorPage(MonitorViewModel viewModel)
        {
            _viewModel = viewModel;
            Title = viewModel.Module.Name;
            BindingContext = viewModel;
            Content = (View)viewModel.Module.View;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, not only the first, so returning to the page also requests
            // a new report.
            _viewModel.Module.RefreshDataCommand.Execute(null);
        }
    }
}
