/*
 * Shows backtest results as list rows built in code rather than in markup. The constructor loads
 * the markup, then gives the list a template that binds each row to one BacktestResult's fields
 * through labels and read-only check boxes.
 */
using TalleNia.Utils;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Data.Repositories;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace TalleNia.Views.Tools;

public partial class AIJudgmentView : ContentView
{
    public AIJudgmentView()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because BacktestList is only assigned once the
        // markup loads.
        BacktestList.ItemTemplate = CreateBacktestResultTemplate();
    }

    private static DataTemplate CreateBacktestResultTemplate()
    {
        // The factory runs for each row the list creates, so rows get their own controls, which
        // bind to that row's item.
        return new DataTemplate(() =>
        {
            // The three star columns share the leftover width evenly, and the two auto columns fit
            // the check boxes.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var issueLabel = new Label();
            issueLabel.SetBinding(Label.TextProperty, nameof(BacktestResult.Issue));

            var zodiacLabel = new Label();
            zodiacLabel.SetBinding(Label.TextProperty, nameof(BacktestResult.ActualZodiac));

            var codeLabel = new Label();
            codeLabel.SetBinding(Label.TextProperty, nameof(BacktestResult.ActualCode));
            // The code shows bold only while IsAnyCodeHit is true, and returns to normal when it
            // turns false.
            codeLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(BacktestResult.IsAnyCodeHit)),
                Value = true,
                Setters =
                {
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold }
                }
            });

            // Disabled so the box only displays the hit and cannot be toggled.
            var hit9Box = new CheckBox { IsEnabled = false };
            hit9Box.SetBinding(CheckBox.IsCheckedProperty, nameof(BacktestResult.Hit9));

            var hit1Box = new CheckBox { IsEnabled = false };
            hit1Box.SetBinding(CheckBox.IsCheckedProperty, nameof(BacktestResult.Hit1));

            // Arguments are column then row, so all five controls sit side by side in one row.
            grid.Add(issueLabel, 0, 0);
            grid.Add(zodiacLabel, 1, 0);
            grid.Add(codeLabel, 2, 0);
            grid.Add(hit9Box, 3, 0);
            grid.Add(hit1Box, 4, 0);

            return grid;
        });
    }
}
