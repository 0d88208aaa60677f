using TalleNia.ViewModels;
namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    // 設定時間 (分鐘)
    private int _dataTimeoutMinutes = 60;


}
