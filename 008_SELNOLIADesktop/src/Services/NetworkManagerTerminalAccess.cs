/*
 * Confirms that the server still has the id saved in the profile and that it accepts one of the
 * profile's secrets. The saved profile is updated to match the secret that worked. Either failure
 * ends in an unauthorized exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Selnolia.AutoNet.Agent;

namespace SELNOLIA.Desktop.Services;

internal sealed class TerminalAccessDeniedException : UnauthorizedAccessException
{
    internal TerminalAccessDeniedException()
        : base("Esta computadora no tiene autorizacion para acceder al servidor.")
    {
    }
}

internal sealed class TerminalApprovalPendingException : UnauthorizedAccessException
{
    internal TerminalApprovalPendingException()
        : base("La solicitud sigue pendiente de aprobacion administrativa.")
    {
    }
}

internal static class NetworkManagerTerminalAccess
{
    internal static async Task<AgentProfile> VerifyAsync(
        AgentProfile profile,
        CancellationToken ct,
        string? profilePath = null)
    {
        using var agent = new AgentRuntime(profile.ServerOrigin);
        var server = await agent.GetHealthAsync(ct);
        // The health check must return a GUID equal to the profile's saved server id before any
        // secret is sent.
        if (!Guid.TryParse(server.ServerId, out var id)
            || !Guid.TryParse(profile.ServerId, out var saved)
            || id != saved)
        {
            throw new UnauthorizedAccessException("No se pudo verificar al servidor seleccionado.");
        }
        // The device token is tried first, then the recovery secret, each placed in DeviceToken. A
        // secret that is rejected or not approved moves on to the next one.
        foreach (var secret in new[] { profile.DeviceToken, profile.RecoverySecret })
        {
            if (string.IsNullOrEmpty(secret)) continue;
            try
            {
                profile = profile with { DeviceToken = secret };
                if (!await agent.IsApprovedAsync(profile, ct)) continue;
                // The stored copy drops the recovery secret, but the returned profile still
                // carries it.
                AgentProfileStore.Save(profile with { RecoverySecret = null }, profilePath);
                return profile;
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        // Reached when no secret is present or none is approved.
        throw new TerminalAccessDeniedException();
    }
}
