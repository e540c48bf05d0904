using System.Globalization;
using System.IO;
using System.Runtime.Versioning;

namespace SELNOLIA.LocalClient;

/// <summary>Local server address "host:port"; the enrollment port is used when none is given.</summary>
public sealed record ServerEndpoint(string Host, int Port)
{
    public static ServerEndpoint Parse(string? text)
    {
        var value = text?.Trim() ?? "";
        var separator = value.LastIndexOf(':');
        var host = separator < 0 ? value : value[..separator];
        var port = 41730;
        if ((separator >= 0 && !int.TryParse(value[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            || port is < 1 or > 65535 || host.Length > 253
            || Uri.CheckHostName(host) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
            throw new ArgumentException("Direccion de servidor no valida.", nameof(text));
        return new ServerEndpoint(host, port);
    }

    public override string ToString() => Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Server trust bundle imported out of band and kept per server for this Windows user.</summary>
public sealed class TrustedServerAuthority
{
    public ServerTrustBundle Bundle { get; }
    public string TlsName => "server-" + Bundle.ServerId.ToString("N");
    private TrustedServerAuthority(ServerTrustBundle bundle) => Bundle = bundle;

    [SupportedOSPlatform("windows")]
    public static TrustedServerAuthority LoadInstalled(Guid serverId)
    {
        var path = PathFor(serverId);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length is < 1 or > ServerTrustBundle.MaximumBytes) throw new InvalidDataException("Invalid installed trust bundle size.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        var bundle = ServerTrustBundle.Decode(bytes);
        if (bundle.ServerId != serverId) throw new UnauthorizedAccessException("Installed trust belongs to another server.");
        return new TrustedServerAuthority(bundle);
    }

    [SupportedOSPlatform("windows")]
    public static TrustedServerAuthority Import(byte[] exported)
    {
        var bundle = ServerTrustBundle.Decode(exported);
        var path = PathFor(bundle.ServerId);
        if (File.Exists(path))
        {
            if (LoadInstalled(bundle.ServerId).Bundle.AuthoritySha256 != bundle.AuthoritySha256)
                throw new UnauthorizedAccessException("An installed server trust cannot be silently replaced.");
            return new TrustedServerAuthority(bundle);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            output.Write(bundle.Encode());
        return new TrustedServerAuthority(bundle);
    }

    private static string PathFor(Guid serverId) => serverId == Guid.Empty
        ? throw new ArgumentException("Server identity required.")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENTATRO", "SELNOLIA Station", serverId.ToString("N"), "server-trust.json");
}
