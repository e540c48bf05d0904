/*
 * Keeps a cached snapshot of the server's license status and turns it into a display model.
 * RefreshAsync asks the server through the agent and stores the answer together with a local
 * timestamp. Read accepts that answer only for a short, monotonic-clock window. Until a refresh
 * has run, Read reports that the license has not been checked.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Selnolia.AutoNet.Agent;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

internal sealed class ServerLicenseRequiredException : System.IO.IOException
{
    internal ServerLicenseRequiredException()
        : base("El Servidor requiere una licencia vigente con cupos disponibles. Contacte al administrador.")
    {
    }
}

internal static class NetworkClientLicense
{
    /// <summary>
    /// Received holds a Stopwatch timestamp, not a wall-clock time, so changes to the system clock
    /// do not affect the age.
    /// </summary>
    private sealed record Sample(ServerLicenseStatus License, long Received);
    private static Sample? current;

    internal static async Task RefreshAsync(AgentProfile profile, CancellationToken ct)
    {
        using var agent = new AgentRuntime(profile.ServerOrigin);
        // The timestamp is taken before the request is sent. The age therefore also counts the
        // time spent waiting for the reply.
        var requested = Stopwatch.GetTimestamp();
        var license = await agent.GetLicenseAsync(profile, ct).ConfigureAwait(false);
        current = new Sample(license, requested);
    }

    internal static EstadoLicenciaModel Read()
    {
        // Reads the shared snapshot once, so the checks below all use the same sample.
        var sample = Volatile.Read(ref current);
        if (sample is null)
        {
            return new EstadoLicenciaModel { Mensaje = "No se ha verificado la licencia del Servidor.", Tipo = "Licencia del Servidor" };
        }
        var elapsed = Stopwatch.GetElapsedTime(sample.Received);
        // The sample counts only while it is under 30 seconds old. It must also be younger than
        // the time the server said remained. With ServerTime 10:00:00 and ValidUntil 10:00:20, it
        // stays valid for only 20 seconds.
        var stable = elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromSeconds(30)
            && elapsed < sample.License.ValidUntil - sample.License.ServerTime;
        // DiasRestantes subtracts the elapsed time and rounds up. A remaining 2.5 days minus a few
        // seconds shows 3, and the value never goes below 0.
        return new EstadoLicenciaModel
        {
            EsValida = stable,
            Tipo = "Licencia del Servidor",
            FechaInicio = sample.License.ValidFrom.LocalDateTime,
            FechaExpiracion = sample.License.ValidUntil.LocalDateTime,
            DiasRestantes = stable ? Math.Max(0, (int)Math.Ceiling((sample.License.ValidUntil - sample.License.ServerTime - elapsed).TotalDays)) : 0,
            Mensaje = stable ? "Cliente autorizado por la licencia del Servidor." : "Debe verificar la licencia vigente del Servidor.",
        };
    }
}
