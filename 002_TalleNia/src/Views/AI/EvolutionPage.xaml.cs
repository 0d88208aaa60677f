/*
 * Shows the page and binds its XAML controls to the supplied evolution view model.
 */
namespace TalleNia.Views.AI;

public partial class EvolutionPage : ContentPage
{
	public EvolutionPage(ViewModels.AI.EvolutionViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
