/*
 * Code-behind for a XAML content view that only loads its markup.
 */
namespace TalleNia.Modules.Implements.Gameplays
{
    public partial class ZhengTeLianMaView : ContentView
    {
        public ZhengTeLianMaView()
        {
            // Builds the elements declared in the paired XAML; without it the view stays empty.
            InitializeComponent();
        }
    }
}
