/*
 * Plain data classes that the license server's activation and trial-status replies are read into.
 * They hold no logic, and any value the reply does not set keeps its default: null for the
 * nullable members and DateTime.MinValue for the trial times.
 */
using System;

namespace TalleNia.Services
{
    /// <summary>
    /// 授权服务器 api/license/activate 的应答
    /// </summary>
    public class ActivationResult
    {
        public bool Success { get; set; }
        public string? Token { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool IsPermanent { get; set; }
        public string? Remark { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// 授权服务器 api/license/trial/status/{machineCode} 的应答
    /// </summary>
    public class TrialRecordResponse
    {
        public bool Success { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime ExpiryTime { get; set; }
    }
}
