#nullable disable
namespace TalleNia.Views
{
    public partial class ExpertAnalysisPage : Microsoft.Maui.Controls.ContentPage
    {
        public ExpertAnalysisPage(global::TalleNia.ViewModels.ExpertAnalysisViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            Unloaded += (sender, e) => { if (BindingContext is System.IDisposable d) d.Dispose(); };
        }
    }
}
