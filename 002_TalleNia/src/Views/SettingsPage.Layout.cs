/*
 * Builds a settings screen in code whose controls all bind, by property name, to one
 * SettingsViewModel created in the constructor. The constructor applies the saved theme, creates
 * the view model, makes it the binding context and only then fills two content hosts, so binding
 * paths resolve against that view model. Each control either mirrors a view model property or
 * fires one of its commands and holds no logic of its own. When the page leaves the visual tree,
 * the unload handler releases the robot grid.
 */
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Linq;
using CommunityToolkit.Maui.Storage;

namespace TalleNia.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// The one view model this page uses. It is also the binding context, so commands and bound
    /// values read and write the same instance.
    /// </summary>
    private readonly SettingsViewModel _vm;

    public SettingsPage()
    {
        InitializeComponent();

        // Any exception from applying the stored theme is swallowed, so a theme problem never
        // stops the page from being constructed.
        try { IThemeService.ApplyFromPreferences(); } catch { }

        _vm = new SettingsViewModel();
        // Set before the hosts receive content, so the new child views inherit this context when
        // they are attached.
        this.BindingContext = _vm;
        SettingsControlsHost.Content = BuildSettingsControls();
        SettingsLayoutHost.Content = BuildSettingsLayout();

        // Dispose the InfiniteCanvasView when the page is unloaded from the visual tree.
        Unloaded += SettingsPage_OnUnloaded;
    }

    private void SettingsPage_OnUnloaded(object? sender, EventArgs e)
    {
        // The null-conditional call does nothing when RobotGrid is null.
        RobotGrid?.Dispose();
    }

    /// <summary>
    /// Creates each control, binds it by name to a SettingsViewModel member, and stacks them all in
    /// a single column.
    /// </summary>
    private View BuildSettingsLayout()
    {
        var robotThemePicker = new Picker();
        robotThemePicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.RobotThemeOptions));
        // SelectedIndex is the bound property, so RobotTheme is read as a position in
        // RobotThemeOptions; for example, 0 selects the first option.
        robotThemePicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.RobotTheme));

        var robotScaleEntry = new Entry { Keyboard = Keyboard.Numeric };
        // The explicit two-way binding writes typed text back to RobotScalePercent, and the label
        // below binds the same property to echo the stored value.
        robotScaleEntry.SetBinding(Entry.TextProperty, nameof(SettingsViewModel.RobotScalePercent), BindingMode.TwoWay);
        var robotScaleLabel = new Label();
        robotScaleLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.RobotScalePercent));

        var robotSpeedEntry = new Entry { Keyboard = Keyboard.Numeric };
        robotSpeedEntry.SetBinding(Entry.TextProperty, nameof(SettingsViewModel.RobotMotionSpeedPercent), BindingMode.TwoWay);
        var robotSpeedLabel = new Label();
        robotSpeedLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.RobotMotionSpeedPercent));

        var schoolThemePicker = new Picker();
        schoolThemePicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.SchoolThemeOptions));
        schoolThemePicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.SchoolTheme));

        var soundSwitch = new Switch();
        soundSwitch.SetBinding(Switch.IsToggledProperty, nameof(SettingsViewModel.EnableSound));

        var registrationButton = new Button { Text = "Registration" };
        registrationButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.GoToRegistrationCommand));

        var versionLabel = new Label();
        versionLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.CurrentVersion));
        var versionTap = new TapGestureRecognizer();
        // Labels have no Command property, so this recognizer is what lets a tap on the version
        // text run VersionTappedCommand.
        versionTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(SettingsViewModel.VersionTappedCommand));
        versionLabel.GestureRecognizers.Add(versionTap);

        var latestVersionLabel = new Label();
        // Shown only while IsUpdateAvailable is true. The download button below uses the same
        // flag, so the version text and the button appear and hide together.
        latestVersionLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsUpdateAvailable));
        latestVersionLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.LatestVersionInfo));

        var checkUpdateButton = new Button { Text = "Check for updates" };
        checkUpdateButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.ManualCheckUpdateCommand));

        var downloadUpdateButton = new Button { Text = "Download update" };
        downloadUpdateButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.DownloadUpdateCommand));
        downloadUpdateButton.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsUpdateAvailable));

        var feedbackEditor = new Editor();
        feedbackEditor.SetBinding(Editor.TextProperty, nameof(SettingsViewModel.FeedbackContent));

        var submitFeedbackButton = new Button { Text = "Submit feedback" };
        submitFeedbackButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.SubmitFeedbackCommand));

        var logPathLabel = new Label();
        logPathLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.CurrentLogPath));

        var exportLogButton = new Button { Text = "Export today's log" };
        exportLogButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.ExportTodayLogCommand));

        var clearLogsButton = new Button { Text = "Clear logs" };
        clearLogsButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.ClearLogsCommand));

        var saveSettingsButton = new Button { Text = "Save settings" };
        saveSettingsButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.SaveSettingsCommand));

        var resetDatabaseButton = new Button { Text = "Reset database" };
        resetDatabaseButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.ResetDatabaseCommand));

        // The order of the children is the on-screen order from top to bottom.
        return new VerticalStackLayout
        {
            Children =
            {
                robotThemePicker,
                robotScaleEntry,
                robotScaleLabel,
                robotSpeedEntry,
                robotSpeedLabel,
                schoolThemePicker,
                soundSwitch,
                registrationButton,
                versionLabel,
                latestVersionLabel,
                checkUpdateButton,
                downloadUpdateButton,
                feedbackEditor,
                submitFeedbackButton,
                logPathLabel,
                exportLogButton,
                clearLogsButton,
                saveSettingsButton,
                resetDatabaseButton
            }
        };
    }
}
