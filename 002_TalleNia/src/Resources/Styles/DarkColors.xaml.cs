/*
 * Wraps a MAUI resource dictionary whose entries are defined in its paired XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace TalleNia.Resources.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkColors : ResourceDictionary
    {
        public DarkColors()
        {
            // Loads the XAML-defined resources; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
