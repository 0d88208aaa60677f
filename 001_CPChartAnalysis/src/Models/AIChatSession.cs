/*
 * Defines serializable data models for a chat session and for a per-user interaction profile. Each
 * collection defaults to empty, each session gets a fresh GUID string, and timestamps default to
 * local time at construction.
 */
using System;
using System.Collections.Generic;
namespace CP_ChartAnalysis.Models
{
    [Serializable]
    public class AIChatSession
    {
        /// <summary>
        /// Each new instance gets its own GUID string unless a deserializer or caller overwrites
        /// it.
        /// </summary>
        public string SessionId { get; set; } = Guid.NewGuid().ToString();
        public string UserId { get; set; } = string.Empty;
        public DateTime StartTime { get; set; } = DateTime.Now;
        public DateTime? EndTime { get; set; }
        public List<AIChatMessage> Messages { get; set; } = new List<AIChatMessage>();
        public Dictionary<string, object> SessionMetadata { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Computed from Messages rather than stored, and reports 0 instead of throwing when
        /// Messages has been set to null.
        /// </summary>
        public int MessageCount => Messages?.Count ?? 0;
    }
    [Serializable]
    public class UserInteractionPattern
    {
        public string UserId { get; set; } = string.Empty;
        public Dictionary<string, int> IntentFrequency { get; set; } = new Dictionary<string, int>();
        public List<string> CommonKeywords { get; set; } = new List<string>();
        public List<TimeSpan> ActiveTimeSlots { get; set; } = new List<TimeSpan>();
        public Dictionary<string, double> TopicWeights { get; set; } = new Dictionary<string, double>();
        public DateTime LastAnalyzed { get; set; } = DateTime.Now;
    }
}
