/*
 * Defines the sign-in contract. AuthenticateAsync signs in with the given credentials, reports
 * progress through reportStatus, can check whether the owner was closed, and returns the window to
 * show next. Default members report no remote server and show a generic warning.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services;

internal interface IDesktopSignInWorkflow
{
    Task<Window> AuthenticateAsync(
        Window owner,
        string user,
        string password,
        LocalizationService localization,
        Action<string> reportStatus,
        Func<bool> isClosed);

    void ClearSession();

    /// <summary>
    /// Implementations that talk to a remote server must override this. The default says the
    /// workflow is local.
    /// </summary>
    bool UsesRemoteServer => false;

    /// <summary>
    /// The error details are not shown to the user. The message states that no local database was
    /// used instead.
    /// </summary>
    void ReportFailure(Window owner, Exception error) =>
        SelnoliaMessageBox.Show(
            "Acceso al servidor",
            "No se pudo confirmar el acceso. Compruebe la conexion y vuelva a intentarlo. No se utilizo una base local.",
            SelnoliaMessageType.Warning,
            owner);
}
