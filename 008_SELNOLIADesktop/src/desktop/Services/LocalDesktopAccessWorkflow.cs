/*
 * Decides whether the desktop may keep working. In Client mode it loads the agent profile,
 * refreshes the network license from the Server, and continues only if that license is valid.
 * Otherwise it clears OperationsAuthorized, shows a denial dialog or a warning, suspends the main
 * window, and returns Blocked. In any other mode it checks the local license and opens the
 * activation window when the license is not valid, returning Exit unless activation succeeds.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Selnolia.AutoNet.Agent;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services;

internal sealed class LocalDesktopAccessWorkflow : IDesktopAccessWorkflow
{
    private readonly LicenciaService license = new();

    public async Task<DesktopAccessResult> CheckAsync(
        Window owner,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (InstallationModeService.ReadInstalled() ==
            InstallationMode.Client)
        {
            try
            {
                // A missing profile is handled exactly like an explicit terminal denial.
                var profile = AgentProfileStore.Load()
                    ?? throw new TerminalAccessDeniedException();
                await NetworkClientLicense.RefreshAsync(
                    profile,
                    cancellation);
                if (!NetworkClientLicense.Read().EsValida)
                    throw new ServerLicenseRequiredException();
                return DesktopAccessResult.Continue;
            }
            catch (OperationCanceledException)
                when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (TerminalAccessDeniedException)
            {
                AppStateService.OperationsAuthorized = false;
                var denied = ClientConnectionDialog.Denied();
                denied.Owner = owner;
                denied.ShowDialog();
            }
            catch (Exception ex) when (
                ex is HttpRequestException or IOException or
                    OperationCanceledException or
                    CryptographicException or JsonException or
                    UnauthorizedAccessException or
                    InvalidOperationException)
            {
                AppStateService.OperationsAuthorized = false;
                SelnoliaMessageBox.Show(
                    "Acceso al Servidor",
                    "No se pudo confirmar la licencia y autorizacion del Servidor. " +
                    "El trabajo quedara bloqueado, sin activar una licencia en este Cliente.",
                    SelnoliaMessageType.Warning,
                    owner);
            }
            (owner as MainWindow)?.SuspendClientForAccess();
            return DesktopAccessResult.Blocked;
        }

        EstadoLicenciaModel state;
        // Any exception while reading the local state is treated as a license that needs
        // activation.
        try { state = license.ObtenerEstadoActual(); }
        catch
        {
            state = new EstadoLicenciaModel
            {
                EsValida = false,
                Tipo = "Requiere activacion",
                Mensaje = "La licencia local no pudo verificarse."
            };
        }

        if (state.EsValida)
            return DesktopAccessResult.Continue;

        var activation = new ActivationWindow { Owner = owner };
        var accepted = activation.ShowDialog();
        // Checked after the modal window closes, so a cancellation during activation is not
        // reported as a result.
        cancellation.ThrowIfCancellationRequested();
        // Continues only when the dialog returned true and a fresh license check also passes.
        return accepted == true && license.LicenciaValida()
            ? DesktopAccessResult.Continue
            : DesktopAccessResult.Exit;
    }
}
