using System.IO;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Registra cierres planificados y detecta cierres no limpios del proceso.
/// El marcador contiene únicamente metadatos de continuidad operativa.
/// </summary>
public sealed class CrashRecoveryService
{
    private readonly SystemLogService _logService = new();

    private static string MarkerPath => Path.Combine(RuntimePathService.TempDirectory, "selnolia-running.marker");

    public void RegistrarInicio()
    {
        try
        {
            RuntimePathService.EnsureEnvironment();
            if (File.Exists(MarkerPath))
            {
                var anterior = File.ReadAllText(MarkerPath);
                _logService.Warning("Recuperacion", "SELNOLIA detectó un cierre no limpio anterior. Marcador: " + anterior);
            }

            File.WriteAllText(MarkerPath, $"Inicio={DateTimeOffset.Now:O}; Equipo={Environment.MachineName}; Proceso={Environment.ProcessId}");
            _logService.Info("Recuperacion", "Inicio de sesión operativa registrado.");
        }
        catch
        {
            // La recuperación nunca debe impedir abrir la aplicación ante disco ocupado o lectura limitada.
        }
    }

    public void RegistrarCierreLimpio()
    {
        try
        {
            if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
            _logService.Info("Recuperacion", "Cierre limpio de SELNOLIA registrado.");
        }
        catch
        {
            // No bloquear el cierre del proceso.
        }
    }
}
