/*
 * Keeps an admin connection under watch. RunAsync pings through ConnectAsync, and on success
 * fetches terminals and audit entries, raises SnapshotReceived and then Updated, and repeats every
 * refresh interval until a ping fails. After a failure it counts down a retry delay that grows
 * with the consecutive-failure count in _failures, raising Updated once per second, then tries
 * again. Fetch errors are not caught here, and cancelling ct can end the loop with a
 * TaskCanceledException rather than a normal return.
 */
using System.Net;

namespace Selnolia.NetworkManager.AdminClient;

public sealed record ConnectionUpdate(ConnectionState State,int RetrySeconds,string Detail);

public sealed class ConnectionMonitor
{
    private readonly NetworkAdminClient _client;
    private readonly TimeSpan _refresh;
    public event Action<ConnectionUpdate>? Updated;
    public event Action<AdminSnapshot>? SnapshotReceived;
    /// <summary>
    /// Refresh defaults to 15 seconds, and any value outside 5 to 60 seconds inclusive throws.
    /// </summary>
    public ConnectionMonitor(NetworkAdminClient client,TimeSpan? refresh=null){_client=client;_refresh=refresh??TimeSpan.FromSeconds(15);if(_refresh<TimeSpan.FromSeconds(5)|| _refresh>TimeSpan.FromSeconds(60))throw new ArgumentOutOfRangeException(nameof(refresh),"Refresh must be 5-60 seconds.");}
    /// <summary>
    /// Counts consecutive failed pings; any successful ping resets it to 0, and it is read only to
    /// size the retry delay.
    /// </summary>
    private int _failures;
    private sealed record ProbeResult(bool Connected,ConnectionState State,string Detail);
    /// <summary>
    /// A 401 or 403 is reported as AuthenticationFailed, and other HTTP errors or timeouts not
    /// caused by ct as Reconnecting; both count as a failure, and any other exception propagates.
    /// </summary>
    private async Task<ProbeResult> ConnectAsync(CancellationToken ct)
    {
        try{await _client.PingAsync(ct).ConfigureAwait(false);_failures=0;return new(true,ConnectionState.Online,"Authenticated admin connection active");}
        catch(HttpRequestException ex) when(ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden){_failures++;return new(false,ConnectionState.AuthenticationFailed,ex.Message);}
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested){_failures++;return new(false,ConnectionState.Reconnecting,ex.Message);}
    }
    /// <summary>Retry delay doubling per consecutive failure: 2, 4 … 60 seconds.</summary>
    private int NextRetryDelaySeconds()=>Math.Min(60,1<<Math.Min(_failures,6));
    public async Task RunAsync(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {
            var result=await ConnectAsync(ct).ConfigureAwait(false);
            if(result.Connected)
            {
                var terminals=await _client.GetTerminalsAsync(ct).ConfigureAwait(false);
                var audit=await _client.GetAuditAsync(ct).ConfigureAwait(false);
                SnapshotReceived?.Invoke(new AdminSnapshot(terminals,audit));
                Updated?.Invoke(new ConnectionUpdate(ConnectionState.Online,0,"Authenticated admin connection active"));
                // Stays here while each probe succeeds; the first failed probe breaks out to the
                // retry countdown with _failures at 1 or more.
                while(true)
                {
                    var probe=await ConnectAsync(ct).ConfigureAwait(false);
                    if(!probe.Connected)
                        break;
                    var current=await _client.GetTerminalsAsync(ct).ConfigureAwait(false);
                    var currentAudit=await _client.GetAuditAsync(ct).ConfigureAwait(false);
                    SnapshotReceived?.Invoke(new AdminSnapshot(current,currentAudit));
                    Updated?.Invoke(new ConnectionUpdate(ConnectionState.Online,0,"Authenticated admin connection active"));
                    await Task.Delay(_refresh,ct).ConfigureAwait(false);
                }
            }
            // For example, three straight failures give 1<<3 = 8 seconds, and from six failures
            // on, 64 is capped to 60.
            int delay=NextRetryDelaySeconds();
            // Counts down from delay to 1 with one Updated per second; an Online result, reached
            // when a later probe failed, is reported as Reconnecting with the first result's
            // detail.
            for(int remaining=delay;remaining>0 && !ct.IsCancellationRequested;remaining--)
            {Updated?.Invoke(new ConnectionUpdate(result.State==ConnectionState.Online?ConnectionState.Reconnecting:result.State,remaining,result.Detail));await Task.Delay(TimeSpan.FromSeconds(1),ct).ConfigureAwait(false);}            if(ct.IsCancellationRequested)break;
        }
    }
}
