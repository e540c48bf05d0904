namespace SELNOLIA.Desktop.Services;

public static class AppStateService
{
    /// <summary>
    /// Se habilita al cerrar login y se limpia al cerrar sesión.
    /// Impide que un módulo quede completamente operable sin autenticación.
    /// </summary>
    public static bool OperationsAuthorized { get; internal set; }

    /// <summary>
    /// Indica que el sistema fue iniciado únicamente para activar
    /// o validar la licencia, sin abrir login.
    /// </summary>
    public static bool ModoSoloLicencia { get; set; }

    /// <summary>
    /// Evita abrir múltiples ventanas de actualización al mismo tiempo.
    /// </summary>
    public static bool AutoUpdatePromptInProgress { get; set; }

    /// <summary>
    /// Evita que el usuario vuelva a abrir "Buscar actualizaciones" después de Más tarde.
    /// </summary>
    public static bool AutoUpdatePromptShownThisRun { get; set; }
}
