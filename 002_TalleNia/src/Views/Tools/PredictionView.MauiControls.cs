using Microsoft.Maui.Controls;

namespace TalleNia.Views.Tools
{
    public partial class PredictionView : ContentView
    {
    }
}
