using SELNOLIA.Core.Inventory;

namespace SELNOLIA.LocalClient;

/// <summary>Authenticated desktop channel of one enrolled station.</summary>
public interface IStationDesktopChannel : IDisposable
{
    Guid? ServerId { get; }
    Guid? StationId { get; }
    RemoteSessionIdentity? Identity { get; }
    Task<bool> LoginAsync(string user, string password, CancellationToken cancellation);
    Task<RemoteDesktopProfile> ReadOwnDesktopProfileAsync(CancellationToken cancellation);
    Task<RemoteDesktopProfile> InspectOwnDesktopProfileAsync(CancellationToken cancellation);
    Task<IReadOnlyList<RemotePermissionGrant>> ReadOwnPermissionsAsync(CancellationToken cancellation);
}

public interface IStationInventoryChangeChannel
{
    Task<InventoryChangeResult> ExecuteInventoryChangeAsync(InventoryChangeCommand command, CancellationToken cancellation);
}

public interface IInventoryReadClient
{
    IReadOnlyList<InventoryRow> Read(string filter, int page, int pageSize);
}

public enum StationIdlePhase { Active, Warning, Renewing, Locked }
