/*
 * Two data classes for the AI chat: one user-and-bot turn with its context and confidence, and an
 * insight with a free-form Details dictionary. Strings start empty, and the dictionary starts
 * non-null.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// AI 对话中的一轮消息（随会话 JSON 持久化）
    /// </summary>
    public class AIChatMessage
    {
        public long Id { get; set; }
        public string UserId { get; set; } = string.Empty;
        public int TurnNumber { get; set; }
        public string UserInput { get; set; } = string.Empty;
        public string BotResponse { get; set; } = string.Empty;
        public string Intent { get; set; } = string.Empty;
        public double Confidence { get; set; }
        public string LotteryType { get; set; } = string.Empty;
        public string IssueNumber { get; set; } = string.Empty;
        public string LatestDrawResult { get; set; } = string.Empty;
        /// <summary>
        /// This has no initializer, so it stays DateTime.MinValue until set, unlike DiscoveredAt.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// 从对话中学到的洞察
    /// </summary>
    public class LearningInsight
    {
        public string InsightType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public double Confidence { get; set; }
        public Dictionary<string, object> Details { get; set; } = new();
        /// <summary>
        /// Stamped with the local time when the object is constructed.
        /// </summary>
        public DateTime DiscoveredAt { get; set; } = DateTime.Now;
    }
}
