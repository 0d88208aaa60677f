/*
 * Code-behind for the trend view; it only loads its XAML-defined layout.
 */
using Microsoft.Maui.Controls;

namespace TalleNia.Modules.Implements.Trend;

public partial class TrendView : ContentView
{
	public TrendView()
	{
		InitializeComponent();
	}
}
