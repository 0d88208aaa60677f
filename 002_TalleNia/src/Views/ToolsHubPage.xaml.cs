/*
 * Binds the tools hub page, built from its XAML, to the injected view model.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 工具中心页
/// </summary>
public partial class ToolsHubPage : ContentPage
{
    public ToolsHubPage(ToolsHubViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
