/*
 * Nests a helper class inside the page, and its one method marks any string as selected.
 */
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace TalleNia.Views
{
    public partial class MivaVikPage : ContentPage
    {
        private sealed partial class SelectionHelper
        {
            private static (string, bool) MarkSelected(string value)
            {
                // A null value passes through unchanged, and the flag is always true.
                return (value, true);
            }
        }
    }
}
