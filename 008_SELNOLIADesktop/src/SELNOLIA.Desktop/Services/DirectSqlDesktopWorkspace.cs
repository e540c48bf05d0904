using System.Windows;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Espacio de trabajo retenido del Cliente SQL directo. Tras la inactividad, o cuando el
/// Servidor retira la autorizacion, oculta y pausa la ventana, cierra la sesion y solo la
/// devuelve a la misma cuenta, sucursal, empresa y base central (<see cref="DirectSqlWorkspaceScope"/>).
/// </summary>
internal sealed class DirectSqlDesktopWorkspace : IDisposable
{
    private readonly Window _window;
    private readonly Action _pause;
    private readonly Action _resume;
    private readonly Func<bool> _canRecover;
    private readonly TimeProvider _clock;
    private readonly Func<Func<Window>, IDesktopSignInWorkflow>? _recoveryWorkflowFactory;
    private readonly DirectSqlWorkspaceScope _scope;
    private StationInactivityController? _inactivity;
    private bool _disposed;

    internal DirectSqlDesktopWorkspace(
        Window window,
        Action pause,
        Action resume,
        Func<bool> canRecover,
        TimeProvider clock,
        Func<Func<Window>, IDesktopSignInWorkflow>? recoveryWorkflowFactory)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _pause = pause ?? throw new ArgumentNullException(nameof(pause));
        _resume = resume ?? throw new ArgumentNullException(nameof(resume));
        _canRecover = canRecover ?? throw new ArgumentNullException(nameof(canRecover));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _recoveryWorkflowFactory = recoveryWorkflowFactory;
        _scope = DirectSqlWorkspaceScope.Capture();
        _inactivity = StationInactivityController.ForAuthenticatedDesktop(window, SuspendForAuthorization, clock);
    }

    internal bool IsLocked { get; private set; }

    internal void SuspendForAuthorization()
    {
        if (_disposed || IsLocked) return;
        IsLocked = true;
        _inactivity?.Dispose();
        _inactivity = null;
        _pause();
        _window.Hide();
        AppStateService.OperationsAuthorized = false;
        SessionService.Limpiar();

        var workflow = _recoveryWorkflowFactory?.Invoke(Recover) ?? new LocalDesktopSignInWorkflow(Recover);
        var login = new LoginWindow(workflow);
        login.Closed += (_, _) =>
        {
            if (!_disposed && IsLocked)
            {
                // Sin recuperacion, el espacio retenido se cierra y se vuelve al inicio de sesion.
                var fresh = new LocalDesktopSignOutWorkflow().CreateLoginAfterSignOut();
                Application.Current.MainWindow = fresh;
                fresh.Show();
                _window.Close();
            }
        };
        Application.Current.MainWindow = login;
        login.Show();
    }

    private Window Recover()
    {
        if (_disposed || !IsLocked) throw new InvalidOperationException("El espacio de trabajo no esta bloqueado.");
        _scope.RequireMatch(DirectSqlWorkspaceScope.Capture());
        if (!_canRecover()) throw new UnauthorizedAccessException("La cuenta ya no tiene acceso al modulo abierto.");
        IsLocked = false;
        _inactivity = StationInactivityController.ForAuthenticatedDesktop(_window, SuspendForAuthorization, _clock);
        _resume();
        return _window;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _inactivity?.Dispose();
        _inactivity = null;
    }
}
