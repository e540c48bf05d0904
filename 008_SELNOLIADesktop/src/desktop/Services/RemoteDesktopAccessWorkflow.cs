/*
 * Checks that a remote station session is still allowed. It reads the current session, which is
 * either fixed at construction or taken from a binding, and inspects access under a 10-second
 * deadline. It continues only if the same session is still current afterwards. On failure the
 * session is disposed and remembered as blocked, and the workspace is suspended once for that
 * session. Later checks on that session return Blocked without inspecting it again.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

internal sealed class RemoteDesktopAccessWorkflow : IDesktopAccessWorkflow
{
    private readonly Func<StationDesktopSession?> readSession;
    private readonly Func<Task> suspendWorkspace;
    /// <summary>
    /// The session that last failed. It stops repeated inspection and repeated suspension of the
    /// same session.
    /// </summary>
    private StationDesktopSession? blockedSession;

    internal RemoteDesktopAccessWorkflow(
        StationDesktopSession session,
        Func<Task> suspendWorkspace)
    {
        ArgumentNullException.ThrowIfNull(session);
        readSession = () => session;
        this.suspendWorkspace = suspendWorkspace ??
            throw new ArgumentNullException(nameof(suspendWorkspace));
    }

    internal RemoteDesktopAccessWorkflow(
        RemoteWorkspaceSessionBinding binding,
        Func<Task> suspendWorkspace)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // The binding may return null, or a different session after a reconnect, so the current
        // session is read again on every check.
        readSession = binding.TryGetCurrent;
        this.suspendWorkspace = suspendWorkspace ??
            throw new ArgumentNullException(nameof(suspendWorkspace));
    }

    public async Task<DesktopAccessResult> CheckAsync(
        System.Windows.Window owner,
        CancellationToken cancellation)
    {
        var session = readSession();
        if (session is null ||
            ReferenceEquals(blockedSession, session))
            return DesktopAccessResult.Blocked;
        try
        {
            using var deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The 10-second limit cancels only the linked token. A timeout therefore surfaces as
            // OperationCanceledException without caller cancellation, and is handled below as a
            // failed check.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await session.InspectAccessAsync(deadline.Token);
            cancellation.ThrowIfCancellationRequested();
            // If the binding switched to another session during inspection, the result belongs to
            // the old session, so Blocked is returned.
            return ReferenceEquals(readSession(), session)
                ? DesktopAccessResult.Continue
                : DesktopAccessResult.Blocked;
        }
        catch (OperationCanceledException)
            when (cancellation.IsCancellationRequested)
        {
            // Caller cancellation blocks this check only. The session is neither disposed nor
            // marked as blocked.
            return DesktopAccessResult.Blocked;
        }
        catch (Exception ex) when (
            ex is IOException or
            UnauthorizedAccessException or
            ObjectDisposedException or
            OperationCanceledException or
            SocketException or
            AuthenticationException or
            CryptographicException or
            JsonException or
            ArgumentException)
        {
            session.Dispose();
            // If another session became current, or a concurrent check already blocked this one,
            // the workspace is not suspended again.
            if (!ReferenceEquals(readSession(), session) ||
                ReferenceEquals(blockedSession, session))
                return DesktopAccessResult.Blocked;
            // Recorded before awaiting the suspension, so a check that overlaps it sees the
            // session as blocked.
            blockedSession = session;
            await suspendWorkspace();
            return DesktopAccessResult.Blocked;
        }
    }
}
