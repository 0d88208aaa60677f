/*
 * Binds OnboardingViewModel and pops this modal page when the view model raises RequestClose.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 开屏模块选择页（首次进入主界面时以模态弹出），绑定 OnboardingViewModel；完成后关闭。
/// </summary>
public partial class OnboardingPage : ContentPage
{
    public OnboardingPage(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // The pop task is discarded, so the view model's close request does not wait for the pop
        // to finish.
        viewModel.RequestClose += () => _ = Navigation.PopModalAsync();
    }
}
