/*
 * Data records for the admin API: terminals and audit entries, bundled into an AdminSnapshot, plus
 * an action request carrying a reason.
 */
using System.Text.Json.Serialization;

namespace Selnolia.NetworkManager.AdminClient;
/// <summary>
/// The JSON names terminalId and deviceName map to Id and MachineName; other properties use their
/// own names.
/// </summary>
public sealed record TerminalRecord([property:JsonPropertyName("terminalId")]string Id,[property:JsonPropertyName("deviceName")]string MachineName,string Status,DateTimeOffset? LastSeenUtc);
public sealed record AuditRecord(DateTimeOffset TimestampUtc,string Action,string TerminalId,string Actor,string Reason);
public sealed record AdminSnapshot(IReadOnlyList<TerminalRecord> Terminals,IReadOnlyList<AuditRecord> Audit);
public sealed record ActionRequest(string Reason);
public sealed class ClientSeatLimitException:InvalidOperationException{public ClientSeatLimitException(){}}
