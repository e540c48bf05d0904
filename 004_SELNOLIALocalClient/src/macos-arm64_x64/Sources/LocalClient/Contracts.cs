/*
 * Defines the JSON message shapes exchanged with the host. A HostRequest names an Operation with
 * optional credentials, paging and a command payload. A HostReply returns a Code with an optional
 * token, inventory rows and other result payloads. Optional payloads are left out of the JSON when
 * they are null.
 */
using System.Text.Json.Serialization;
using SELNOLIA.Core.Accounting;
using SELNOLIA.Core.Inventory;

namespace SELNOLIA.LocalClient;

public sealed record InventoryRow(int InventoryId,int ProductId,int BranchId,string Code,string Name,decimal Stock,decimal Minimum,decimal Maximum,bool TracksLot,bool TracksExpiry,decimal ValidLots);
/// <summary>
/// Page and PageSize default to 1 and 100 when a caller omits them.
/// </summary>
public sealed record HostRequest(string Operation,string? User=null,string? Password=null,string? Token=null,string? Filter=null,int Page=1,int PageSize=100)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public CashRegisterCommand? Cash { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public InventoryChangeCommand? InventoryChange { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public SalesReadQuery? Sales { get; init; }
    /// <summary>
    /// Replaces the generated record text so that only Operation is printed, leaving User,
    /// Password, Token, Filter and the payloads out of it.
    /// </summary>
    public override string ToString() => "HostRequest { Operation = " + Operation + " }";
}
public sealed record HostReply(string Code,string? Token=null,IReadOnlyList<InventoryRow>? Rows=null)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public LocalDesktopTarget? DesktopTarget { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public InventoryChangeResult? InventoryChange { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public RemoteDesktopProfile? Profile { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<RemotePermissionGrant>? Permissions { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public RemoteSessionIdentity? Identity { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public CashRegisterSnapshot? Cash { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public SalesReadResult? Sales { get; init; }
    /// <summary>
    /// Prints only Code, leaving Token, Rows and the payloads out of the text.
    /// </summary>
    public override string ToString() => "HostReply { Code = " + Code + " }";
}
public sealed record RemoteSessionIdentity(int UserId,int CompanyId,int BranchId);
