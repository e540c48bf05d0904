/*
 * Tests ConnectionMonitor, which polls a NetworkAdminClient and raises Updated with a connection
 * state and SnapshotReceived with admin data. RunUntilFirstUpdate starts the monitor, waits for
 * the first update, cancels the run and returns what it saw. A key the server accepts gives Online
 * with a snapshot, while 401 and 503 map to AuthenticationFailed and Reconnecting.
 */
using Selnolia.NetworkManager.AdminClient;
using Xunit;

namespace Selnolia.Tests.NetworkManager;

public class ConnectionMonitorTests
{
    const string Terminal = """[{"terminalId":"6f1c2a47-3c5e-4b8e-9d2a-1f0e5b7c9a11","deviceName":"CAJA-01","status":"approved","lastSeenUtc":"2026-12-10T18:00:00+00:00"}]""";

    [Fact]
    public async Task Online_with_snapshot_when_the_server_accepts_the_key()
    {
        using var server = new LoopbackHttps();
        // Paths containing /terminals or /audit get JSON arrays, and any other path gets an empty
        // object.
        server.Respond = request => (200, request.Contains("/terminals") ? Terminal : request.Contains("/audit") ? "[]" : "{}");
        var (update, snapshot) = await RunUntilFirstUpdate(server);
        Assert.Equal(ConnectionState.Online, update.State);
        Assert.Single(snapshot!.Terminals);
    }

    [Theory]
    [InlineData(401, ConnectionState.AuthenticationFailed)]
    [InlineData(503, ConnectionState.Reconnecting)]
    public async Task Failed_ping_reports_state_and_retry_countdown(int status, ConnectionState expected)
    {
        using var server = new LoopbackHttps();
        server.Respond = _ => (status, "{}");
        var (update, snapshot) = await RunUntilFirstUpdate(server);
        // Both failures expect a 2-second retry countdown on the first update and no snapshot.
        Assert.Equal((expected, 2), (update.State, update.RetrySeconds));
        Assert.Null(snapshot);
    }

    static async Task<(ConnectionUpdate, AdminSnapshot?)> RunUntilFirstUpdate(LoopbackHttps server)
    {
        using var client = new NetworkAdminClient(new Uri(server.Origin), "clave-administrativa-de-prueba");
        var monitor = new ConnectionMonitor(client);
        var first = new TaskCompletionSource<ConnectionUpdate>();
        AdminSnapshot? snapshot = null;
        // ??= keeps only the first snapshot, and TrySetResult ignores every update after the
        // first.
        monitor.SnapshotReceived += s => snapshot ??= s;
        monitor.Updated += u => first.TrySetResult(u);
        using var stop = new CancellationTokenSource();
        var run = monitor.RunAsync(stop.Token);
        // The 20-second timeout keeps a monitor that never reports from hanging the test.
        var update = await first.Task.WaitAsync(TimeSpan.FromSeconds(20));
        stop.Cancel();
        // Cancelling must end the run with an OperationCanceledException, so no polling loop
        // outlives the test.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        return (update, snapshot);
    }
}
