using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 刮刮乐视图模型。只有 MauiProgram 的 DI 注册用到它，故只保留可解析的空类。
    /// </summary>
    public class LuckyScratchViewModel : ObservableObject
    {
    }
}
