namespace TalleNia.Modules.Implements.Deduction;

public partial class AdvancedAnalyticsView : Microsoft.Maui.Controls.ContentView {
    /// <summary>
    /// Builds the controls declared in AdvancedAnalyticsView.xaml; named elements are unset until
    /// InitializeComponent returns.
    /// </summary>
    public AdvancedAnalyticsView() {
        InitializeComponent();
    }
}
