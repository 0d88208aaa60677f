/*
 * Defines the message types that view models exchange through the CommunityToolkit.Mvvm messenger.
 * Classes deriving from ValueChangedMessage carry a single payload, read by receivers through the
 * inherited Value property. The remaining classes either carry their own properties or are empty,
 * so receivers react to the message type alone.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using CP_ChartAnalysis.Business.Models;

namespace TalleNia.AppMessages
{
    /// <summary>
    /// All four fields are set only by the constructor and cannot change afterwards; there are no
    /// null checks, so a null sender or content reaches receivers unchanged.
    /// </summary>
    public class ChatMessageReceivedMessage
    {
        public string SenderId { get; }
        public string SenderName { get; }
        public string Content { get; }
        public System.DateTime Timestamp { get; }

        public ChatMessageReceivedMessage(string senderId, string senderName, string content, System.DateTime timestamp)
        {
            SenderId = senderId;
            SenderName = senderName;
            Content = content;
            Timestamp = timestamp;
        }
    }

    // 当用户自定义彩种列表发生修改时发送此信号
    public class CustomLotteryChangedMessage
    {
    }

    // 当发生核心扣费事件时发送此信号
    public class DeductionStartedMessage : ValueChangedMessage<string>
    {
        public DeductionStartedMessage(string value) : base(value) { }
    }

    /// <summary>
    /// Carries no data; registering for this type is the whole contract.
    /// </summary>
    public class FireworksMessage
    {
        public FireworksMessage() { }
    }

    public class AdvancedAnalyticsChangedMessage : ValueChangedMessage<AdvancedAnalyticsReport>
    {
        public AdvancedAnalyticsChangedMessage(AdvancedAnalyticsReport value) : base(value) { }
    }

    /// <summary>
    /// Unlike the ValueChangedMessage types, both properties are settable and unchecked, so any
    /// holder of the instance can change them after it is sent.
    /// </summary>
    public class AdvancedAnalyticsSettingsChangedMessage
    {
        public float AggressionLevel { get; set; }
        public int HistoryPeriod { get; set; }
    }

    public class AdvancedReportChangedMessage : ValueChangedMessage<CP_ChartAnalysis.Business.Services.AI.AIJudgmentReport>
    {
        public AdvancedReportChangedMessage(CP_ChartAnalysis.Business.Services.AI.AIJudgmentReport value) : base(value) { }
    }

    public class NextPeriodChangedMessage : ValueChangedMessage<string>
    {
        public NextPeriodChangedMessage(string value) : base(value) { }
    }

    public class ForecastAlignPulseMessage : ValueChangedMessage<string>
    {
        public ForecastAlignPulseMessage(string value) : base(value) { }
    }

    /// <summary>
    /// The sequence is passed on as given, so if a sender passes a lazy query, each receiver that
    /// enumerates it runs the query again.
    /// </summary>
    public class HighFreqZodiacsChangedMessage : ValueChangedMessage<System.Collections.Generic.IEnumerable<string>>
    {
        public HighFreqZodiacsChangedMessage(System.Collections.Generic.IEnumerable<string> value) : base(value) { }
    }
    
    public class HighFreqTailsChangedMessage : ValueChangedMessage<System.Collections.Generic.IEnumerable<string>>
    {
        public HighFreqTailsChangedMessage(System.Collections.Generic.IEnumerable<string> value) : base(value) { }
    }

    /// <summary>
    /// The arrays start empty rather than null, so a receiver can bind them directly unless a
    /// sender assigns null.
    /// </summary>
    public class TrendDataChangedMessage
    {
        public LiveChartsCore.ISeries[] Series { get; set; } = System.Array.Empty<LiveChartsCore.ISeries>();
        public LiveChartsCore.SkiaSharpView.Axis[] XAxes { get; set; } = System.Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
        public LiveChartsCore.SkiaSharpView.Axis[] YAxes { get; set; } = System.Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
    }

    public class RobotMuteChangedMessage : ValueChangedMessage<bool>
    {
        public RobotMuteChangedMessage(bool value) : base(value) { }
    }

    public class ModuleLockChangedMessage : ValueChangedMessage<bool>
    {
        public ModuleLockChangedMessage(bool value) : base(value) { }
    }

    public class MonitorReportChangedMessage : ValueChangedMessage<CP_ChartAnalysis.Models.LotteryMonitorReport>
    {
        public MonitorReportChangedMessage(CP_ChartAnalysis.Models.LotteryMonitorReport value) : base(value) { }
    }

    /// <summary>
    /// Empty request message, sent to ask for a refresh rather than to report a change.
    /// </summary>
    public class RequestMonitorRefreshMessage
    {
        public RequestMonitorRefreshMessage() { }
    }
}
