/*
 * Serves fixed JSON over TLS on a free loopback port for the network tests. The certificate is
 * created once per process through a Lazy and added to the current user's Root store, and it is
 * removed there at process exit. Each accepted connection runs on its own task. It completes the
 * handshake, reads up to the blank line that ends the headers, passes the method and path to
 * Respond, and writes one response before closing.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Selnolia.Tests.NetworkManager;

/// <summary>Test HTTPS listener on 127.0.0.1 with a self-signed localhost certificate, trusted in the
/// current user's Root store while it lives. Answers each request with Respond("GET /path").</summary>
public sealed class LoopbackHttps : IDisposable
{
    /// <summary>
    /// Port 0 asks the OS for a free port; Origin reads the assigned port back after Start.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    static readonly Lazy<X509Certificate2> Certificate = new(CreateTrusted);
    public static X509Certificate2 TrustedCertificate => Certificate.Value;
    /// <summary>
    /// Respond is read when each request arrives, so tests can assign it after construction; the
    /// default answers 404 with an empty object.
    /// </summary>
    public Func<string, (int Status, string Json)> Respond = _ => (404, "{}");
    public string Origin => $"https://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    public LoopbackHttps()
    {
        // Forces the certificate to be created and trusted before the listener accepts anything.
        _ = Certificate.Value;
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>One certificate per test run, trusted until the process exits (.NET rereads the store within seconds).</summary>
    static X509Certificate2 CreateTrusted()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        // Marks the key for TLS server authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(2));
        // Going through PFX gives a certificate that carries the private key for the server
        // handshake.
        var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var publicPart = X509CertificateLoader.LoadCertificate(cert.RawData);
        // Only the public part goes into the Root store, and the ProcessExit handler removes that
        // same certificate.
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(publicPart); }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser); root.Open(OpenFlags.ReadWrite); root.Remove(publicPart); };
        using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
        // Retries chain building up to 50 times, 200 ms apart (about ten seconds), until the new
        // root is seen; the certificate is returned either way.
        for (var tries = 0; !chain.Build(cert) && tries < 50; tries++) Thread.Sleep(200);
        return cert;
    }

    async Task ServeAsync()
    {
        while (true)
        {
            TcpClient tcp;
            // Stop in Dispose makes the pending accept throw, and either exception ends the loop.
            try { tcp = await _listener.AcceptTcpClientAsync(); } catch (ObjectDisposedException) { return; } catch (SocketException) { return; }
            _ = Task.Run(async () =>
            {
                using (tcp)
                using (var ssl = new SslStream(tcp.GetStream()))
                {
                    await ssl.AuthenticateAsServerAsync(Certificate.Value);
                    var head = new StringBuilder();
                    var buffer = new byte[4096];
                    // Reads until the header terminator appears or the stream ends; any request
                    // body is left unread.
                    for (int n; !head.ToString().Contains("\r\n\r\n") && (n = await ssl.ReadAsync(buffer)) > 0;) head.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    var line = head.ToString().Split(' ');
                    // The first two space-separated tokens are the method and path, giving keys
                    // such as GET /api/autonet/health.
                    var (status, json) = Respond(line[0] + " " + line[1]);
                    var body = Encoding.UTF8.GetBytes(json);
                    // Content-Length and Connection: close tell the client where the reply ends;
                    // the connection closes when the using block exits.
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await ssl.WriteAsync(body);
                }
            });
        }
    }

    /// <summary>
    /// Stopping the listener ends the accept loop; the trusted certificate stays in place until the
    /// process exits.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
