using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 智能托管视图模型。只有 MauiProgram 的 DI 注册用到它（IntelligencePage 不设 BindingContext），故只保留可解析的空类。
    /// </summary>
    public class IntelligenceViewModel : ObservableObject
    {
    }
}
