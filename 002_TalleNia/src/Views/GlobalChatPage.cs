using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// 全局 AI 助手页：与 ChatPage 同一界面、同一个单例 ChatViewModel，因此从任何入口进入看到的是同一段对话。
/// </summary>
public class GlobalChatPage : ChatPage
{
    public GlobalChatPage(ChatViewModel viewModel) : base(viewModel)
    {
        Title = "全局 AI 助手";
    }
}
