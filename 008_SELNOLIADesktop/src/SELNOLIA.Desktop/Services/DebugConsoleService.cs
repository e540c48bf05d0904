using System.Diagnostics;

namespace SELNOLIA.Desktop.Services;

public enum DebugConsoleCategory
{
    WorkspaceAuthorization
}

/// <summary>
/// Traza tecnica de fallos tratados: categoria, tipo de excepcion y nota, sin el texto de la
/// excepcion (puede contener datos del negocio o del servidor).
/// </summary>
public static class DebugConsoleService
{
    public static void Record(DebugConsoleCategory category, string message, Exception exception, string kind, string note)
    {
        Trace.TraceWarning("SELNOLIA [{0}] {1} ({2}; HResult 0x{3:X8}) {4}",
            category, message, kind, exception.HResult, note);
    }

    public static string ExceptionKind(Exception exception) => exception.GetType().Name;
}
