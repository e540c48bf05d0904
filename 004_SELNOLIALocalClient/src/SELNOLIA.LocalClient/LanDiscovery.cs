/*
 * Finds servers on the local network over UDP. The client sends a JSON query carrying a random
 * 32-hex-digit nonce, and servers answer with an announcement that echoes that nonce. The client
 * parses each reply strictly and collects the accepted ones for a fixed time window. The protocol
 * class holds both the builders and the parsers: the searching side uses CreateNonce, CreateQuery
 * and ReadAnnouncement, and ReadQuery and CreateAnnouncement are the answering side's
 * counterparts.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELNOLIA.LocalClient;

public sealed record DiscoveredServer(Guid ServerId, string Name, IPAddress Address, int Port)
{
    public string Endpoint => $"{Address}:{Port}";
    public string TrustStatus => "Identidad pendiente de verificar";
}

public static class LanDiscoveryProtocol
{
    public const int Port = 41728;
    public const int MaximumPacket = 2048;
    /// <summary>
    /// The camelCase policy maps Schema to "schema" and so on, so the serialized names match the
    /// ones Exact checks; Disallow rejects unknown members on deserialization.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    sealed record Query(int Schema, string Product, string Message, string Nonce);
    sealed record Announcement(int Schema, string Product, string Message, string Nonce, string ServerId, string Name, int Port);
    /// <summary>
    /// Sixteen random bytes become 32 hex characters, which is exactly the form ValidateNonce
    /// accepts.
    /// </summary>
    public static string CreateNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public static byte[] CreateQuery(string nonce) { ValidateNonce(nonce); return JsonSerializer.SerializeToUtf8Bytes(new Query(1, "SELNOLIA Enterprise", "discover", nonce), Json); }
    /// <summary>
    /// Exact runs first, so the size, depth and field-set checks happen before the typed
    /// deserialization.
    /// </summary>
    public static string ReadQuery(byte[] packet) { Exact(packet, "schema", "product", "message", "nonce"); var q = JsonSerializer.Deserialize<Query>(packet, Json)!; if (q.Schema != 1 || q.Product != "SELNOLIA Enterprise" || q.Message != "discover") throw new InvalidDataException("Unsupported discovery query."); ValidateNonce(q.Nonce); return q.Nonce; }
    public static byte[] CreateAnnouncement(string nonce, Guid serverId, string name, int port){ ValidateNonce(nonce); ValidateServer(serverId,name,port); return JsonSerializer.SerializeToUtf8Bytes(new Announcement(1,"SELNOLIA Enterprise","server",nonce,serverId.ToString("N"),name,port),Json);}
    /// <summary>
    /// The source address is checked before the payload is parsed. The nonce must equal this
    /// search's nonce, so replies to other queries are rejected. The returned address comes from
    /// the packet's sender, not from the payload.
    /// </summary>
    public static DiscoveredServer ReadAnnouncement(byte[] packet,string nonce,IPAddress source){ ValidateNonce(nonce); if(!IsLocalAddress(source))throw new InvalidDataException("Discovery source is not a local-network address."); Exact(packet,"schema","product","message","nonce","serverId","name","port"); var a=JsonSerializer.Deserialize<Announcement>(packet,Json)!; if(a.Schema!=1||a.Product!="SELNOLIA Enterprise"||a.Message!="server"||a.Nonce!=nonce||!Guid.TryParseExact(a.ServerId,"N",out var id))throw new InvalidDataException("Unsolicited or incompatible announcement."); ValidateServer(id,a.Name,a.Port); return new DiscoveredServer(id,a.Name,source,a.Port);}
    public static bool IsLocalAddress(IPAddress address) { if(address.AddressFamily!=AddressFamily.InterNetwork)return false; var b=address.GetAddressBytes(); return b[0]==10||b[0]==127||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168)||(b[0]==169&&b[1]==254); }
    static void ValidateNonce(string? nonce)
    {
        // A null nonce fails the pattern check, so the hex scan only runs on a 32-character
        // string.
        if (nonce is not { Length: 32 } || nonce.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException("Invalid discovery nonce.");
    }
    static void ValidateServer(Guid id, string name, int port)
    {
        // The name must be 1 to 80 characters with no surrounding whitespace and no control or
        // format characters, so " Lab" fails because trimming changes it; the port must be between
        // 1024 and 65535.
        if (id == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Length > 80 || name != name.Trim() || name.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format) || port is < 1024 or > 65535) throw new InvalidDataException("Invalid discovery server metadata.");
    }
    static void Exact(byte[] packet, params string[] fields)
    {
        if (packet.Length is <= 0 or > MaximumPacket) throw new InvalidDataException("Discovery packet exceeds bounds.");
        using var d = JsonDocument.Parse(packet, new() { MaxDepth = 4 }); var root = d.RootElement; if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid discovery object.");
        // The field count must match, case-insensitive duplicates are rejected, and every name
        // must match an expected field exactly, so each expected field appears once.
        var names = root.EnumerateObject().Select(p => p.Name).ToArray(); if (names.Length != fields.Length || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length || names.Any(n => !fields.Contains(n, StringComparer.Ordinal))) throw new InvalidDataException("Ambiguous discovery metadata.");
    }
}

public sealed class LanDiscoveryClient
{
    public Task<IReadOnlyList<DiscoveredServer>> SearchAsync(CancellationToken cancellation) => SearchAsync(new IPEndPoint(IPAddress.Broadcast, LanDiscoveryProtocol.Port), TimeSpan.FromSeconds(3), cancellation);
    public async Task<IReadOnlyList<DiscoveredServer>> SearchAsync(IPEndPoint destination, TimeSpan duration, CancellationToken cancellation)
    {
        // Keying by id, address and port lets a repeated announcement overwrite the earlier one
        // instead of adding a duplicate.
        string nonce = LanDiscoveryProtocol.CreateNonce(); var found = new Dictionary<(Guid, IPAddress, int), DiscoveredServer>();
        // Port 0 lets the system choose a local port, and broadcast must be enabled before sending
        // to the broadcast address.
        using var udp = new UdpClient(0, AddressFamily.InterNetwork); udp.EnableBroadcast = true; var packet = LanDiscoveryProtocol.CreateQuery(nonce);
        await udp.SendAsync(packet, destination, cancellation);
        // The window starts after the send, and linking the source means caller cancellation also
        // ends it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation); timeout.CancelAfter(duration);
        // Packets rejected with InvalidDataException are skipped. Cancellation, whether from the
        // timeout or the caller, ends the loop and returns whatever has been collected so far.
        while (!timeout.IsCancellationRequested) try { var r = await udp.ReceiveAsync(timeout.Token); var s = LanDiscoveryProtocol.ReadAnnouncement(r.Buffer, nonce, r.RemoteEndPoint.Address); found[(s.ServerId, s.Address, s.Port)] = s; } catch (InvalidDataException) { } catch (OperationCanceledException) { break; }
        return found.Values.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.Endpoint, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
