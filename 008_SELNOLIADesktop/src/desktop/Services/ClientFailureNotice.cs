/*
 * Capture returns true only in client installation mode, and only for a
 * TerminalAccessDeniedException or for a SqlException that a fresh NetworkManagerTerminalAccess
 * check confirms as a denial. A confirmed denial clears AppStateService.OperationsAuthorized and
 * stores the code. Take reports each stored code once by removing it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Selnolia.AutoNet.Agent;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Conserva la huella de un intento denegado (hasta 64) y autoriza el
/// mensaje navegando, sin depender del texto ni del idioma del servidor.
/// </summary>
internal static class ClientFailureNotice
{
    /// <summary>
    /// Used as a concurrent set; the byte value carries nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> denied = new();

    internal static bool Take(string code) => denied.TryRemove(code, out _);

    internal static bool Capture(string code, Exception error)
    {
        if (InstallationModeService.ReadInstalled() != InstallationMode.Client ||
            (error is not SqlException && error is not TerminalAccessDeniedException))
        {
            return false;
        }

        bool authority = error is TerminalAccessDeniedException;
        if (!authority)
        {
            try
            {
                // Runs the async check on the thread pool and blocks on it. A missing profile, or
                // any error such as the 3-second cancellation, counts as not denied.
                authority = Task.Run(async () =>
                {
                    var profile = AgentProfileStore.Load();
                    if (profile is null)
                    {
                        return false;
                    }

                    using var timeout = new CancellationTokenSource(
                        TimeSpan.FromSeconds(3));
                    try
                    {
                        await NetworkManagerTerminalAccess
                            .VerifyAsync(profile, timeout.Token);
                        return false;
                    }
                    catch (TerminalAccessDeniedException)
                    {
                        return true;
                    }
                }).GetAwaiter().GetResult();
            }
            catch
            {
                return false;
            }
        }

        if (authority)
        {
            AppStateService.OperationsAuthorized = false;
            // Past this cap a denial still clears authorization and returns true, but Take will
            // not find its code.
            if (denied.Count < 64) // tope fijo, sin crecimiento sin límite
            {
                denied.TryAdd(code, 0);
            }
        }

        return authority;
    }
}
