using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 投票视图模型。只有 MauiProgram 的 DI 注册用到它，应用里没有描述投票的内容，故只保留可解析的空类。
    /// </summary>
    public class VotingViewModel : ObservableObject
    {
    }
}
