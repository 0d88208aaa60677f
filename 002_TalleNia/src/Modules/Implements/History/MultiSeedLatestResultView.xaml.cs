/*
 * Code-behind for a XAML content view whose constructor only loads its markup.
 */
namespace TalleNia.Modules.Implements.History;

public partial class MultiSeedLatestResultView : ContentView
{
    public MultiSeedLatestResultView()
    {
        // Builds the child controls declared in the paired XAML file.
        InitializeComponent();
    }
}
