using SELNOLIA.Core;

namespace SELNOLIA.Desktop.Services;

/// <summary>Progreso del asistente del Servidor, sin contrasenas.</summary>
internal sealed record ServerSetupDraft(string BusinessName, string SqlServer, string Database, Guid? RequestId);

/// <summary>Resultado confirmado por la preparacion administrativa del servicio.</summary>
internal sealed record ServerSetupOutcome(int ExitCode, string Message);

/// <summary>
/// Asistente administrativo del servicio intermedio del Servidor. El servicio esta reservado
/// (<see cref="IntermediateServiceFeature"/>): cada operacion se detiene antes de tocar disco, SQL o red.
/// </summary>
internal static class ServerSetupAssistantService
{
    internal static string[] DetectInstances() => Reserved<string[]>();
    internal static ServerSetupDraft? LoadDraft() => Reserved<ServerSetupDraft?>();
    internal static void SaveDraft(ServerSetupDraft draft) => Reserved<ServerSetupDraft>();
    internal static ServerSetupOutcome? ReadOutcome(Guid requestId) => Reserved<ServerSetupOutcome?>();
    internal static Task<string> CheckSqlAsync(string instance, string database) => Task.FromResult(Reserved<string>());
    internal static Task<ServerSetupOutcome?> PrepareAsync(string instance, string database, Guid requestId) =>
        Task.FromResult(Reserved<ServerSetupOutcome?>());
    internal static void OpenAdministrativeAssistant() => Reserved<object>();

    private static T Reserved<T>()
    {
        IntermediateServiceFeature.RequireEnabled();
        throw new NotSupportedException("Este equipo no tiene el asistente del servicio intermedio.");
    }
}
