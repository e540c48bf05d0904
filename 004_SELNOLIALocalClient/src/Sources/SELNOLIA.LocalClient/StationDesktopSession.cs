/*
 * Signs a user in to a station desktop over a business channel and keeps the identity scope, plus
 * a checked snapshot of that user's desktop profile and permissions. AuthenticateInstalledAsync
 * checks the saved endpoint and opens the channel, then hands it to AuthenticateOwnedAsync. That
 * method logs in, builds the scope, reads the first snapshot and fixes the business scope from it.
 * Afterwards, InspectAccessAsync, RefreshAsync and ExecuteInventoryChangeAsync run one at a time
 * on a shared semaphore and re-check that the channel still matches the scope. Any failure inside
 * them disposes the whole session, which disposes the channel exactly once.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using SELNOLIA.Core.Inventory;

namespace SELNOLIA.LocalClient;

/// <summary>
/// ProfileReceivedAt is a high-resolution TimeProvider tick count, not a wall-clock time;
/// ReadSnapshotAsync replaces the default with the tick taken right after the profile arrives.
/// </summary>
public sealed record StationDesktopSnapshot(
    RemoteDesktopProfile Profile,
    IReadOnlyList<RemotePermissionGrant> Permissions)
{
    public long ProfileReceivedAt { get; init; } = TimeProvider.System.GetTimestamp();
}

// Retained after a definite approved login.
public sealed class StationDesktopSession : IDisposable
{
    private readonly IStationDesktopChannel channel;
    /// <summary>
    /// Single-slot gate for the three operations that use the channel; the Snapshot getter and
    /// Dispose do not take it.
    /// </summary>
    private readonly SemaphoreSlim refresh = new(1, 1);
    private StationDesktopSnapshot snapshot;
    /// <summary>
    /// 0 while usable, 1 once disposed; it is only changed through Interlocked.Exchange in Dispose.
    /// </summary>
    private int disposed;

    public StationWorkspaceScope Scope { get; }
    public StationDesktopSnapshot Snapshot
    {
        get
        {
            // Throws after disposal even though the last snapshot is still held.
            RequireAvailable();
            return Volatile.Read(ref snapshot);
        }
    }
    private StationDesktopSession(
        IStationDesktopChannel channel,
        StationWorkspaceScope scope,
        StationDesktopSnapshot snapshot)
    {
        this.channel = channel;
        Scope = scope;
        this.snapshot = snapshot;
    }

    /// <summary>
    /// Returns null when the server rejects the login, because AuthenticateOwnedAsync returns null
    /// in that case.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static async Task<StationDesktopSession?> AuthenticateInstalledAsync(
        StationConnectionSettings settings,
        string user,
        string password,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var endpoint = ServerEndpoint.Parse(settings.EnrollmentEndpoint);
        // The saved endpoint must name port 41730; the business channel is then opened on the same
        // host at port 41729.
        if (endpoint.Port != 41730)
        {
            throw new InvalidDataException("Invalid saved enrollment endpoint.");
        }
        var channel = await StationBusinessClient.ConnectInstalledAsync(
            new ServerEndpoint(endpoint.Host, 41729),
            settings.ServerId,
            settings.StationId,
            cancellation).ConfigureAwait(false);
        return await AuthenticateOwnedAsync(
            channel,
            settings.ServerId,
            settings.StationId,
            user,
            password,
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes ownership of the channel: on every path except a returned session, including a
    /// rejected login that returns null, the finally block disposes it.
    /// </summary>
    internal static async Task<StationDesktopSession?> AuthenticateOwnedAsync(
        IStationDesktopChannel channel,
        Guid serverId,
        Guid stationId,
        string user,
        string password,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(channel);
        bool transferred = false;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Rejects empty ids as well as a channel connected for another server or station.
            if (serverId == Guid.Empty || stationId == Guid.Empty ||
                channel.ServerId != serverId || channel.StationId != stationId)
            {
                throw new UnauthorizedAccessException("Desktop channel identity mismatch.");
            }
            if (!await channel.LoginAsync(user, password, cancellation).ConfigureAwait(false))
            {
                return null;
            }
            var identity = channel.Identity
                ?? throw new UnauthorizedAccessException("Authenticated desktop identity unavailable.");
            // All three identity ids must be positive; zero or negative is treated as no
            // authenticated identity.
            if (identity.UserId <= 0 || identity.CompanyId <= 0 || identity.BranchId <= 0)
            {
                throw new UnauthorizedAccessException("Authenticated desktop identity unavailable.");
            }
            // The business scope starts as null because no profile has been read yet, so
            // ReadSnapshotAsync skips the business-scope comparison for this first read.
            var scope = new StationWorkspaceScope(serverId, stationId, identity, null);
            var initial = await ReadSnapshotAsync(channel, scope, cancellation).ConfigureAwait(false);
            // From here on, every later profile must report this same business scope.
            scope = scope with { BusinessScope = initial.Profile.BusinessScope };
            var session = new StationDesktopSession(channel, scope, initial);
            // Set only after the session exists, so the finally block does not dispose a channel
            // the session now owns.
            transferred = true;
            return session;
        }
        finally
        {
            if (!transferred)
            {
                channel.Dispose();
            }
        }
    }
    /// <summary>
    /// Checks a fresh inspection profile against the scope without replacing the stored snapshot.
    /// </summary>
    public async Task InspectAccessAsync(CancellationToken cancellation)
    {
        await refresh.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            var profile = await channel.InspectOwnDesktopProfileAsync(cancellation)
                .ConfigureAwait(false);
            // Dispose does not take the semaphore, so the session can be disposed while the call
            // is awaited.
            RequireAvailable();
            if (profile is null)
            {
                throw new InvalidDataException("Desktop inspection unavailable.");
            }
            profile.Validate(Scope.Identity);
            if (Scope.BusinessScope is not null &&
                profile.BusinessScope != Scope.BusinessScope)
            {
                throw new UnauthorizedAccessException("Desktop business scope changed.");
            }
            if (channel.ServerId != Scope.ServerId || channel.StationId != Scope.StationId ||
                channel.Identity != Scope.Identity)
            {
                throw new UnauthorizedAccessException("Desktop inspection scope changed.");
            }
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            refresh.Release();
        }
    }

    public async Task RefreshAsync(CancellationToken cancellation)
    {
        await refresh.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            var next = await ReadSnapshotAsync(channel, Scope, cancellation).ConfigureAwait(false);
            RequireAvailable();
            // A new snapshot is published only after every check passes, so readers see either the
            // old snapshot or the new one in full.
            Volatile.Write(ref snapshot, next);
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            refresh.Release();
        }
    }

    public async Task<InventoryChangeResult> ExecuteInventoryChangeAsync(
        InventoryChangeCommand command,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Validation runs before the try, so an invalid command throws without disposing the
        // session.
        command.Validate();
        await refresh.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            if (channel.ServerId != Scope.ServerId || channel.StationId != Scope.StationId ||
                channel.Identity != Scope.Identity)
            {
                throw new UnauthorizedAccessException("Inventory channel scope changed.");
            }
            // The channel must also implement the inventory interface; if not, this throws
            // NotSupportedException, which also disposes the session.
            if (channel is not IStationInventoryChangeChannel inventory)
            {
                throw new NotSupportedException("Remote inventory changes unavailable.");
            }
            var result = await inventory.ExecuteInventoryChangeAsync(command, cancellation)
                .ConfigureAwait(false);
            RequireAvailable();
            if (channel.ServerId != Scope.ServerId || channel.StationId != Scope.StationId ||
                channel.Identity != Scope.Identity)
            {
                throw new UnauthorizedAccessException("Inventory result scope changed.");
            }
            if (result is null)
            {
                throw new InvalidDataException("Inventory result unavailable.");
            }
            // The result is checked against the original command and the branch id of the
            // signed-in identity.
            result.Validate(command, Scope.Identity.BranchId);
            return result;
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            refresh.Release();
        }
    }
    private static async Task<StationDesktopSnapshot> ReadSnapshotAsync(
        IStationDesktopChannel channel, StationWorkspaceScope scope, CancellationToken cancellation)
    {
        // The scope is checked both before and after the awaited reads, because the channel's
        // identity could change while they run.
        if (channel.ServerId != scope.ServerId || channel.StationId != scope.StationId ||
            channel.Identity != scope.Identity)
        {
            throw new UnauthorizedAccessException("Authenticated desktop scope changed.");
        }
        var profile = await channel.ReadOwnDesktopProfileAsync(cancellation).ConfigureAwait(false);
        var receivedAt = TimeProvider.System.GetTimestamp();
        if (profile is null)
        {
            throw new InvalidDataException("Desktop profile unavailable.");
        }
        profile.Validate(scope.Identity);
        if (scope.BusinessScope is not null &&
            profile.BusinessScope != scope.BusinessScope)
        {
            throw new UnauthorizedAccessException("Desktop business scope changed.");
        }
        var permissions = await channel.ReadOwnPermissionsAsync(cancellation).ConfigureAwait(false);
        // A permission list is accepted only if it has at most 2048 entries and each entry has a
        // Module and Action that are not blank and are at most 100 characters long.
        if (permissions is null || permissions.Count > 2048 ||
            permissions.Any(p => p is null || string.IsNullOrWhiteSpace(p.Module) ||
                p.Module.Length > 100 || string.IsNullOrWhiteSpace(p.Action) ||
                p.Action.Length > 100))
        {
            throw new InvalidDataException("Invalid desktop permission snapshot.");
        }
        cancellation.ThrowIfCancellationRequested();
        if (channel.ServerId != scope.ServerId || channel.StationId != scope.StationId ||
            channel.Identity != scope.Identity)
        {
            throw new UnauthorizedAccessException("Authenticated desktop scope changed.");
        }
        // ToArray copies the list into a new array, so later changes to the list the channel
        // returned do not reach the snapshot.
        return new StationDesktopSnapshot(profile, Array.AsReadOnly(permissions.ToArray()))
        {
            ProfileReceivedAt = receivedAt
        };
    }

    private void RequireAvailable()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
    }

    public void Dispose()
    {
        // Only the first call sees 0 and disposes the channel; repeated or concurrent calls do
        // nothing.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            channel.Dispose();
        }
    }
}
