/*
 * Code-behind for another XAML-defined content view; constructing it only loads its markup.
 */
using CommunityToolkit.Maui.Behaviors;
using LiveChartsCore.SkiaSharpView.Maui;
using TalleNia.Services;
using TalleNia.ViewModels;
using Microsoft.Maui.Graphics;

namespace TalleNia.Modules.Implements.Gameplays;

public partial class StrategicRadarView : ContentView
{
    public StrategicRadarView()
    {
        // Named XAML elements are usable from code only after this call.
        InitializeComponent();
    }
}
