/*
 * Builds in code the visual tree for one history entry: a date line, a row pairing the issue
 * number with the special code, and a thin divider. Each call returns a fresh layout whose labels
 * bind by property name to whatever item becomes its binding context.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace TalleNia.Views
{
    public partial class InteractiveRoadmapPage : ContentPage
    {
        private sealed partial class RoadmapTemplateFactory
        {
            internal object LoadDataTemplate()
            {
                var root = new VerticalStackLayout
                {
                    Padding = new Thickness(0, 8),
                    Spacing = 6
                };

                var timeLabel = new Label
                {
                    FontSize = 11
                };
                timeLabel.SetBinding(Label.TextProperty, new Binding("TimeLabel", stringFormat: "日期 {0}"));
                // Dynamic resources, unlike fixed colours, follow later changes to the
                // TextSecondary entry, such as a theme switch.
                timeLabel.SetDynamicResource(Label.TextColorProperty, "TextSecondary");
                root.Children.Add(timeLabel);

                var infoRow = new HorizontalStackLayout
                {
                    Spacing = 8
                };

                // Fixed width with tail truncation keeps the special-code label starting at the
                // same offset on every row.
                var issueLabel = new Label
                {
                    FontSize = 12,
                    WidthRequest = 110,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                issueLabel.SetBinding(Label.TextProperty, new Binding("IssueNumber"));
                issueLabel.SetDynamicResource(Label.TextColorProperty, "TextPrimary");
                infoRow.Children.Add(issueLabel);

                var specialCodeLabel = new Label
                {
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold
                };
                // D2 pads an integer to two digits, so 7 shows as 07.
                specialCodeLabel.SetBinding(Label.TextProperty, new Binding("SpecialCode", stringFormat: "特码: {0:D2}"));
                specialCodeLabel.SetDynamicResource(Label.TextColorProperty, "Warning");
                infoRow.Children.Add(specialCodeLabel);

                root.Children.Add(infoRow);

                var divider = new BoxView
                {
                    HeightRequest = 1
                };
                // The one-unit-high BoxView in this colour separates consecutive entries.
                divider.SetDynamicResource(VisualElement.BackgroundColorProperty, "BorderHighlight");
                root.Children.Add(divider);

                return root;
            }
        }
    }
}
