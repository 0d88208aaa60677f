using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TalleNia.AppMessages
{
    /// <summary>
    /// 请求聊天页展开提示词面板；不带数据
    /// </summary>
    public class OpenChatPromptsMessage
    {
    }

    /// <summary>
    /// 机器人气泡里选中的提示词，由 ChatViewModel 当作用户提问发送
    /// </summary>
    public class RobotPromptSelectedMessage : ValueChangedMessage<string>
    {
        public RobotPromptSelectedMessage(string value) : base(value) { }
    }
}
