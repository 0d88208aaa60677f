/*
 * Builds the view's markup, then binds HistoryItemsLayout to the cached history items.
 */
using Microsoft.Maui.Controls;

namespace TalleNia.Modules.Implements.Gameplays;

public partial class AggregationHistoryModuleView : ContentView
{
    public AggregationHistoryModuleView()
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(HistoryItemsLayout, CreateDeductionItemTemplate());
        // Each entry in _cachedHistoryItems becomes one child view built from the template set
        // above.
        BindableLayout.SetItemsSource(HistoryItemsLayout, _cachedHistoryItems);
    }
}
