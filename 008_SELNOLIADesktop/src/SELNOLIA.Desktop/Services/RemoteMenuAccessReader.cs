using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

// Adapts verified immutable remote permissions to the main menu's local authorization interface.
internal sealed class RemoteMenuAccessReader : IMenuAccessReader
{
    private readonly Func<StationDesktopSnapshot> readSnapshot;
    private readonly RemoteSessionIdentity identity;

    internal RemoteMenuAccessReader(StationDesktopSession session)
        : this(() => session.Snapshot, session.Scope.Identity)
    {
    }

    // Reads the workspace-owned binding; a suspended workspace fails closed.
    internal RemoteMenuAccessReader(RemoteWorkspaceSessionBinding binding)
        : this(() => binding.Snapshot, binding.Scope.Identity)
    {
    }

    internal RemoteMenuAccessReader(
        Func<StationDesktopSnapshot> readSnapshot,
        RemoteSessionIdentity identity)
    {
        this.readSnapshot = readSnapshot ?? throw new ArgumentNullException(nameof(readSnapshot));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    public bool EsAdministradorSistema(int usuarioId)
    {
        if (usuarioId <= 0 || usuarioId != identity.UserId)
            return false;

        // Only the server's administrator flag grants access.
        var snapshot = ReadVerified();
        return snapshot.Profile.IsAdministrator;
    }

    public bool TieneAccesoModulo(int usuarioId, string modulo)
    {
        return TienePermiso(usuarioId, modulo);
    }

    public bool TienePermiso(int usuarioId, string modulo, params string[] accionesPermitidas)
    {
        if (usuarioId <= 0 || usuarioId != identity.UserId || string.IsNullOrWhiteSpace(modulo) || accionesPermitidas is null)
            return false;

        var snapshot = ReadVerified();
        return snapshot.Permissions.Any(grant =>
            (EqualsName(grant.Module, modulo) || grant.Module == "*") &&
            (accionesPermitidas.Length == 0 ||
             grant.Action == "*" ||
             // Administration grants every action of its module.
             EqualsName(grant.Action, "Administrar") ||
             accionesPermitidas.Any(action => EqualsName(grant.Action, action))));
    }

    // Re-verifies each read so a remote session torn down after launch denies every check.
    private StationDesktopSnapshot ReadVerified()
    {
        var snapshot = readSnapshot();
        snapshot.Profile.Validate(identity);
        return snapshot;
    }

    private static bool EqualsName(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
