/*
 * Holds plain data for recorded camera clips, point-of-sale events and alerts. Each alert carries
 * the same EventId field as an event, and the clip computes a size label from its byte count.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class SmartVideoRecordingModel
{
    public string CameraId { get; set; } = "";
    public string CameraName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public DateTime StartedLocal { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    public long Bytes { get; set; }
    /// <summary>
    /// The byte count is divided by 1024 twice in floating point and shown to one decimal place, so
    /// 1,572,864 bytes shows as "1.5 MB". The decimal separator follows the current culture.
    /// </summary>
    public string SizeText => $"{Bytes / 1024d / 1024d:0.0} MB";
}

public sealed class SmartVideoPosEventModel
{
    public string EventId { get; set; } = "";
    public DateTime OccurredUtc { get; set; }
    public string OperationType { get; set; } = "";
    public string Cashier { get; set; } = "";
    public string Register { get; set; } = "";
    public decimal Amount { get; set; }
    public string Reference { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class SmartVideoAlertModel
{
    public string AlertId { get; set; } = "";
    public string EventId { get; set; } = "";
    public DateTime OccurredUtc { get; set; }
    public string Severity { get; set; } = "";
    public string RuleCode { get; set; } = "";
    public string Explanation { get; set; } = "";
    public string Cashier { get; set; } = "";
    public string Register { get; set; } = "";
}
