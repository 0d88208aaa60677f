/*
 * Binds the special-number analysis page, loaded from its XAML, to the view model it is given.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 特码全量深度研判页，绑定 TemaViewModel（多源推荐、热门特码、AI 深度研判）。
/// </summary>
public partial class TemaPage : ContentPage
{
    public TemaPage(TemaViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
