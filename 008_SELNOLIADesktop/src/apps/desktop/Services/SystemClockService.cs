/*
 * Provides the time the desktop shows as authoritative. The remote reader takes the server time
 * sample carried in the session profile. It advances that sample by the monotonic time elapsed
 * since the profile arrived, so changing the local wall clock does not shift the displayed time.
 */
using System.IO;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Obtiene la hora autoritativa del sistema desde una fuente configurable.
/// </summary>
internal interface ISystemClockReader
{
    SystemClockSnapshot ObtenerHora();
    /// <summary>
    /// Default implementation; the server-backed reader overrides it to true.
    /// </summary>
    bool IsRemote => false;
}

/// <summary>
/// Proyecta la muestra del paquete revalidado del servidor.
/// </summary>
internal sealed class RemoteSystemClockReader : ISystemClockReader
{
    private readonly Func<StationDesktopSnapshot> readSnapshot;
    private readonly RemoteSessionIdentity identity;
    private readonly TimeProvider clock;
    public bool IsRemote => true;

    internal RemoteSystemClockReader(StationDesktopSession session) : this(() => session.Snapshot,
        session.Scope.Identity, TimeProvider.System) { }
    /// <summary>
    /// Both convenience constructors re-read the snapshot on every call but capture the scope
    /// identity only once, at construction.
    /// </summary>
    internal RemoteSystemClockReader(RemoteWorkspaceSessionBinding binding) : this(() => binding.Snapshot,
        binding.Scope.Identity, TimeProvider.System) { }

    internal RemoteSystemClockReader(Func<StationDesktopSnapshot> readSnapshot,
        RemoteSessionIdentity identity, TimeProvider clock)
    {
        this.readSnapshot = readSnapshot ?? throw new ArgumentNullException(nameof(readSnapshot));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public SystemClockSnapshot ObtenerHora()
    {
        var snapshot = readSnapshot();
        snapshot.Profile.Validate(identity);
        if (snapshot.Profile.ServerTime is not { } serverTime)
            throw new InvalidDataException("Server clock sample unavailable.");
        long current = clock.GetTimestamp();
        // A current timestamp earlier than the receipt mark means no elapsed time can be computed
        // from the two values.
        if (current < snapshot.ProfileReceivedAt)
            throw new InvalidOperationException("Monotonic display clock unavailable.");
        TimeSpan elapsed = clock.GetElapsedTime(snapshot.ProfileReceivedAt, current);
        // Example: a sample of 10:00:00 received 90 seconds ago yields 10:01:30. The DateTime
        // property drops the sample's UTC offset.
        return new(serverTime.Add(elapsed).DateTime, "Servidor");
    }
}
