/*
 * Plain settings and record shapes for the smart video feature. The settings hold global recording
 * options and a list of cameras. An index entry describes each recorded segment file. A
 * recommendation ties an alert to a time window of one camera's footage. The types only carry
 * data; nothing here links them or checks their values.
 */
using System.IO;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Models;

public sealed class SmartVideoSettingsModel
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to a SmartVideo subfolder under the shared program data root, so a new settings
    /// object already has a storage location.
    /// </summary>
    public string StoragePath { get; set; } = Path.Combine(RuntimePathService.ProgramDataRoot, "SmartVideo");
    /// <summary>
    /// Both tool paths default to bare file names rather than full paths.
    /// </summary>
    public string FfmpegPath { get; set; } = "ffmpeg.exe";
    public string FfprobePath { get; set; } = "ffprobe.exe";
    public int RetentionDays { get; set; } = 30;
    public int SegmentSeconds { get; set; } = 60;
    /// <summary>
    /// Segment, pre-event and post-event lengths are plain second counts, and nothing in these
    /// classes checks their ranges.
    /// </summary>
    public int PreEventSeconds { get; set; } = 30;
    public int PostEventSeconds { get; set; } = 60;
    public List<SmartVideoCameraModel> Cameras { get; set; } = [];
}

public sealed class SmartVideoCameraModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string RtspUrl { get; set; } = "";
    public bool Enabled { get; set; }
}

public sealed class SmartVideoIndexedSegmentModel
{
    public string CameraId { get; set; } = "";
    public string CameraName { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTime IndexedUtc { get; set; }
}

public sealed class SmartVideoRecommendationModel
{
    public string AlertId { get; set; } = "";
    public string CameraId { get; set; } = "";
    public string CameraName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public DateTime WindowStartUtc { get; set; }
    public DateTime WindowEndUtc { get; set; }
    public string Reason { get; set; } = "";
    public string Status { get; set; } = "";
}
