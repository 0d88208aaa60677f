/*
 * Code-behind for a content view whose constructor just builds its XAML-declared layout.
 */
using TalleNia.ViewModels;

namespace TalleNia.Views
{
    public partial class HomeThinkTankCard : ContentView
    {
        public HomeThinkTankCard()
        {
            InitializeComponent();
        }
    }
}
