namespace TalleNia.Views.Tools
{
    /// <summary>
    /// 智能托管视图。只有 MauiProgram 的 DI 注册用到它，故只是一个空的 ContentView。
    /// </summary>
    public class IntelligenceView : ContentView
    {
    }
}
