/*
 * Holds the current session for one workspace. Current and Snapshot throw
 * UnauthorizedAccessException while it is empty, and TryGetCurrent returns null instead.
 * SuspendAsync empties the slot. RebindAsync fills it only when the slot is empty, the holder is
 * not closed and the new session's scope matches the one captured at construction. Close marks the
 * holder closed and disposes whatever session it held. Writes happen under the lock, while reads
 * use Volatile without it.
 */
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

// Rebindable session holder shared by one workspace's retained participants.
// Suspension clears it first; rebinding admits only the matching scope, keeping stale
// readers fail-closed across a host transition.
internal sealed class RemoteWorkspaceSessionBinding : IRemoteWorkspaceParticipant
{
    private readonly object sync = new();
    private readonly StationWorkspaceScope scope;
    private StationDesktopSession? current;
    private bool closed;

    internal RemoteWorkspaceSessionBinding(StationDesktopSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Reads Snapshot so that a session whose getter throws is rejected before being bound.
        _ = session.Snapshot;
        scope = session.Scope;
        if (scope.BusinessScope is null)
            throw new UnauthorizedAccessException("Workspace business binding unavailable.");
        current = session;
    }

    internal StationWorkspaceScope Scope => scope;

    internal StationDesktopSnapshot Snapshot => Current.Snapshot;

    internal StationDesktopSession Current
        => Volatile.Read(ref current) ?? throw new UnauthorizedAccessException("Workspace session is suspended.");

    internal StationDesktopSession? TryGetCurrent()
    {
        return Volatile.Read(ref current);
    }

    public Task SuspendAsync(CancellationToken cancellation)
    {
        lock (sync)
            Volatile.Write(ref current, null);
        return Task.CompletedTask;
    }

    public Task RebindAsync(StationDesktopSession session, CancellationToken cancellation)
    {
        // Cancellation is observed only here, before any checks or state change.
        cancellation.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(session);
        scope.RequireMatch(session.Scope);
        _ = session.Snapshot;
        lock (sync)
        {
            if (closed)
                throw new ObjectDisposedException(nameof(RemoteWorkspaceSessionBinding));
            // Filling an occupied slot throws, so every rebind must follow a suspension.
            if (current is not null)
                throw new InvalidOperationException("Workspace session must be suspended before rebinding.");
            Volatile.Write(ref current, session);
        }

        return Task.CompletedTask;
    }

    internal void Close()
    {
        StationDesktopSession? previous;
        lock (sync)
        {
            closed = true;
            previous = current;
            Volatile.Write(ref current, null);
        }
        // Disposed outside the lock. After Close, RebindAsync throws ObjectDisposedException, and
        // SuspendAsync still only clears the slot.
        previous?.Dispose();
    }
}
