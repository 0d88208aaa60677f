using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace TalleNia.Views
{
    public partial class MivaVikPage : ContentPage
    {
        public MivaVikPage()
        {
            InitializeComponent();
            // BindingContext is set after InitializeComponent, so bindings in the XAML resolve
            // against a fresh MivaVikViewModel each time the page is built.
            BindingContext = new MivaVikViewModel();
        }

        private sealed partial class SelectionHelper
        {
            /// <summary>
            /// Always returns the value paired with true.
            /// </summary>
            private static (string, bool) MarkSelected(string value)
            {
                return (value, true);
            }
        }
    }
}
