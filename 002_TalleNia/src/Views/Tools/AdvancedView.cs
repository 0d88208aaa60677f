namespace TalleNia.Views.Tools
{
    /// <summary>
    /// 高级分析视图。只有 MauiProgram 的 DI 注册用到它，故只是一个空的 ContentView。
    /// </summary>
    public class AdvancedView : ContentView
    {
    }
}
