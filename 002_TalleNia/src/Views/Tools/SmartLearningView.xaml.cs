namespace TalleNia.Views.Tools;

/// <summary>
/// AI 学习中心内容：学习统计、来源权重与学习记录；绑定宿主页面的 SmartLearningViewModel
/// </summary>
public partial class SmartLearningView : ContentView
{
    public SmartLearningView()
    {
        InitializeComponent();
    }
}
