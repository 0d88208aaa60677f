using System;

namespace TalleNia.Models
{
    /// <summary>
    /// 聊天气泡：用户提问或 AI 顾问的回答（ChatViewModel.Messages 的一项）
    /// </summary>
    public class ChatMessageModel
    {
        public string Text { get; set; } = string.Empty;

        public bool IsUser { get; set; }

        /// <summary>
        /// 顾问回答的级别（服务器给 "Info" / "Warning"）；用户消息与本地提示为空
        /// </summary>
        public string? Severity { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
