/*
 * Enrolls a station with a business server in one exchange: a framed request goes out and a framed
 * reply comes back over TLS. EnrollAsync builds a Submit or Recover request around the station's
 * signing request and sends it through ExecuteAsync. When the reply is APPROVED, it decodes the
 * returned certificate and installs it. ExecuteAsync accepts only the trusted authority's server
 * and a local IPv4 address. It also requires a TLS session that negotiated its application
 * protocol, and it applies one deadline to every step.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Authentication;

namespace SELNOLIA.LocalClient;

public static class StationEnrollmentClient
{
    [SupportedOSPlatform("windows")]
    public static async Task<StationEnrollmentReply> EnrollAsync(
        ServerEndpoint endpoint,
        TrustedServerAuthority trusted,
        StationPrivateIdentity identity,
        string stationName,
        string password,
        bool recoverApprovedCertificate,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(trusted);
        // The station key and the trusted authority must belong to the same server id.
        if (identity.ServerId != trusted.Bundle.ServerId)
        {
            throw new UnauthorizedAccessException("Station key belongs to a different business.");
        }
        var csr = identity.OpenOrCreateSigningRequest();
        var request = new StationEnrollmentRequest(
            1,
            recoverApprovedCertificate ? "Recover" : "Submit",
            identity.ServerId,
            identity.StationId,
            stationName,
            Convert.ToBase64String(csr),
            password);
        var reply = await ExecuteAsync(endpoint, trusted, request, cancellation).ConfigureAwait(false);
        if (reply.Code == "APPROVED")
        {
            byte[] certificate;
            try
            {
                certificate = Convert.FromBase64String(reply.Certificate);
            }
            catch (FormatException ex)
            {
                throw new InvalidDataException("Invalid station certificate encoding.", ex);
            }
            // Re-encoding must reproduce the reply text exactly, which rejects forms that
            // FromBase64String accepts but does not produce itself, such as embedded whitespace.
            if (Convert.ToBase64String(certificate) != reply.Certificate)
            {
                throw new InvalidDataException("Noncanonical station certificate encoding.");
            }
            // The certificate is installed only for APPROVED; replies with any other code go back
            // to the caller unchanged.
            identity.InstallCertificate(certificate, trusted);
        }
        return reply;
    }

    public static async Task<StationEnrollmentReply> ExecuteAsync(
        ServerEndpoint endpoint,
        TrustedServerAuthority trusted,
        StationEnrollmentRequest request,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(trusted);
        StationEnrollmentProtocol.Validate(request);
        if (trusted.Bundle.ServerId != request.ServerId)
        {
            throw new UnauthorizedAccessException("Enrollment requires the approved business authority.");
        }
        ServerEndpoint.Parse(endpoint.ToString());
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 30-second limit, linked to the caller's token, covers DNS, connect, handshake and
        // both frames.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        // Takes the first resolved address that LanDiscoveryProtocol.IsLocalAddress accepts; the
        // socket is IPv4 only.
        var address = (await Dns.GetHostAddressesAsync(endpoint.Host, deadline.Token)
            .ConfigureAwait(false)).FirstOrDefault(LanDiscoveryProtocol.IsLocalAddress)
            ?? throw new UnauthorizedAccessException("Enrollment requires a local IPv4 address.");
        using var socket = new TcpClient(AddressFamily.InterNetwork);
        await socket.ConnectAsync(address, endpoint.Port, deadline.Token).ConfigureAwait(false);
        // With leaveInnerStreamOpen false, disposing the TLS stream also closes the network
        // stream.
        using var stream = new SslStream(socket.GetStream(), false);
        using var root = trusted.Bundle.OpenAuthority();
        var protocol = new SslApplicationProtocol("selnolia-enrollment/1");
        // The server chain is built against the root from the trusted bundle. Renegotiation and
        // session resumption are turned off, so every connection does a full handshake.
        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = trusted.TlsName,
            CertificateChainPolicy = StationTlsPolicy.ChainPolicy(root, "1.3.6.1.5.5.7.3.1"),
            ApplicationProtocols = [protocol],
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            EncryptionPolicy = EncryptionPolicy.RequireEncryption,
            AllowRenegotiation = false,
            AllowTlsResume = false
        }, deadline.Token).ConfigureAwait(false);
        // A server that ignores application protocol negotiation ends with a different negotiated
        // value and is rejected here.
        if (!stream.IsAuthenticated || !stream.IsEncrypted || !stream.IsSigned ||
            stream.NegotiatedApplicationProtocol != protocol)
        {
            throw new AuthenticationException("Approved enrollment channel required.");
        }
        // Both the request and the reply are limited to 24 KiB frames.
        await HostFrames.WriteAsync(
            stream, request, 24 * 1024, deadline.Token).ConfigureAwait(false);
        var reply = await HostFrames.ReadAsync<StationEnrollmentReply>(
            stream, 24 * 1024, deadline.Token).ConfigureAwait(false);
        StationEnrollmentProtocol.ValidateReply(reply, request);
        return reply;
    }
}
