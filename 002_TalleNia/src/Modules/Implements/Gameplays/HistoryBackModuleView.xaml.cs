/*
 * Constructs a .NET MAUI content view, building its XAML-declared layout through
 * InitializeComponent.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TalleNia.Modules.Implements.Gameplays;

public partial class HistoryBackModuleView : ContentView
{
    public HistoryBackModuleView()
    {
        InitializeComponent();
    }
}
