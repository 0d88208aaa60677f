/*
 * Binds the statistics page to its view model and disposes that view model when the page unloads.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 统计页，绑定 StatsViewModel（近 200 期热门号码与生肖频次）。
/// </summary>
public partial class StatsPage : ContentPage
{
    public StatsPage(StatsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        Unloaded += (s, e) => viewModel.Dispose();
    }
}
