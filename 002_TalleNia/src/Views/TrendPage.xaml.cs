using System;
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;

namespace TalleNia.Views;

/// <summary>
/// Trend Page - Displays time series trend charts
/// </summary>
public partial class TrendPage : ContentPage
{
	/// <summary>
	/// Constructor - binds the injected view model and disposes it when the page is unloaded
	/// </summary>
	public TrendPage(TrendViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;

		// Proper cleanup when Page is destroyed (use Unloaded instead of Disappearing)
		this.Unloaded += (s, e) =>
		{
			// Only a view model that implements IDisposable is released here; any other
			// BindingContext stays as is, and the page never clears its binding.
			if (this.BindingContext is IDisposable disposable)
			{
				disposable.Dispose();
			}
		};
	}
}
