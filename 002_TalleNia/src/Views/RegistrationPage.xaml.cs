/*
 * Registration page that loads its XAML layout, then binds to the injected view model.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views
{
    public partial class RegistrationPage : ContentPage
    {
        public RegistrationPage(RegistrationViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }
    }
}
