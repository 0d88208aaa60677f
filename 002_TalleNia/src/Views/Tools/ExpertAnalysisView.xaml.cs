namespace TalleNia.Views.Tools;

/// <summary>
/// 专家智库内容：AI 研判报告、生肖智囊评分与 AI 研判回测；绑定宿主页面的 ExpertAnalysisViewModel
/// </summary>
public partial class ExpertAnalysisView : ContentView
{
    public ExpertAnalysisView()
    {
        InitializeComponent();
    }
}
