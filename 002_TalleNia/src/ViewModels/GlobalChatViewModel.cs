using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 全局聊天视图模型。只有 MauiProgram 的 DI 注册用到它；GlobalChatPage 与 ChatPage 共用单例 ChatViewModel（同一段 AI 对话），故只保留可解析的空类。
    /// </summary>
    public class GlobalChatViewModel : ObservableObject
    {
    }
}
