using TalleNia.Controls;
using TalleNia.ViewModels;
using SkiaSharp;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    /// <summary>
    /// Direct cast throws if BindingContext is not a PredictionViewModel.
    /// </summary>
    public PredictionViewModel PageVm => (PredictionViewModel)BindingContext;

    public PredictionView()
    {
        InitializeComponent();
    }
}
