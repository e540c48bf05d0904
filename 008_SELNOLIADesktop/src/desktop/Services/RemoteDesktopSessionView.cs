/*
 * Provides the signed-in user's id and display name. The local view reads them from
 * SessionService. The remote view reads the latest station snapshot on every access and passes its
 * profile through Validate, using the identity captured when the view was built.
 */
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

internal sealed class LocalDesktopSessionView : IDesktopSessionView
{
    public int UserId => SessionService.UsuarioId;

    public string DisplayName => SessionService.NombreCompleto;
}

internal sealed class RemoteDesktopSessionView : IDesktopSessionView
{
    private readonly Func<StationDesktopSnapshot> readSnapshot;
    private readonly RemoteSessionIdentity identity;

    internal RemoteDesktopSessionView(StationDesktopSession session) :
        this(() => session.Snapshot, session.Scope.Identity)
    {
    }

    internal RemoteDesktopSessionView(
        RemoteWorkspaceSessionBinding binding) :
        this(() => binding.Snapshot, binding.Scope.Identity)
    {
    }

    internal RemoteDesktopSessionView(
        Func<StationDesktopSnapshot> readSnapshot,
        RemoteSessionIdentity identity)
    {
        this.readSnapshot = readSnapshot ??
            throw new ArgumentNullException(nameof(readSnapshot));
        this.identity = identity ??
            throw new ArgumentNullException(nameof(identity));
    }

    /// <summary>
    /// Each property fetches its own snapshot, so UserId and DisplayName may come from two
    /// different snapshots.
    /// </summary>
    public int UserId => ReadProfile().Identity.UserId;

    public string DisplayName => ReadProfile().DisplayName;

    private RemoteDesktopProfile ReadProfile()
    {
        var profile = readSnapshot().Profile;
        profile.Validate(identity);
        return profile;
    }
}
