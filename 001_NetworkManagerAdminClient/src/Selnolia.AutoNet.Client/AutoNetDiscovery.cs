using System.Net.Http.Json;
using System.Text.Json;

namespace Selnolia.AutoNet.Client;

/// <summary>A Network Manager server that answered <c>/api/autonet/health</c>; Source is "Local" or "Manual".</summary>
public sealed record ServerCandidate(string ServerId, string? Name, string HttpsOrigin, string? Version, string Source);

/// <summary>Finds Network Manager servers by asking candidate HTTPS origins (the local one and those given) for their health.</summary>
public static class AutoNetDiscovery
{
    public const string LocalOrigin = "https://localhost:48372/";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private sealed record Health(string? ServerId, string? ServerName, string? Status, string? Version);

    public static async Task<IReadOnlyList<ServerCandidate>> FindAsync(TimeSpan timeout, CancellationToken ct, params IEnumerable<string> origins)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stop.CancelAfter(timeout);
        var probes = origins.Prepend(LocalOrigin).Distinct(StringComparer.OrdinalIgnoreCase).Select(async origin =>
        {
            try { return await ProbeAsync(origin, stop.Token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException or ArgumentException)
            {
                ct.ThrowIfCancellationRequested();
                return null;
            }
        });
        return (await Task.WhenAll(probes).ConfigureAwait(false)).OfType<ServerCandidate>().ToList();
    }

    /// <summary>Confirms that the origin answers over HTTPS as the expected server.</summary>
    public static async Task<ServerCandidate> CheckHealthAsync(string origin, string serverId, CancellationToken ct = default)
    {
        var candidate = await ProbeAsync(origin, ct).ConfigureAwait(false);
        if (!Guid.TryParse(serverId, out var expected) || Guid.Parse(candidate.ServerId) != expected)
        {
            throw new InvalidDataException("The server identity does not match the selected server.");
        }
        return candidate;
    }

    public static Task<ServerCandidate> CheckLocalHealthAsync(string origin, string serverId, CancellationToken ct = default)
        => origin == LocalOrigin ? CheckHealthAsync(origin, serverId, ct)
            : throw new ArgumentException("The local server origin is " + LocalOrigin, nameof(origin));

    private static async Task<ServerCandidate> ProbeAsync(string origin, CancellationToken ct)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var root) || root.Scheme != Uri.UriSchemeHttps ||
            root.UserInfo.Length > 0 || root.Query.Length > 0 || root.Fragment.Length > 0 || root.AbsolutePath != "/")
        {
            throw new ArgumentException("The server origin must be HTTPS without path or credentials.", nameof(origin));
        }
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            BaseAddress = root,
            Timeout = TimeSpan.FromSeconds(12),
        };
        var health = await http.GetFromJsonAsync<Health>("api/autonet/health", JsonOptions, ct).ConfigureAwait(false);
        if (health is not { Status: "Online" } || !Guid.TryParse(health.ServerId, out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("The origin did not answer as a SELNOLIA Network Manager server.");
        }
        return new ServerCandidate(id.ToString("D"), health.ServerName, root.AbsoluteUri,
            health.Version, root.AbsoluteUri == LocalOrigin ? "Local" : "Manual");
    }
}
