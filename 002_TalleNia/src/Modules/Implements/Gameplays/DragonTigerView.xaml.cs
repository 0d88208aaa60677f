/*
 * Code-behind for a content view whose constructor only builds its XAML-defined layout.
 */
namespace TalleNia.Modules.Implements.Gameplays;

public partial class DragonTigerView : ContentView
{
    public DragonTigerView()
    {
        // Named XAML elements stay null until this call creates them.
        InitializeComponent();
    }
}
