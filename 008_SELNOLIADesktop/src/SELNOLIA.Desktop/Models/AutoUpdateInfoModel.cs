/*
 * Carries the result of an update check and of a setup download. AutoUpdateInfoModel holds the
 * local and published versions, the setup, hash and manifest locations, and the expected SHA-256.
 * AutoUpdateDownloadResultModel wraps that info with the saved setup path, the hash actually
 * computed, whether it matched, and a backup path. Every string defaults to empty rather than
 * null.
 */
using System;

namespace SELNOLIA.Desktop.Models
{
    public sealed class AutoUpdateInfoModel
    {
        public bool UpdateAvailable { get; set; }
        public bool Critical { get; set; }
        public DateTime CheckedAt { get; set; }

        public string SetupFileName { get; set; } = "";
        public string SetupUrl { get; set; } = "";
        public string HashUrl { get; set; } = "";
        public string ManifestUrl { get; set; } = "";

        public string ExpectedSha256 { get; set; } = "";
        public string LocalVersion { get; set; } = "";
        public string PublishedVersion { get; set; } = "";

        public string ReleaseName { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public string MinimumSupportedVersion { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    public sealed class AutoUpdateDownloadResultModel
    {
        public AutoUpdateInfoModel Info { get; set; } = new();

        public string SetupPath { get; set; } = "";
        public string ActualSha256 { get; set; } = "";
        public bool HashValid { get; set; }
        public string BackupPath { get; set; } = "";
    }
}
