/*
 * Builds the per-item template for a share-history list. Each item shows three labels bound to the
 * item's time, preset-and-params and preview text, above a row of Pin, Copy and Remove buttons.
 * The buttons take their commands from this view's PageVm and receive the item itself as the
 * command parameter.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    private DataTemplate CreateShareHistoryItemTemplate()
    {
        // The factory runs once per displayed item, so each row gets its own labels and buttons.
        return new DataTemplate(() =>
        {
            var timeLabel = new Label();
            timeLabel.SetBinding(Label.TextProperty, nameof(PredictionShareHistoryItem.TimeText));

            var presetLabel = new Label();
            presetLabel.SetBinding(Label.TextProperty, nameof(PredictionShareHistoryItem.PresetAndParams));

            var previewLabel = new Label();
            previewLabel.SetBinding(Label.TextProperty, nameof(PredictionShareHistoryItem.Preview));

            var pinButton = new Button { Text = "Pin" };
            // With source set to this view, the command path resolves against the view rather than
            // the row's binding context.
            pinButton.SetBinding(Button.CommandProperty,
                new Binding($"{nameof(PageVm)}.{nameof(PredictionViewModel.TogglePinHistoryItemCommand)}", source: this));
            // Binding "." passes the whole row item, so the command knows which history entry to
            // act on.
            pinButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var copyButton = new Button { Text = "Copy" };
            copyButton.SetBinding(Button.CommandProperty,
                new Binding($"{nameof(PageVm)}.{nameof(PredictionViewModel.CopyHistoryItemCommand)}", source: this));
            copyButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var removeButton = new Button { Text = "Remove" };
            removeButton.SetBinding(Button.CommandProperty,
                new Binding($"{nameof(PageVm)}.{nameof(PredictionViewModel.RemoveHistoryItemCommand)}", source: this));
            removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var buttons = new HorizontalStackLayout
            {
                Children = { pinButton, copyButton, removeButton }
            };

            return new VerticalStackLayout
            {
                Children = { timeLabel, presetLabel, previewLabel, buttons }
            };
        });
    }
}
