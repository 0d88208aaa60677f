/*
 * Messenger payloads for one-click deduction: a start/stop string wrapped as a
 * ValueChangedMessage, and an immutable pair of a progress fraction and its display text.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CP_ChartAnalysis.Business.AppMessages
{
    /// <summary>一键推演开始/结束（"Start" / "Stop"）</summary>
    public class DeductionStartedMessage : ValueChangedMessage<string>
    {
        public DeductionStartedMessage(string value) : base(value) { }
    }

    /// <summary>一键推演进度（0-1）与说明文字</summary>
    public class DeductionProgressMessage
    {
        /// <summary>
        /// Expected to lie between 0 and 1, and not clamped here.
        /// </summary>
        public double Progress { get; }
        public string Text { get; }

        public DeductionProgressMessage(double progress, string text)
        {
            Progress = progress;
            Text = text;
        }
    }
}
