/*
 * Holds settings and status values for local and cloud model training as plain properties, with
 * named constants for the allowed values. TrainingMode takes one of the three Mode strings,
 * CleanupScope and LastAuditUploadScope take the two scope integers, and ExportCount takes one of
 * the ExportCount values. Nothing in this class enforces these choices.
 */
using System;

namespace CP_ChartAnalysis.Business.Models
{
    public class TrainingSettings
    {
        public const string ModeLocalOnly = "local_only";
        public const string ModeLocalPlusCloud = "local_plus_cloud";
        public const string ModeDisabled = "disabled";

        public const int CleanupScopeCurrentLottery = 0;
        public const int CleanupScopeAllLotteries = 1;

        public const int ExportCount100 = 100;
        public const int ExportCount200 = 200;
        public const int ExportCount500 = 500;

        /// <summary>
        /// The defaults are local-plus-cloud mode, model download allowed, 200 records exported and
        /// the current lottery only.
        /// </summary>
        public string TrainingMode { get; set; } = ModeLocalPlusCloud;
        public bool AllowModelDownload { get; set; } = true;
        public string AnonymousDeviceId { get; set; } = string.Empty;

        public string CurrentBaseModelVersion { get; set; } = "base_bootstrap_v1";
        public string CurrentFeatureSchemaVersion { get; set; } = "fs_v1";

        public int ExportCount { get; set; } = ExportCount200;
        public int CleanupScope { get; set; } = CleanupScopeCurrentLottery;

        /// <summary>
        /// The nullable timestamps stay null until they are set.
        /// </summary>
        public DateTime? LastAuditUploadUtc { get; set; }
        public string LastAuditUploadLotteryType { get; set; } = string.Empty;
        public int LastAuditUploadScope { get; set; } = CleanupScopeCurrentLottery;

        public DateTime? LastDownloadedWeightsUtc { get; set; }
        public string LastDownloadedWeightsVersion { get; set; } = string.Empty;
        public string LastDownloadedWeightsLotteryType { get; set; } = string.Empty;

        public DateTime? LastAppliedWeightsUtc { get; set; }
        public string LastAppliedWeightsVersion { get; set; } = string.Empty;
        /// <summary>
        /// The Previous fields hold a second set of details about earlier applied weights,
        /// including their raw JSON text.
        /// </summary>
        public string PreviousAppliedWeightsVersion { get; set; } = string.Empty;
        public string PreviousAppliedWeightsLotteryType { get; set; } = string.Empty;
        public string PreviousAppliedWeightsJson { get; set; } = string.Empty;
        public DateTime? PreviousAppliedWeightsUtc { get; set; }

        public DateTime? LastLocalTrainUtc { get; set; }
        public DateTime? LastCloudSyncUtc { get; set; }
    }
}
