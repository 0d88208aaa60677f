/*
 * Forwards taps to the view model: a tapped row's bound item goes to the copy command, and a
 * ball's string parameter goes to the highlight command.
 */
using TalleNia.Models;
using TalleNia.ViewModels;

namespace TalleNia.Modules.Implements.History;

public partial class HistoryStandView : global::Microsoft.Maui.Controls.ContentView
{
    public HistoryStandView()
    {
        InitializeComponent();
    }

    private void OnRowTapped(global::System.Object sender, global::Microsoft.Maui.Controls.TappedEventArgs e) {
        // Taps that do not come from a Border bound to a row, or that lack this view model as
        // context, are ignored.
        if ((sender is global::Microsoft.Maui.Controls.Border border)
                && (border.BindingContext is global::TalleNia.Models.HistoryStandRow row)
                && (this.BindingContext is global::TalleNia.ViewModels.HistoryStandViewModel vm)) {
                        vm.CopyRowCommand.Execute(row);
        }
    }

    private void OnBallTapped(global::System.Object sender, global::Microsoft.Maui.Controls.TappedEventArgs e) {
        // The number is read from the gesture parameter, not the sender.
        if (((e.Parameter is global::System.String tappedNumber) && (this.BindingContext is global::TalleNia.ViewModels.HistoryStandViewModel vm))) {
                        vm.HighlightCommand.Execute(tappedNumber);
        }
    }
}
