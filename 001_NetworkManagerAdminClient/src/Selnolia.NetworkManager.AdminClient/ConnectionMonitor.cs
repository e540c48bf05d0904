namespace Selnolia.NetworkManager.AdminClient;

public sealed record ConnectionUpdate(ConnectionState State,int RetrySeconds,string Detail);

public sealed class ConnectionMonitor
{
    private readonly NetworkAdminClient _client;
    private readonly TimeSpan _refresh;
    public event Action<ConnectionUpdate>? Updated;
    public event Action<AdminSnapshot>? SnapshotReceived;
    public ConnectionMonitor(NetworkAdminClient client,TimeSpan? refresh=null){_client=client;_refresh=refresh??TimeSpan.FromSeconds(15);if(_refresh<TimeSpan.FromSeconds(5)|| _refresh>TimeSpan.FromSeconds(60))throw new ArgumentOutOfRangeException(nameof(refresh),"Refresh must be 5-60 seconds.");}
    public async Task RunAsync(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {
            var result=await _client.ConnectAsync(ct).ConfigureAwait(false);
            if(result.Connected)
            {
                var terminals=await _client.TerminalsAsync(ct).ConfigureAwait(false);
                var audit=await _client.AuditAsync(ct).ConfigureAwait(false);
                SnapshotReceived?.Invoke(new AdminSnapshot(terminals,audit));
                Updated?.Invoke(new ConnectionUpdate(ConnectionState.Connected,0,"Authenticated admin connection active"));
                while(true)
                {
                    var probe=await _client.ConnectAsync(ct).ConfigureAwait(false);
                    if(!probe.Connected)
                        break;
                    var current=await _client.TerminalsAsync(ct).ConfigureAwait(false);
                    var currentAudit=await _client.AuditAsync(ct).ConfigureAwait(false);
                    SnapshotReceived?.Invoke(new AdminSnapshot(current,currentAudit));
                    Updated?.Invoke(new ConnectionUpdate(ConnectionState.Connected,0,"Authenticated admin connection active"));
                    await Task.Delay(_refresh,ct).ConfigureAwait(false);
                }
            }
            int delay=_client.NextRetryDelaySeconds();
            for(int remaining=delay;remaining>0 && !ct.IsCancellationRequested;remaining--)
            {Updated?.Invoke(new ConnectionUpdate(result.State==ConnectionState.Connected?ConnectionState.Lost:result.State,remaining,result.Detail));await Task.Delay(TimeSpan.FromSeconds(1),ct).ConfigureAwait(false);}            if(ct.IsCancellationRequested)break;
        }
    }
}
