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
        ThinkTankCard.BindingContext = thinkTankViewModel;
    }
}
