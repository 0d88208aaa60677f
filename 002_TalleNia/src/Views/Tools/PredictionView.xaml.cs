/*
 * Turns a button click into a prediction from the view model, then either draws the result for the
 * selected play code or shows a placeholder with the view model's status message.
 */
using TalleNia.Controls;
using TalleNia.ViewModels;
using SkiaSharp;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    /// <summary>
    /// The direct cast throws if BindingContext is another type, while a null BindingContext yields
    /// null.
    /// </summary>
    public PredictionViewModel PageVm => (PredictionViewModel)BindingContext;

    /// <summary>
    /// 生成预测：结果交给 RenderAnalysis 绘制，无结果时显示视图模型给出的原因
    /// </summary>
    private async void OnGenerateClicked(object? sender, EventArgs e)
    {
        // With no view model the click is ignored, and nothing is drawn.
        if (ViewModel is not { } vm)
        {
            return;
        }

        var prediction = await vm.GeneratePredictionAsync();
        if (prediction == null)
        {
            ShowPlaceholder(vm.StatusMessage);
            return;
        }

        RenderAnalysis(prediction, vm.SelectedPlayCode);
    }
}
