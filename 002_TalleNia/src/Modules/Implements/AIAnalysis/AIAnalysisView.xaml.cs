/*
 * Builds, in code, an item template that shows each bound chip object as a bordered, tappable
 * label. The label displays the item's Zodiac value. Paired data triggers on IsExcluded switch the
 * label and border between a grey, struck-through, faded look and plain black on white. Tapping
 * the border runs the item's own ToggleCutCommand with the item as parameter.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TalleNia.Modules.Implements.AIAnalysis;

public partial class AIAnalysisView : ContentView
{
    private static DataTemplate CreateTeXiaoZodiacChipTemplate()
    {
        // The factory lambda runs for each item, so every chip gets its own label, triggers and
        // tap recognizer.
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            // OneWay, because the chip only shows Zodiac and never writes it back.
            label.SetBinding(Label.TextProperty, new Binding(nameof(TeXiaoZodiacChip.Zodiac), BindingMode.OneWay));

            var labelExcluded = new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(TeXiaoZodiacChip.IsExcluded)),
                Value = true
            };
            labelExcluded.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Colors.Gray });
            labelExcluded.Setters.Add(new Setter { Property = Label.TextDecorationsProperty, Value = TextDecorations.Strikethrough });
            label.Triggers.Add(labelExcluded);

            // Pairs with the true trigger so both states set explicit values: black text with no
            // decoration when IsExcluded is false.
            var labelIncluded = new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(TeXiaoZodiacChip.IsExcluded)),
                Value = false
            };
            labelIncluded.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Colors.Black });
            labelIncluded.Setters.Add(new Setter { Property = Label.TextDecorationsProperty, Value = TextDecorations.None });
            label.Triggers.Add(labelIncluded);

            var chip = new Border
            {
                Padding = new Thickness(8, 4),
                StrokeThickness = 1,
                Content = label
            };

            var tap = new TapGestureRecognizer();
            // The binding resolves against the item itself, so each chip object must expose
            // ToggleCutCommand.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(TeXiaoZodiacChip.ToggleCutCommand)));
            // The "." path passes the whole bound chip object as the parameter, so the command
            // learns which item was tapped.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            chip.GestureRecognizers.Add(tap);

            var chipExcluded = new DataTrigger(typeof(Border))
            {
                Binding = new Binding(nameof(TeXiaoZodiacChip.IsExcluded)),
                Value = true
            };
            chipExcluded.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.LightGray });
            // Excluded chips fade to 0.6 opacity, and chipIncluded below sets it back to 1.0.
            chipExcluded.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.6 });
            chip.Triggers.Add(chipExcluded);

            var chipIncluded = new DataTrigger(typeof(Border))
            {
                Binding = new Binding(nameof(TeXiaoZodiacChip.IsExcluded)),
                Value = false
            };
            chipIncluded.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White });
            chipIncluded.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1.0 });
            chip.Triggers.Add(chipIncluded);

            return chip;
        });
    }
}
