/*
 * Builds the roadmap page's controls in code and returns them as one vertical stack: a toolbar
 * row, a collapsible details panel of search settings, a canvas host sized by the view model, a
 * path navigation row and an overlay grid. Every control is tied to InteractiveRoadmapViewModel
 * through typed bindings, so all state lives in the view model and this method only wires it up.
 * The search-depth, gap and tolerance entries and the cross-ball checkbox all run
 * ComputePatternsCommand, so editing a setting is what starts a new computation.
 */
using CommunityToolkit.Maui.Behaviors;
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;

namespace TalleNia.Views;

public partial class InteractiveRoadmapPage : ContentPage
{
    /// <summary>
    /// Creates new controls on every call and keeps none in fields, so calling it twice gives two
    /// separate trees that both read and write the same view model.
    /// </summary>
    private View CreateRoadmapControls()
    {
        var quantumTraceButton = new Button { Text = "量子追踪" };
        // Static lambda bindings are compiled against InteractiveRoadmapViewModel and read from
        // the inherited BindingContext. Until that context is such a view model, they have no
        // source and the controls keep their defaults.
        quantumTraceButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ToggleQuantumTraceCommand);

        var quantumTraceIndicator = new ActivityIndicator();
        quantumTraceIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (InteractiveRoadmapViewModel vm) => vm.IsQuantumTracing);

        var electronicTrackingButton = new Button { Text = "电子追踪" };
        electronicTrackingButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.PerformElectronicTrackingCommand);

        var detailsToggleButton = new Button();
        // Both the caption and the command come from the view model, so the button text can follow
        // the panel state that ToggleToolbarDetailsCommand changes.
        detailsToggleButton.SetBinding(Button.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.ToolbarDetailsToggleText);
        detailsToggleButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ToggleToolbarDetailsCommand);

        var detailsPanel = new VerticalStackLayout { Spacing = 6 };
        // While IsToolbarDetailsVisible is false the panel takes no layout space, so the canvas
        // moves up to sit under the toolbar.
        detailsPanel.SetBinding(VisualElement.IsVisibleProperty, static (InteractiveRoadmapViewModel vm) => vm.IsToolbarDetailsVisible);

        // Numeric only chooses the on-screen keyboard; it does not stop other text from reaching
        // the bound property.
        var searchDepthEntry = new Entry { Keyboard = Keyboard.Numeric };
        // Entry.Text binds two-way by default, so typing writes SearchDepth, and pressing Return
        // then runs ComputePatternsCommand with the new value.
        searchDepthEntry.SetBinding(Entry.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.SearchDepth);
        searchDepthEntry.SetBinding(Entry.ReturnCommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ComputePatternsCommand);

        // The items follow the view model's order of MatchMode and ConnectionMode, so the selected
        // index is the mode the view model takes.
        var matchModePicker = new Picker { ItemsSource = new[] { "精确", "算术", "生肖", "波色", "尾数", "和值" } };
        matchModePicker.SetBinding(Picker.SelectedIndexProperty, static (InteractiveRoadmapViewModel vm) => vm.MatchModeIndex);

        var logicModePicker = new Picker { ItemsSource = new[] { "刚体链接", "独立演化" } };
        logicModePicker.SetBinding(Picker.SelectedIndexProperty, static (InteractiveRoadmapViewModel vm) => vm.LogicModeIndex);

        var schemePicker = new Picker();
        schemePicker.SetBinding(Picker.ItemsSourceProperty, static (InteractiveRoadmapViewModel vm) => vm.SchemeNames);
        // SelectedIndex points into SchemeNames, and -1 means no scheme is selected. The view
        // model must keep the names and the index in step when schemes are created or cleared.
        schemePicker.SetBinding(Picker.SelectedIndexProperty, static (InteractiveRoadmapViewModel vm) => vm.CurrentSchemeIndex);

        var createSchemeButton = new Button { Text = "新建方案" };
        createSchemeButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.CreateNewSchemeCommand);

        var clearSchemesButton = new Button { Text = "清空方案" };
        clearSchemesButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ClearAllSchemesCommand);

        var gapTightEntry = new Entry { Keyboard = Keyboard.Numeric };
        // The four gap and tolerance entries follow the depth entry's pattern: two-way text, with
        // a recompute on Return.
        gapTightEntry.SetBinding(Entry.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.AutoGapTight);
        gapTightEntry.SetBinding(Entry.ReturnCommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ComputePatternsCommand);

        var gapWideEntry = new Entry { Keyboard = Keyboard.Numeric };
        gapWideEntry.SetBinding(Entry.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.AutoGapWide);
        gapWideEntry.SetBinding(Entry.ReturnCommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ComputePatternsCommand);

        var toleranceTightEntry = new Entry { Keyboard = Keyboard.Numeric };
        toleranceTightEntry.SetBinding(Entry.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.AutoToleranceTight);
        toleranceTightEntry.SetBinding(Entry.ReturnCommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ComputePatternsCommand);

        var toleranceWideEntry = new Entry { Keyboard = Keyboard.Numeric };
        toleranceWideEntry.SetBinding(Entry.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.AutoToleranceWide);
        toleranceWideEntry.SetBinding(Entry.ReturnCommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ComputePatternsCommand);

        var crossBallScanCheckBox = new CheckBox();
        crossBallScanCheckBox.SetBinding(CheckBox.IsCheckedProperty, static (InteractiveRoadmapViewModel vm) => vm.EnableCrossBallScan);
        // The behavior takes the checkbox's binding context. CheckedChanged fires on any change to
        // IsChecked, including one pushed from EnableCrossBallScan, so a change made in the view
        // model also runs ComputePatternsCommand.
        var crossBallScanBehavior = new EventToCommandBehavior { EventName = nameof(CheckBox.CheckedChanged) };
        crossBallScanBehavior.SetBinding(EventToCommandBehavior.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.ComputePatternsCommand);
        crossBallScanCheckBox.Behaviors.Add(crossBallScanBehavior);

        var strategyLabel = new Label();
        strategyLabel.SetBinding(Label.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.LastAutoStrategy);

        var stabilityLabel = new Label();
        // P0 shows a fraction as a whole percent: 0.853 becomes "85%" and 1 becomes "100%", with
        // spacing and symbol placement set by the current culture.
        stabilityLabel.SetBinding(Label.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.AutoStrategyStability, stringFormat: "{0:P0}");

        // The order in which children are added here is their top-to-bottom order on screen.
        detailsPanel.Children.Add(searchDepthEntry);
        detailsPanel.Children.Add(matchModePicker);
        detailsPanel.Children.Add(logicModePicker);
        detailsPanel.Children.Add(schemePicker);
        detailsPanel.Children.Add(createSchemeButton);
        detailsPanel.Children.Add(clearSchemesButton);
        detailsPanel.Children.Add(gapTightEntry);
        detailsPanel.Children.Add(gapWideEntry);
        detailsPanel.Children.Add(toleranceTightEntry);
        detailsPanel.Children.Add(toleranceWideEntry);
        detailsPanel.Children.Add(crossBallScanCheckBox);
        detailsPanel.Children.Add(strategyLabel);
        detailsPanel.Children.Add(stabilityLabel);

        var canvasHost = new Grid();
        // The requested size comes from CanvasWidth and CanvasHeight, and the maximum requests cap
        // it. For example, a width of 2000 with a maximum of 800 is laid out at most 800 wide.
        canvasHost.SetBinding(VisualElement.WidthRequestProperty, static (InteractiveRoadmapViewModel vm) => vm.CanvasWidth);
        canvasHost.SetBinding(VisualElement.HeightRequestProperty, static (InteractiveRoadmapViewModel vm) => vm.CanvasHeight);
        canvasHost.SetBinding(VisualElement.MaximumWidthRequestProperty, static (InteractiveRoadmapViewModel vm) => vm.CanvasMaxWidthRequest);
        canvasHost.SetBinding(VisualElement.MaximumHeightRequestProperty, static (InteractiveRoadmapViewModel vm) => vm.CanvasMaxHeightRequest);

        var pathNavigationLabel = new Label { VerticalOptions = LayoutOptions.Center };
        pathNavigationLabel.SetBinding(Label.TextProperty, static (InteractiveRoadmapViewModel vm) => vm.PathNavigationDisplay);

        var prevPathButton = new Button { Text = "上一条" };
        prevPathButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.PrevPathCommand);

        var nextPathButton = new Button { Text = "下一条" };
        // When PrevPathCommand or NextPathCommand reports that it cannot execute, the button bound
        // to it is disabled.
        nextPathButton.SetBinding(Button.CommandProperty, static (InteractiveRoadmapViewModel vm) => vm.NextPathCommand);

        var aiOverlay = new Grid();
        // The grid has no children here and is shown only while IsAiOverlayVisible is true.
        aiOverlay.SetBinding(VisualElement.IsVisibleProperty, static (InteractiveRoadmapViewModel vm) => vm.IsAiOverlayVisible);

        // From top to bottom: toolbar row, details panel, canvas, navigation row, overlay.
        // Sections are 8 apart, and items inside each row are 6 apart.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { quantumTraceButton, quantumTraceIndicator, electronicTrackingButton, detailsToggleButton }
                },
                detailsPanel,
                canvasHost,
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { prevPathButton, pathNavigationLabel, nextPathButton }
                },
                aiOverlay
            }
        };
    }
}
