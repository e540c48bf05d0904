/*
 * Signs a desktop user in against a remote station server and opens a workspace window for the
 * resulting session, allowing only one attempt or open session at a time. The constructors supply
 * an authentication delegate and a workspace factory; the settings-based constructor and
 * ForRetainedWorkspace also require the intermediate-service feature and Client installation mode.
 * AuthenticateAsync owns the new session until it returns the window, then passes it to the
 * window's Closed handler for disposal. ClearSession cancels a login in progress and disposes the
 * open session.
 */
using System.Windows;
using SELNOLIA.Core;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

internal sealed class RemoteDesktopSignInWorkflow : IDesktopSignInWorkflow
{
    private readonly Func<string, string, CancellationToken, Task<StationDesktopSession>> authenticate;
    private readonly Func<StationDesktopSession, CancellationToken, Task<Window>> createWorkspace;
    private CancellationTokenSource? attempt;
    private StationDesktopSession? openedSession;
    public bool UsesRemoteServer => true;

    internal RemoteDesktopSignInWorkflow(StationConnectionSettings settings, Func<StationDesktopSession, Window> createWorkspace)
        : this((user, password, cancellation) => StationDesktopSession.AuthenticateInstalledAsync(settings, user, password, cancellation), createWorkspace)
    {
        ArgumentNullException.ThrowIfNull(settings);
        IntermediateServiceFeature.RequireEnabled();
        if (InstallationModeService.ReadInstalled() != InstallationMode.Client) throw new InvalidOperationException("Remote desktop login requires Client installation mode.");
    }
    internal RemoteDesktopSignInWorkflow(Func<string, string, CancellationToken, Task<StationDesktopSession>> authenticate, Func<StationDesktopSession, Window> createWorkspace)
        : this(authenticate, WrapFactory(createWorkspace)) { }
    internal RemoteDesktopSignInWorkflow(Func<string, string, CancellationToken, Task<StationDesktopSession>> authenticate, Func<StationDesktopSession, CancellationToken, Task<Window>> createWorkspace)
    {
        this.authenticate = authenticate ?? throw new ArgumentNullException(nameof(authenticate));
        this.createWorkspace = createWorkspace ?? throw new ArgumentNullException(nameof(createWorkspace));
    }
    /// <summary>
    /// Instead of building a new window, this variant resumes the retained workspace with the new
    /// session and returns its current window.
    /// </summary>
    internal static RemoteDesktopSignInWorkflow ForRetainedWorkspace(StationConnectionSettings settings, RetainedRemoteWorkspace<Window> workspace)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(workspace);
        IntermediateServiceFeature.RequireEnabled();
        if (InstallationModeService.ReadInstalled() != InstallationMode.Client) throw new InvalidOperationException("Remote recovery requires Client installation mode.");
        return new RemoteDesktopSignInWorkflow((user, password, cancellation) => StationDesktopSession.AuthenticateInstalledAsync(settings, user, password, cancellation), async (candidate, cancellation) =>
        {
            await workspace.ResumeAsync(candidate, cancellation);
            return workspace.Current;
        });
    }
    private static Func<StationDesktopSession, CancellationToken, Task<Window>> WrapFactory(Func<StationDesktopSession, Window> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // A synchronous factory is wrapped into a completed task, and the cancellation token is
        // ignored.
        return (candidate, _) => Task.FromResult(factory(candidate));
    }

    public async Task<Window?> AuthenticateAsync(Window owner, string user, string password, LocalizationService localization, Action<string> reportStatus, Func<bool> isClosed)
    {
        // A second call fails while a login is in progress or a workspace window from an earlier
        // login is still open.
        if (attempt is not null || openedSession is not null) throw new InvalidOperationException("A remote login or workspace is already active.");
        // The attempt is cancelled after 45 seconds, or earlier if the owner window closes through
        // the handler below.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        attempt = cancellation;
        StationDesktopSession? candidate = null;
        void CancelOnOwnerClosed(object? sender, EventArgs eventArgs) => cancellation.Cancel();
        owner.Closed += CancelOnOwnerClosed;
        try
        {
            if (isClosed()) return null;
            reportStatus(localization.T("Login.VerifyingServer"));
            candidate = await authenticate(user, password, cancellation.Token);
            // The token is checked again here because the delegate may return without observing
            // cancellation.
            cancellation.Token.ThrowIfCancellationRequested();
            if (isClosed()) return null;
            if (candidate is null) throw new UnauthorizedAccessException("Remote authentication rejected.");
            // A session without a sales workflow, server time or business scope is rejected before
            // any window is created.
            if (candidate.Snapshot.Profile.SalesWorkflow is null || candidate.Snapshot.Profile.ServerTime is null || candidate.Scope.BusinessScope is null)
                throw new InvalidDataException("Server desktop configuration unavailable.");
            var window = await createWorkspace(candidate, cancellation.Token) ?? throw new InvalidOperationException("Original remote workspace unavailable.");
            // If cancellation happened while the window was being built, the window is closed
            // before the cancellation exception is thrown.
            if (cancellation.IsCancellationRequested) { window.Close(); cancellation.Token.ThrowIfCancellationRequested(); }
            if (isClosed()) { window.Close(); return null; }
            var retained = candidate;
            // On close, the session is disposed, and openedSession is cleared only if it still
            // refers to this session, so a later session stays untouched.
            window.Closed += (_, _) => { retained.Dispose(); if (ReferenceEquals(openedSession, retained)) openedSession = null; };
            openedSession = candidate;
            // Clearing the local variable hands ownership to the window, so the finally block does
            // not dispose a session in use.
            candidate = null;
            return window;
        }
        finally
        {
            owner.Closed -= CancelOnOwnerClosed;
            attempt = null;
            // Every early return and exception path ends here, disposing any session that was not
            // handed to a window.
            candidate?.Dispose();
        }
    }
    public void ClearSession()
    {
        // Cancelling the attempt ends a pending AuthenticateAsync; disposing the session here does
        // not close its window.
        attempt?.Cancel();
        openedSession?.Dispose();
        openedSession = null;
    }
}
