/*
 * Tracks idleness for a station window in Client installations and ends the session when it goes
 * idle. Global key, mouse-button and wheel input on workspace windows feeds a
 * StationInactivityState, and a one-second timer polls that state. In the Warning phase the timer
 * shows a warning window with the remaining time. In the Locked phase it suspends, as it also does
 * when a renewal fails. Renewal goes through the renew callback; the desktop factory supplies one
 * that only rechecks the captured session generation. Dispose unhooks everything and cancels
 * pending renewals, and it runs automatically when the owner window closes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

public sealed class StationInactivityController : IDisposable
{
    private readonly Window owner;
    /// <summary>
    /// Receives the lifetime token. A true result marks the session renewed, while false suspends
    /// it.
    /// </summary>
    private readonly Func<CancellationToken,Task<bool>> renew;
    /// <summary>
    /// Invoked at most once, guarded by the suspended flag.
    /// </summary>
    private readonly Action suspend;
    private readonly StationInactivityState state;
    private readonly DispatcherTimer timer=new (){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// Cancelled in Dispose so that a renewal still in flight is ignored.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Non-null while the warning window is open. During that time user input is ignored and only
    /// the warning's Continue request can renew.
    /// </summary>
    private Views.StationInactivityWarning? warning;
    private bool disposed,suspended;
    /// <summary>
    /// Set only by ForAuthenticatedDesktop, through an object initializer that runs after the
    /// constructor has already started the timer.
    /// </summary>
    private bool desktopSession; private long desktopGeneration;

    /// <summary>
    /// Captures the current session generation and throws unless it is current and operations are
    /// authorized. The resulting renew callback makes no call of its own; it succeeds only while
    /// that same generation remains current and authorized.
    /// </summary>
    internal static StationInactivityController ForAuthenticatedDesktop(Window owner,Action suspend,TimeProvider? clock=null)
    {
        long generation = SessionService.Generation;
        if (!SessionService.IsCurrent(generation) || !AppStateService.OperationsAuthorized)
        {
            throw new InvalidOperationException("An authenticated desktop session is required.");
        }
        return new StationInactivityController(owner,token=>{
            token.ThrowIfCancellationRequested();
            return Task.FromResult(SessionService.IsCurrent(generation) && AppStateService.OperationsAuthorized);
        },suspend,clock ?? TimeProvider.System){desktopSession=true,desktopGeneration=generation};
    }

    public StationInactivityController(Window owner,Func<CancellationToken,Task<bool>> renew,Action suspend)
        : this(owner,renew,suspend,TimeProvider.System) { }

    internal StationInactivityController(Window owner,Func<CancellationToken,Task<bool>> renew,
        Action suspend,TimeProvider clock)
    {
        // Any installation mode other than Client throws before any handler is attached.
        if (InstallationModeService.ReadInstalled()!=InstallationMode.Client)
        {
            throw new InvalidOperationException("Inactivity warning is available only for Client installations.");
        }
        this.owner=owner??throw new ArgumentNullException(nameof(owner));
        this.renew=renew??throw new ArgumentNullException(nameof(renew));
        this.suspend=suspend??throw new ArgumentNullException(nameof(suspend));
        state=new(clock);
        // PreProcessInput sees all input routed through the input manager, which is why Dispose
        // must unsubscribe.
        InputManager.Current.PreProcessInput += UserInput;
        timer.Tick+=Tick; owner.Closed+=OwnerClosed;
        timer.Start();
    }

    private async void UserInput(object sender,PreProcessInputEventArgs e)
    {
        // Input is ignored after disposal, while a warning is open, or whenever the phase is not
        // Active.
        if(disposed || warning!=null || state.Phase!=StationIdlePhase.Active) return;
        InputEventArgs input=e.StagingItem.Input;
        // Only key-down, mouse-button-press and wheel events count, so mouse moves and key
        // releases do not reset idleness.
        if((input is KeyEventArgs key && key.IsDown) ||
            (input is MouseButtonEventArgs mouse && mouse.ButtonState==MouseButtonState.Pressed) ||
            input is MouseWheelEventArgs)
        {
            if(input.OriginalSource is not DependencyObject source) return;
            Window? candidate=Window.GetWindow(source);
            if(!IsWorkspaceWindow(candidate)) return;
            // In desktop mode, activity only re-verifies the session and records itself locally. A
            // stale generation or lost authorization suspends immediately.
            if(desktopSession)
            {
                if(!SessionService.IsCurrent(desktopGeneration) || !AppStateService.OperationsAuthorized) Suspend();
                else state.RecordDesktopActivity();
                return;
            }
            state.Tick();
            // Renewal is throttled: it proceeds only once Remaining has dropped at least one
            // minute below IdleTimeout. For example, 30 seconds below returns here, and 61 seconds
            // below renews.
            if(state.Remaining>StationSessionPolicy.IdleTimeout-TimeSpan.FromMinutes(1)) return;
            await RenewAsync();
        }
    }

    /// <summary>
    /// Walks the Owner chain from the candidate upward. A window belongs to the workspace when the
    /// workspace itself appears in that chain.
    /// </summary>
    internal static bool BelongsToWorkspace(Window workspace,Window? candidate)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        for(Window? current=candidate;current!=null;current=current.Owner)
            if(ReferenceEquals(current,workspace)) return true;
        return false;
    }
    /// <summary>
    /// Desktop mode also accepts any open application window on the owner's dispatcher, even one
    /// not owned by the workspace.
    /// </summary>
    private bool IsWorkspaceWindow(Window? candidate) => candidate!=null &&
        (BelongsToWorkspace(owner,candidate) ||
        (desktopSession && ReferenceEquals(candidate.Dispatcher,owner.Dispatcher) &&
        Application.Current.Windows.Cast<Window>().Contains(candidate)));

    private void Tick(object? sender,EventArgs e) => ObserveClock();

    internal void ObserveClock()
    {
        if(disposed) return;
        state.Tick();
        if(state.Phase==StationIdlePhase.Locked)
        {
            Suspend(); return;
        }
        // Returns unless the phase is Warning or a warning window is already open.
        if(state.Phase!=StationIdlePhase.Warning && warning==null) return;
        if(warning==null)
        {
            Window[] windows=Application.Current.Windows.Cast<Window>()
                .Where(window=>window.IsVisible && IsWorkspaceWindow(window)).ToArray();
            // The warning is owned by the last active visible workspace window. Failing that, it
            // goes to the last visible one, and otherwise to the controller's owner.
            Window visibleOwner=windows.LastOrDefault(window=>window.IsActive) ?? windows.LastOrDefault() ?? owner;
            warning=new Views.StationInactivityWarning
            {
                Owner = visibleOwner
            };
            warning.ContinueRequested+=ContinueRequested;
            warning.Show();
        }
        warning.SetRemaining(state.Remaining);
    }

    private async void ContinueRequested(object? sender,EventArgs e)=>await RenewAsync();

    private async Task RenewAsync()
    {
        var token=lifetime.Token;
        warning?.SetRenewing(true);
        bool ok;
        try { ok=await renew(token); }
        catch(OperationCanceledException) { return; }
        catch(ObjectDisposedException) { return; }
        // After the await, the result is discarded if the controller was disposed or its lifetime
        // cancelled meanwhile.
        if(disposed || token.IsCancellationRequested) return;
        // On success the state is marked renewed and the warning closed. On failure the session is
        // suspended.
        if(ok) { state.MarkRenewed(); CloseWarning(); } else Suspend();
    }

    /// <summary>
    /// Stops the timer and closes the warning before invoking the callback. Repeated calls, or
    /// calls after disposal, do nothing.
    /// </summary>
    private void Suspend()
    {
        if(suspended || disposed) return;
        suspended=true;
        timer.Stop();
        CloseWarning();
        suspend();
    }

    private void CloseWarning()
    {
        if(warning==null) return;
        // The field is cleared before the window closes, so code triggered by closing already sees
        // no warning.
        var current=warning; warning=null;
        current.ContinueRequested-=ContinueRequested;
        current.CloseControlled();
    }
    private void OwnerClosed(object? sender,EventArgs e) => Dispose();

    /// <summary>
    /// Idempotent. It detaches the timer, input and Closed handlers and cancels pending renewals,
    /// and it closes the warning without calling suspend.
    /// </summary>
    public void Dispose()
    {
        if(disposed) return;
        disposed=true;
        timer.Stop(); timer.Tick-=Tick; InputManager.Current.PreProcessInput-=UserInput;
        owner.Closed-=OwnerClosed; lifetime.Cancel(); lifetime.Dispose(); CloseWarning();
    }
}
