using TalleNia.ViewModels;

namespace TalleNia.Views;

/// <summary>
/// AI 助手对话页，绑定单例 ChatViewModel（消息列表、输入、发送、提示词）。
/// </summary>
public partial class ChatPage : ContentPage
{
    /// <summary>
    /// Prompt buttons sit in templates whose binding context is the prompt text, so they reach the
    /// view model's commands through this property.
    /// </summary>
    public ChatViewModel PageVm => (ChatViewModel)BindingContext;

    public ChatPage(ChatViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
