using System.Runtime.CompilerServices;

namespace TalleNia.Modules.Implements.Gameplays;

// [KOMPONEN_XAML] Kode di belakang untuk tampilan Color Wave (ContentView).
// [EN] Code-behind for Color Wave UI (ContentView).

public partial class ColorWaveView : ContentView
{
    /// <summary>
    /// No BindingContext is set here; the compiled bindings expect a ColorWaveModule.
    /// </summary>
    public ColorWaveView() 
    { 
        // Builds the XAML tree.
        InitializeComponent(); 
    }
}
