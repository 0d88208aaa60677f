using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 摇号视图模型。只有 MauiProgram 的 DI 注册用到它（摇号模块 ShakeModule 自己做视图的 BindingContext），故只保留可解析的空类。
    /// </summary>
    public class ShakeViewModel : ObservableObject
    {
    }
}
