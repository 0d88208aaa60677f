#nullable disable
namespace TalleNia.Views
{
    public partial class EvolutionLabPage : Microsoft.Maui.Controls.ContentPage
    {
        public EvolutionLabPage(global::TalleNia.ViewModels.EvolutionLabViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            Unloaded += (sender, e) => { if (BindingContext is System.IDisposable d) d.Dispose(); };
        }
    }
}
