/*
 * Links this workstation to a business server and then returns a terminal connection string. The
 * server's identity is checked first, then the locally stored profile is loaded. Without a
 * profile, a pairing request creates and saves one holding a claim secret. The claim secret is
 * exchanged for a device token once an administrator approves. After verification, the claim is
 * confirmed and the secret cleared. Every profile change is saved before the next network step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Selnolia.AutoNet.Agent;

namespace SELNOLIA.Desktop.Services;

internal static class NetworkManagerClientEnrollment
{
    /// <summary>
    /// Calls ConnectAsync every two seconds until it returns a connection string. Errors and
    /// cancellation end the loop by throwing. Because it passes an empty pairing password, a
    /// missing profile fails the length check on the first pass.
    /// </summary>
    internal static async Task<string?> WaitForApprovalAsync(
        string origin,
        Guid? expectedServer,
        CancellationToken ct,
        string? isolatedProfile = null)
    {
        while (true)
        {
            var connection = await ConnectAsync(
                origin,
                string.Empty,
                expectedServer,
                ct,
                isolatedProfile);
            if (connection is not null)
            {
                return connection;
            }
            await Task.Delay(2_000, ct);
        }
    }

    internal static async Task<string?> ConnectAsync(
        string origin,
        string pairingPassword,
        Guid? expectedServer,
        CancellationToken cancellationToken,
        string? isolatedProfile = null)
    {
        if (!AgentRuntime.ValidOrigin(origin))
        {
            throw new ArgumentException("Indique el servidor HTTPS del negocio.");
        }
        var agent = new AgentRuntime(origin);
        try
        {
            // The server id from the health check must be a non-empty GUID. It must also equal
            // expectedServer when one is given.
            var health = await agent.GetHealthAsync(cancellationToken);
            if (
                !Guid.TryParse(health.ServerId, out var server)
                || server == Guid.Empty
                || (expectedServer is { } expected && expected != server)
            )
            {
                throw new UnauthorizedAccessException("La identidad del servidor no coincide.");
            }
            // An existing profile is never overwritten. Its server id and origin must both match
            // this server.
            var profile = AgentProfileStore.Load(isolatedProfile);
            if (profile is not null)
            {
                if (!Guid.TryParse(profile.ServerId, out var saved)
                    || saved != server
                    || new Uri($"{profile.ServerOrigin.TrimEnd('/')}/") != new Uri($"{origin.TrimEnd('/')}/"))
                {
                    throw new UnauthorizedAccessException("Esta estacion ya esta vinculada a otro servidor. No se reemplazo el perfil.");
                }
            }
            else
            {
                // The pairing password is only needed, and only checked, when no profile exists
                // yet. It must be 12 to 256 characters long.
                if (pairingPassword.Length is < 12 or > 256)
                {
                    throw new ArgumentException("Indique la contrasena de vinculacion del Servidor.");
                }
                // A fresh installation must not carry identity or secrets from
                // a previously copied profile. The server owns the pairing state.
                var device = Guid.NewGuid().ToString("D");
                // A new random device id is sent with the machine name. The reply must echo that
                // id, report Pending and include a claim secret.
                var pair = await agent.RequestAsync(
                    new PairRequest(device, Environment.MachineName, pairingPassword),
                    cancellationToken);
                if (
                    pair.Status != "Pending"
                    || pair.DeviceId != device
                    || string.IsNullOrEmpty(pair.ClaimSecret)
                )
                {
                    throw new UnauthorizedAccessException("No se confirmo la solicitud de vinculacion.");
                }

                profile = new AgentProfile(
                    1,
                    server.ToString("D"),
                    origin,
                    device,
                    Environment.MachineName,
                    pair.ClaimSecret,
                    null,
                    null);
                // Saving right away lets a later attempt, such as the polling loop, resume the
                // claim with the same device id and secret.
                AgentProfileStore.Save(profile, isolatedProfile);
            }
            if (string.IsNullOrEmpty(profile.DeviceToken))
            {
                if (string.IsNullOrEmpty(profile.ClaimSecret))
                {
                    throw new UnauthorizedAccessException("La vinculacion requiere revision administrativa.");
                }
                // Pending returns null so the caller can wait and retry. Revoked throws the
                // terminal-denied exception. Any other status without a token is refused.
                var claim = await agent.ClaimAsync(profile, cancellationToken);
                if (claim.Status == "Pending")
                {
                    return null;
                }
                if (claim.Status == "Revoked")
                {
                    throw new TerminalAccessDeniedException();
                }
                if (claim.Status != "Approved" || string.IsNullOrEmpty(claim.Token))
                {
                    throw new UnauthorizedAccessException("La terminal no esta aprobada.");
                }
                // An existing recovery secret is kept; otherwise the claim secret becomes the
                // recovery secret. This leaves verification with a second credential to try.
                profile = profile with { DeviceToken = claim.Token, RecoverySecret = profile.RecoverySecret ?? profile.ClaimSecret };
                AgentProfileStore.Save(profile, isolatedProfile);
            }
            profile = await NetworkManagerTerminalAccess.VerifyAsync(
                profile,
                cancellationToken,
                isolatedProfile);
            // Once verification succeeds, the claim is confirmed with the server. The claim secret
            // is then removed from the stored profile, so this step happens once.
            if (!string.IsNullOrEmpty(profile.ClaimSecret))
            {
                await agent.ConfirmAsync(profile, cancellationToken);
                profile = profile with { ClaimSecret = null };
                AgentProfileStore.Save(profile, isolatedProfile);
            }
            return await NetworkManagerClientAccess.GetConnectionAsync(
                profile,
                cancellationToken,
                isolatedProfile);
        }
        finally
        {
            agent?.Dispose();
        }
    }
}
