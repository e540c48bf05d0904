/*
 * Holds the logged-in user as process-wide static state. IniciarSesion sets every field and marks
 * the session active. CerrarSesion resets the id to 0, the strings to empty and the flag to false.
 * Only these two methods can change the values.
 */
namespace SELNOLIA.Desktop.Services;

public static class CurrentSessionService
{
    public static int UsuarioId { get; private set; }
    public static string NombreUsuario { get; private set; } = string.Empty;
    public static string UsuarioLogin { get; private set; } = string.Empty;
    public static string Rol { get; private set; } = string.Empty;
    public static string Empresa { get; private set; } = string.Empty;
    public static bool IsLoggedIn { get; private set; }

    /// <summary>
    /// Stores the arguments exactly as passed, with no trimming or checks, and overwrites any
    /// existing session.
    /// </summary>
    public static void IniciarSesion(int usuarioId, string nombreUsuario, string usuarioLogin, string rol, string empresa)
    {
        UsuarioId = usuarioId;
        NombreUsuario = nombreUsuario;
        UsuarioLogin = usuarioLogin;
        Rol = rol;
        Empresa = empresa;
        IsLoggedIn = true;
    }

    public static void CerrarSesion()
    {
        UsuarioId = 0;
        NombreUsuario = string.Empty;
        UsuarioLogin = string.Empty;
        Rol = string.Empty;
        Empresa = string.Empty;
        IsLoggedIn = false;
    }
}
