/*
 * Code-behind that builds a resource dictionary from compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace TalleNia.Resources.Styles;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LightColors : ResourceDictionary
{
	public LightColors()
	{
		// Loads the XAML-declared entries; skipping this leaves the dictionary empty.
		InitializeComponent();
	}
}
