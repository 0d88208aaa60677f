/*
 * Holds version and release details as plain strings plus a mandatory flag. The class is marked
 * [Serializable], and no parsing or comparison of versions happens in this type.
 */
using System;

namespace CP_ChartAnalysis.Business.Models
{
    [Serializable]
    public class VersionInfo
    {
        public string CurrentVersion { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string ReleaseDate { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public bool IsMandatory { get; set; }
        public string MinRequiredVersion { get; set; } = string.Empty;
    }
}
