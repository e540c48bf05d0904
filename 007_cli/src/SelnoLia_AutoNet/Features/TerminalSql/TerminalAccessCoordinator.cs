/*
 * Serialises approve and revoke changes through one semaphore, so SQL login changes and registry
 * updates from concurrent calls do not interleave. A revoke updates the registry first and
 * disables the SQL login only if that update succeeded and a stored credential exists. An approve
 * accepts only Pending or Revoked devices. If a credential exists, it rotates the password while
 * the login is disabled, saves the new credential, then enables the login; otherwise it creates an
 * account. The registry is marked approved last.
 */
using SELNOLIA.AutoNet.Server;
using SELNOLIA.Data.Networking;

/// <summary>Keeps each terminal's SQL login in step with its pairing approval: created or re-enabled with a new password on approve, disabled on revoke.</summary>
public sealed class TerminalAccessCoordinator(PairingRegistry registry, TerminalSqlAccounts accounts, TerminalCredentialStore store)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<PairingRegistry.ChangeResult> ChangeAsync(string id, bool approve, string reason, string actor, CancellationToken cancellationToken)
    {
        // A non-Guid id returns NotFound without waiting on the gate.
        if (!Guid.TryParse(id, out var terminalId)) return PairingRegistry.ChangeResult.NotFound;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Ids are compared as Guid values, so "N" and "D" forms of the same id match.
            var device = registry.List().FirstOrDefault(d => Guid.Parse(d.DeviceId) == terminalId);
            if (device is null) return PairingRegistry.ChangeResult.NotFound;
            if (!approve)
            {
                var revoked = registry.Change(id, false, reason, actor);
                if (revoked == PairingRegistry.ChangeResult.Updated && store.Exists(terminalId))
                    await accounts.RevokeAsync(Account(store.Load(terminalId)), cancellationToken);
                return revoked;
            }
            // An already Approved device, or any other status, yields Conflict with no SQL or
            // store changes.
            if (device.Status is not ("Pending" or "Revoked")) return PairingRegistry.ChangeResult.Conflict;
            if (store.Exists(terminalId))
            {
                var known = store.Load(terminalId);
                // For a revoked device, the registry receives the password stored before rotation
                // replaces it.
                if (device.Status == "Revoked") registry.PrepareLegacyRecovery(id, known.Password);
                var rotated = await accounts.RotateDisabledAsync(Account(known), cancellationToken);
                // The rotated credential is saved before the login is enabled, so a usable login
                // always has its current password on disk.
                store.Save(Stored(rotated));
                await accounts.EnableKnownAsync(rotated.Account, cancellationToken);
            }
            else store.Save(Stored(await accounts.CreateAsync(terminalId, cancellationToken)));
            // Because this runs last, an exception in any SQL or store step leaves the registry
            // status unchanged.
            return registry.Change(id, true, reason, actor);
        }
        finally { _gate.Release(); }
    }

    private static TerminalSqlAccount Account(StoredTerminalCredential known) => new(known.ServerId, known.TerminalId, known.Database, known.Sid);

    private static StoredTerminalCredential Stored(TerminalSqlCredential credential) => new(credential.Account.ServerId,
        credential.Account.TerminalId, credential.Account.Database, credential.Account.LoginName, credential.Account.Sid, credential.Password);
}
