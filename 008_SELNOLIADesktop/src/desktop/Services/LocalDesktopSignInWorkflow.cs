using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;
using SELNOLIA.Security.Authentication;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Inicio de sesion contra la base configurada (Estandar, Servidor o Cliente directo) con
/// <see cref="SqlAuthenticationCore"/>: BCrypt, bloqueo tras intentos fallidos y auditoria en la
/// misma transaccion. Llena <see cref="SessionService"/>, exige el cambio de una contrasena
/// temporal y completa el control de actualizacion; solo entonces autoriza la operacion y
/// crea el espacio de trabajo.
/// </summary>
internal sealed class LocalDesktopSignInWorkflow : IDesktopSignInWorkflow
{
    private readonly Func<Window> _createWorkspace;

    internal LocalDesktopSignInWorkflow() : this(() => new MainWindow())
    {
    }

    internal LocalDesktopSignInWorkflow(Func<Window> createWorkspace)
    {
        _createWorkspace = createWorkspace ?? throw new ArgumentNullException(nameof(createWorkspace));
    }

    public async Task<Window> AuthenticateAsync(
        Window owner,
        string user,
        string password,
        LocalizationService localization,
        Action<string> reportStatus,
        Func<bool> isClosed)
    {
        reportStatus(localization.T("Login.SignIn") + "...");
        var connectionString = DatabaseService.ObtenerConnectionStringConfigurado();
        var result = await Task.Run(() =>
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            return SqlAuthenticationCore.Authenticate(connection, user, password, RegistrarIntento);
        });
        if (!result.Succeeded) throw new UnauthorizedAccessException(result.Message);
        if (isClosed()) throw new OperationCanceledException();

        AppStateService.OperationsAuthorized = false;
        SessionService.IniciarSesion(result.UsuarioId, result.Nombre, result.Usuario, result.Empresa, result.SucursalId);
        if (result.RequiereCambioPassword &&
            new ChangePasswordWindow { Owner = owner }.ShowDialog() != true)
        {
            ClearSession();
            throw new UnauthorizedAccessException("Debe cambiar la contrasena temporal antes de operar.");
        }
        if (!await CompletarControlActualizacionAsync(owner, reportStatus))
        {
            ClearSession();
            throw new OperationCanceledException();
        }
        AppStateService.OperationsAuthorized = true;
        await new BirthdayLoginPromptService().ShowBeforeOperationsAsync(owner, () => !isClosed());
        if (isClosed())
        {
            ClearSession();
            throw new OperationCanceledException();
        }
        return _createWorkspace();
    }

    private async Task<bool> CompletarControlActualizacionAsync(Window owner, Action<string> reportStatus)
    {
        reportStatus("Comprobando actualizaciones...");
        var updater = new SelnoliaAutoUpdateService();
        AutoUpdateInfoModel update;
        try
        {
            update = await updater.BuscarActualizacionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException or
            InvalidDataException or JsonException or ArgumentException)
        {
            // Sin el manifiesto publicado no se bloquea un equipo que opera sin internet.
            new SystemLogService().Error("Actualizacion", "No se pudo comprobar la version publicada al iniciar sesion.", ex);
            return true;
        }
        if (!update.UpdateAvailable) return true;
        var dialog = new MandatoryUpdateWindow(update, updater) { Owner = owner };
        dialog.ShowDialog();
        if (!dialog.InstallerStarted) Application.Current.Shutdown();
        return false;
    }

    public void ClearSession()
    {
        AppStateService.OperationsAuthorized = false;
        SessionService.Limpiar();
    }

    public void ReportFailure(Window owner, Exception error) =>
        SelnoliaMessageBox.Show(
            "Acceso",
            "No fue posible validar el acceso con la base configurada. " + error.Message,
            SelnoliaMessageType.Warning,
            owner);

    private static void RegistrarIntento(SqlConnection connection, SqlTransaction transaction, int usuarioId, bool exitoso) =>
        AuditOutbox.Persist(connection, new PendingAuditEvent(Guid.NewGuid(), usuarioId, "Seguridad",
            exitoso ? "Inicio de sesion" : "Intento fallido",
            exitoso ? "Acceso verificado." : "Contrasena incorrecta.",
            usuarioId.ToString(), Environment.MachineName, DateTime.UtcNow), transaction);
}

/// <summary>Cierra la sesion local y vuelve al inicio de sesion.</summary>
internal sealed class LocalDesktopSignOutWorkflow : IDesktopSignOutWorkflow
{
    public LoginWindow CreateLoginAfterSignOut()
    {
        AppStateService.OperationsAuthorized = false;
        SessionService.Limpiar();
        return new LoginWindow();
    }
}
