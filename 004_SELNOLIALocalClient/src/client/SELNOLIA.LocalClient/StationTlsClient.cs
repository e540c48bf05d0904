/*
 * Opens a mutually authenticated TLS connection from a station to a LAN server and carries one
 * request and reply frame at a time over it. ConnectAsync resolves the host, keeps a local IPv4
 * address, presents the station certificate and trusts only the approved server authority.
 * SendAsync serializes callers and closes the connection on any failure. The shared chain policy
 * is also used for station certificate checks, and the scope record ties a workspace to one
 * server, station and account.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SELNOLIA.LocalClient;
public sealed class StationTlsClient:IDisposable {
    /// <summary>
    /// The one-slot semaphore lets only one request and reply exchange use the stream at a time.
    /// disposed is set once by Dispose.
    /// </summary>
    private readonly TcpClient socket;private readonly SslStream stream;private bool disposed; private readonly SemaphoreSlim requests=new(1,1);
    private StationTlsClient(TcpClient socket,SslStream stream){this.socket=socket;this.stream=stream;}
    public static async Task<StationTlsClient> ConnectAsync(ServerEndpoint endpoint,TrustedServerAuthority trusted,X509Certificate2 stationCertificate,CancellationToken cancellation){
        ArgumentNullException.ThrowIfNull(trusted);ArgumentNullException.ThrowIfNull(stationCertificate);
        if(!stationCertificate.HasPrivateKey)throw new UnauthorizedAccessException("Station private key required.");
        ServerEndpoint.Parse(endpoint.ToString());
        // One 20-second budget covers DNS, connect and handshake together, and it also ends early
        // if the caller cancels.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);deadline.CancelAfter(TimeSpan.FromSeconds(20));
        // Only the first resolved address accepted by LanDiscoveryProtocol.IsLocalAddress is used.
        // If none is accepted, the connection is refused.
        var address=(await Dns.GetHostAddressesAsync(endpoint.Host,deadline.Token).ConfigureAwait(false)).FirstOrDefault(LanDiscoveryProtocol.IsLocalAddress)??throw new UnauthorizedAccessException("Station connection requires a local IPv4 address.");
        var socket=new TcpClient(AddressFamily.InterNetwork);SslStream? stream=null;try{
            await socket.ConnectAsync(address,endpoint.Port,deadline.Token).ConfigureAwait(false);stream=new SslStream(socket.GetStream(),false);
            using var root=trusted.Bundle.OpenAuthority();
            // The server must chain to the pinned authority under the server-authentication
            // purpose and match the TLS name. With renegotiation and resumption disabled, every
            // connection performs a full handshake that includes the client certificate.
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost=trusted.TlsName,ClientCertificates=new X509CertificateCollection{stationCertificate},
                CertificateChainPolicy=StationTlsPolicy.ChainPolicy(root,"1.3.6.1.5.5.7.3.1"),
                EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,EncryptionPolicy=EncryptionPolicy.RequireEncryption,AllowRenegotiation=false,AllowTlsResume=false},deadline.Token).ConfigureAwait(false);
            // Re-checks after the handshake that both sides authenticated and that the channel is
            // encrypted and signed.
            if(!stream.IsAuthenticated || !stream.IsMutuallyAuthenticated || !stream.IsEncrypted || !stream.IsSigned)throw new AuthenticationException("Authenticated encrypted station channel required.");
            return new StationTlsClient(socket,stream);
        }catch{stream?.Dispose();socket.Dispose();throw;}
    }
    /// <summary>
    /// Each exchange has its own 30-second deadline, which includes waiting for the lock. Requests
    /// are capped at 16384 bytes and replies at 2097152. Any exception disposes the client, because
    /// the stream position after a partial frame is unknown. A reply carrying an inventory change
    /// is accepted only for an InventoryChange request.
    /// </summary>
    public async Task<HostReply> SendAsync(HostRequest request,CancellationToken cancellation){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);deadline.CancelAfter(TimeSpan.FromSeconds(30));await requests.WaitAsync(deadline.Token).ConfigureAwait(false);try{ObjectDisposedException.ThrowIf(disposed,this);await HostFrames.WriteAsync(stream,request,16384,deadline.Token).ConfigureAwait(false);var response=await HostFrames.ReadAsync<HostReply>(stream,2097152,deadline.Token).ConfigureAwait(false);if(response.InventoryChange is not null && request.Operation!="InventoryChange")throw new InvalidDataException("Unexpected inventory change response.");return response;}catch{Dispose();throw;}finally{requests.Release();}}
    /// <summary>
    /// Can be called more than once. The semaphore stays usable, so a waiting SendAsync still
    /// acquires it and then fails the disposed check.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;stream.Dispose();socket.Dispose();}
}
public static class StationTlsPolicy {
    /// <summary>
    /// Trusts only the given authority as root, skips revocation checks and certificate downloads,
    /// and requires the chain to carry the given application-policy OID.
    /// </summary>
    public static X509ChainPolicy ChainPolicy(X509Certificate2 publicAuthority,string applicationOid) => new() {
        TrustMode=X509ChainTrustMode.CustomRootTrust,RevocationMode=X509RevocationMode.NoCheck,VerificationFlags=X509VerificationFlags.NoFlag,DisableCertificateDownloads=true,
        CustomTrustStore={publicAuthority},ApplicationPolicy={new System.Security.Cryptography.Oid(applicationOid)}};
}
public sealed record StationWorkspaceScope(Guid ServerId,Guid StationId,RemoteSessionIdentity Identity,string? BusinessScope=null) {
    public StationWorkspaceScope(StationBusinessClient client):this(Capture(client)){}
    public static StationWorkspaceScope Capture(StationBusinessClient client){
        // Requires a server id, a station id and an identity whose user, company and branch ids
        // are all positive.
        if(client.ServerId is not {} server||client.StationId is not {} station||client.Identity is not {UserId:>0,CompanyId:>0,BranchId:>0} identity)
            throw new UnauthorizedAccessException("Authenticated workspace scope required.");
        return new StationWorkspaceScope(server,station,identity);
    }
    /// <summary>
    /// Compares the two scopes by record value equality across all members.
    /// </summary>
    public void RequireMatch(StationWorkspaceScope other){if(this!=other)throw new UnauthorizedAccessException("Workspace belongs to another station, account or scope.");}
    /// <summary>
    /// Captures the client's current scope and compares it with this one, returning the same client
    /// when they match. A null client is refused.
    /// </summary>
    public StationBusinessClient RequireMatch(StationBusinessClient? client){RequireMatch(Capture(client??throw new UnauthorizedAccessException("Workspace is not authenticated.")));return client;}
}
