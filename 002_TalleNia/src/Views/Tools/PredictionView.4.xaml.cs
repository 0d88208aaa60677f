using TalleNia.ViewModels;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    public PredictionView()
    {
        // Runs first so any BindingContext set in XAML exists before the check below.
        InitializeComponent();
        
        // 重新渲染图表
        if (BindingContext is PredictionViewModel vm && vm.HistoryAccuracyChart != null)
        {
            // Skipped when no view model or chart is bound at construction.
            vm.HistoryAccuracyChart.RenderChart();
        }
    }
}
