/*
 * Messages exchanged for server preparation: a request with an operation and optional station
 * command, the resulting status, and the views of pending and registered stations.
 */
namespace SELNOLIA.LocalClient;

public sealed record ServerPreparationRequest(int Schema, string Operation, Guid ServerId, string? DisplayName, string? PairingPassword, StationAdministrationCommand? Station)
{
    /// <summary>
    /// The default record ToString would print every property, PairingPassword included; this
    /// override prints only Operation.
    /// </summary>
    public override string ToString() => "ServerPreparationRequest { Operation = " + Operation + " }";
}
public sealed record ServerPreparationStatus(string State, Guid? ServerId, string? DisplayName, string? PublicKeySha256);
public sealed record PendingStationView(Guid RequestId, Guid StationId, string Name, string RequestSha256);
public sealed record RegisteredStationView(Guid StationId, string Name, string State);
/// <summary>Id is the enrollment request to approve or the station to revoke.</summary>
public sealed record StationAdministrationCommand(Guid Id, string? RequestSha256);
