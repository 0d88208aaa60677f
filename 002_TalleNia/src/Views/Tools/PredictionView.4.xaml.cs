using TalleNia.ViewModels;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
}
