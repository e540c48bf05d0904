using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Registra un incidente con un codigo para soporte: en el registro local de incidentes
/// (LogsDirectory) y en dbo.LogsSistema cuando SQL responde. Nunca lanza.
/// </summary>
public class IncidentService
{
    public string RegistrarIncidente(string modulo, string titulo, string mensajeUsuario, string detalle, Exception? exception)
    {
        string codigo = $"INC-{DateTime.Now:yyyyMMdd-HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(2))}";
        try
        {
            Directory.CreateDirectory(RuntimePathService.LogsDirectory);
            File.AppendAllText(
                Path.Combine(RuntimePathService.LogsDirectory, "incidentes.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {codigo} | {Environment.MachineName} | {modulo} | {titulo}{Environment.NewLine}" +
                $"{mensajeUsuario}{Environment.NewLine}{detalle}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            Trace.TraceError("SELNOLIA incident file write failed: {0}", ex.GetType().Name);
        }

        new SystemLogService().Error(modulo, $"{codigo} | {titulo} | {detalle}", exception ?? new InvalidOperationException(detalle));
        if (exception is not null)
            ClientFailureNotice.Capture(codigo, exception);
        return codigo;
    }
}
