/*
 * Code-behind for a XAML-defined content view that adds no logic of its own.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using TalleNia.Models;
using TalleNia.Modules.Implements.Gameplays;
using TalleNia.Services;

namespace TalleNia.Modules.Implements.Gameplays;

public partial class ShakeModuleView : ContentView
{
    public ShakeModuleView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
