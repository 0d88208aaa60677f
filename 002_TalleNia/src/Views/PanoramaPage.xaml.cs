/*
 * Binds the home dashboard page to its view model, gives the think-tank card a separate view
 * model, and runs a reload each time the page appears.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 首页全景看板，绑定单例 PanoramaViewModel；智库卡片（HomeThinkTankCard）绑定单例 HomeThinkTankViewModel。
/// </summary>
public partial class PanoramaPage : ContentPage
{
    public PanoramaPage(PanoramaViewModel viewModel, HomeThinkTankViewModel thinkTankViewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // Set explicitly, so the card stops inheriting the page's BindingContext and binds to the
        // think-tank model instead.
        ThinkTankCard.BindingContext = thinkTankViewModel;
    }

    /// <summary>
    /// 回到首页时重新同步：结清已开奖的推演，新一期还没有推演时推演
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((PanoramaViewModel)BindingContext).LoadCommand.Execute(null);
    }
}
