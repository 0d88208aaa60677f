using CommunityToolkit.Mvvm.Messaging;
using TalleNia.AppMessages;

namespace TalleNia.Modules.Implements.Deduction;

public partial class AdvancedAnalyticsView : Microsoft.Maui.Controls.ContentView {
    /// <summary>
    /// Builds the controls declared in AdvancedAnalyticsView.xaml; named elements are unset until
    /// InitializeComponent returns. Each settings message runs the analysis again.
    /// </summary>
    public AdvancedAnalyticsView() {
        InitializeComponent();
        WeakReferenceMessenger.Default.Register<AdvancedAnalyticsSettingsChangedMessage>(this, (r, m) => _ = ((AdvancedAnalyticsView)r).RunAsync(m));
    }
}
