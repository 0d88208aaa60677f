/*
 * Event payloads for the sync service. Progress pairs the current stage with a percentage and a
 * message, and completion wraps the final SyncResult.
 */
using System;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>
    /// 同步进度事件参数
    /// </summary>
    public class SyncProgressEventArgs : EventArgs
    {
        public SyncStatus Status { get; set; }
        public int Progress { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 同步完成事件参数
    /// </summary>
    public class SyncCompletedEventArgs : EventArgs
    {
        public SyncResult Result { get; set; } = new SyncResult();
    }
}
