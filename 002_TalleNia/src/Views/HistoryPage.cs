/*
 * Fills the page with a HistoryStandView and gives both the page and the view the same
 * HistoryViewModel.
 */
using TalleNia.Modules.Implements.History;
using TalleNia.ViewModels;

namespace TalleNia.Views
{
    /// <summary>
    /// 开奖历史页：整页显示开奖展示台（HistoryStandView），绑定 HistoryViewModel。
    /// </summary>
    public class HistoryPage : ContentPage
    {
        public HistoryPage(HistoryViewModel viewModel)
        {
            Title = "开奖历史";
            BindingContext = viewModel;
            // The view is given the view model directly rather than relying on inheriting it from
            // the page.
            Content = new HistoryStandView { BindingContext = viewModel };
        }
    }
}
