/*
 * Builds the settings page in code: the constructor sets a SettingsViewModel as the binding
 * context, then fills two XAML-declared hosts with generated views and hooks the Unloaded event.
 * BuildSettingsControls creates sliders, switches, pickers and labels that each bind by property
 * name to that view model, so values flow through the bindings rather than through event handlers.
 * Theme changes can arrive either through the theme picker's two-way index binding or through
 * OnThemeModeSelected, which runs the view model's apply-theme command.
 */
using System.Diagnostics;
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Switch = Microsoft.Maui.Controls.Switch;

namespace TalleNia.Views
{
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage(SettingsViewModel vm)
        {
            // Must run before the host assignments below, because SettingsControlsHost and
            // SettingsLayoutHost are created by the XAML load and would otherwise be null.
            InitializeComponent();
            _vm = vm;
            // Set before the views are built and attached, so the bindings created in
            // BuildSettingsControls resolve against this view model once the views sit under the
            // page.
            BindingContext = vm;
            SettingsControlsHost.Content = BuildSettingsControls();
            SettingsLayoutHost.Content = BuildSettingsLayout();
            // The page keeps its Unloaded handler attached for as long as the page is alive.
            Unloaded += SettingsPage_OnUnloaded;
        }

        /// <summary>
        /// Reacts only when the selected item is a string and the binding context is a
        /// SettingsViewModel; any other selection, including a null one, is ignored.
        /// </summary>
        private void OnThemeModeSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is string selectedMode && BindingContext is SettingsViewModel vm)
            {
                // Passes the selected mode text itself as the command parameter, not its index.
                vm.ApplyThemeCommand.Execute(selectedMode);
            }
        }

        /// <summary>
        /// Every binding uses a property name with no explicit source, so each path resolves
        /// against the inherited binding context. Value bindings are two-way so user edits write
        /// back to the view model.
        /// </summary>
        private View BuildSettingsControls()
        {
            // Anomaly alert duration
            var anomalyDurationSlider = new Slider(1, 15, 1);
            // Slider constructor arguments are minimum, maximum and starting value, so this one
            // covers 1 to 15 and starts at 1 until the binding supplies the stored value.
            anomalyDurationSlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.AnomalyAlertDurationSeconds), BindingMode.TwoWay);
            var anomalyDurationLabel = new Label();
            // No string format is given, so the label shows the bound value as it converts to
            // text.
            anomalyDurationLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AnomalyAlertDurationSeconds));

            // Draw magnifier
            var magnifierSwitch = new Switch();
            magnifierSwitch.SetBinding(Switch.IsToggledProperty, nameof(SettingsViewModel.EnableAutoDrawMagnifier), BindingMode.TwoWay);

            var magnifierModePicker = new Picker();
            // One-way by default: the picker greys out whenever the magnifier switch is off, yet
            // keeps its stored selection.
            magnifierModePicker.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableAutoDrawMagnifier));
            magnifierModePicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.AutoDrawMagnifierModes));
            // Binds the index, not the item, so the stored mode is a position in
            // AutoDrawMagnifierModes; reordering that list changes which mode a saved index means.
            magnifierModePicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.AutoDrawMagnifierMode), BindingMode.TwoWay);

            // Scale range runs from 120 to 220, e.g. a value of 150 is what the label beside it
            // displays.
            var magnifierScaleSlider = new Slider(120, 220, 120);
            magnifierScaleSlider.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableAutoDrawMagnifier));
            magnifierScaleSlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.AutoDrawMagnifierScalePercent), BindingMode.TwoWay);
            var magnifierScaleLabel = new Label();
            magnifierScaleLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AutoDrawMagnifierScalePercent));

            var magnifierDurationSlider = new Slider(1, 8, 1);
            magnifierDurationSlider.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableAutoDrawMagnifier));
            magnifierDurationSlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.AutoDrawMagnifierDurationSeconds), BindingMode.TwoWay);
            var magnifierDurationLabel = new Label();
            magnifierDurationLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AutoDrawMagnifierDurationSeconds));

            // AI assistant
            var aiHostingStatusLabel = new Label();
            // Read-only text; no control here writes to this summary.
            aiHostingStatusLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AiHostingStatusSummary));

            var aiHostingSwitch = new Switch();
            aiHostingSwitch.SetBinding(Switch.IsToggledProperty, nameof(SettingsViewModel.EnableAiHosting), BindingMode.TwoWay);

            var aiPopupSwitch = new Switch();
            aiPopupSwitch.SetBinding(Switch.IsToggledProperty, nameof(SettingsViewModel.EnableAiPopup), BindingMode.TwoWay);

            var zodiacThresholdSlider = new Slider(0, 100, 0);
            zodiacThresholdSlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.CustomZodiacThreshold), BindingMode.TwoWay);
            var zodiacThresholdLabel = new Label();
            zodiacThresholdLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.CustomZodiacThreshold));

            var numberThresholdSlider = new Slider(0, 300, 0);
            numberThresholdSlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.CustomNumberThreshold), BindingMode.TwoWay);
            var numberThresholdLabel = new Label();
            numberThresholdLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.CustomNumberThreshold));

            // Uses the default Slider range of 0 to 1, unlike the other sliders, which are given
            // explicit bounds.
            var aiSensitivitySlider = new Slider();
            aiSensitivitySlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.AiSensitivity), BindingMode.TwoWay);
            var aiSensitivityLabel = new Label();
            aiSensitivityLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AiSensitivity));

            // Theme
            var themePicker = new Picker();
            themePicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.ThemeModes));
            // Two-way index binding, a route to the theme separate from the apply-theme command
            // above.
            themePicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.SelectedThemeIndex), BindingMode.TwoWay);

            // Fireworks
            var fireworksSwitch = new Switch();
            fireworksSwitch.SetBinding(Switch.IsToggledProperty, nameof(SettingsViewModel.EnableFireworks), BindingMode.TwoWay);

            var fireworksOptions = new VerticalStackLayout();
            // The container and each of its children are bound to the same EnableFireworks flag.
            fireworksOptions.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableFireworks));

            var fireworksIntensityPicker = new Picker();
            fireworksIntensityPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableFireworks));
            fireworksIntensityPicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.FireworksIntensityLevels));
            // Like the magnifier picker, the stored intensity and style are indices into their
            // level lists.
            fireworksIntensityPicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.FireworksIntensity), BindingMode.TwoWay);

            var fireworksStylePicker = new Picker();
            fireworksStylePicker.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableFireworks));
            fireworksStylePicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.FireworksStyleLevels));
            fireworksStylePicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.FireworksStyle), BindingMode.TwoWay);

            var fireworksLaunchCountSlider = new Slider(1, 20, 1);
            fireworksLaunchCountSlider.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingsViewModel.EnableFireworks));
            fireworksLaunchCountSlider.SetBinding(Slider.ValueProperty, nameof(SettingsViewModel.FireworksLaunchCount), BindingMode.TwoWay);
            var fireworksLaunchCountLabel = new Label();
            fireworksLaunchCountLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.FireworksLaunchCount));

            fireworksOptions.Children.Add(fireworksIntensityPicker);
            fireworksOptions.Children.Add(fireworksStylePicker);
            fireworksOptions.Children.Add(fireworksLaunchCountSlider);
            fireworksOptions.Children.Add(fireworksLaunchCountLabel);

            // Children are added in display order, top to bottom, with no section headings between
            // groups.
            var layout = new VerticalStackLayout();
            layout.Children.Add(anomalyDurationSlider);
            layout.Children.Add(anomalyDurationLabel);
            layout.Children.Add(magnifierSwitch);
            layout.Children.Add(magnifierModePicker);
            layout.Children.Add(magnifierScaleSlider);
            layout.Children.Add(magnifierScaleLabel);
            layout.Children.Add(magnifierDurationSlider);
            layout.Children.Add(magnifierDurationLabel);
            layout.Children.Add(aiHostingStatusLabel);
            layout.Children.Add(aiHostingSwitch);
            layout.Children.Add(aiPopupSwitch);
            layout.Children.Add(zodiacThresholdSlider);
            layout.Children.Add(zodiacThresholdLabel);
            layout.Children.Add(numberThresholdSlider);
            layout.Children.Add(numberThresholdLabel);
            layout.Children.Add(aiSensitivitySlider);
            layout.Children.Add(aiSensitivityLabel);
            layout.Children.Add(themePicker);
            layout.Children.Add(fireworksSwitch);
            // The fireworks options go in as one nested block, so they stay together under the
            // fireworks switch.
            layout.Children.Add(fireworksOptions);
            return layout;
        }
    }
}
