using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 高级分析视图模型。只有 MauiProgram 的 DI 注册用到它，应用里没有描述其内容，故只保留可解析的空类。
    /// </summary>
    public class AdvancedViewModel : ObservableObject
    {
    }
}
