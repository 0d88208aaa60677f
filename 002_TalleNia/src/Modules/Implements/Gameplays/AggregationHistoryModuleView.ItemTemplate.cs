/*
 * Builds the item template that shows one DeductionItem as its Value text inside a grid, and marks
 * hit items. Two data triggers bound to IsHit shade the grid light yellow and bold the text while
 * IsHit is true, and they undo both when it turns false.
 */
using CP_ChartAnalysis.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TalleNia.Modules.Implements.Gameplays
{
    public partial class AggregationHistoryModuleView : ContentView
    {
        private static DataTemplate CreateDeductionItemTemplate()
        {
            // The factory runs for each item the template realizes, so every item gets its own
            // grid, label and triggers.
            return new DataTemplate(() =>
            {
                var container = new Grid();
                var containerHitTrigger = new DataTrigger(typeof(Grid))
                {
                    Binding = new Binding(nameof(DeductionItem.IsHit)),
                    Value = true
                };
                containerHitTrigger.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = Colors.LightYellow
                });
                container.Triggers.Add(containerHitTrigger);

                var valueLabel = new Label();
                // The binding path is resolved against the item's BindingContext, not against the
                // view.
                valueLabel.SetBinding(Label.TextProperty, nameof(DeductionItem.Value));

                var labelHitTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding(nameof(DeductionItem.IsHit)),
                    Value = true
                };
                labelHitTrigger.Setters.Add(new Setter
                {
                    Property = Label.FontAttributesProperty,
                    Value = FontAttributes.Bold
                });
                valueLabel.Triggers.Add(labelHitTrigger);

                // As the only child, the label fills the grid's single default cell.
                container.Children.Add(valueLabel);
                return container;
            });
        }
    }
}
