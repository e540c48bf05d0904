/*
 * Sends authenticated admin requests to one HTTPS host and turns the responses into typed lists or
 * exceptions. Each call builds its message through Request, which adds the bearer credential, and
 * sends it on the shared HttpClient. Check then turns every non-success status into an exception,
 * with a special ClientSeatLimitException for one kind of 409 body. Fetch buffers the response
 * body up to a fixed size, deserializes it, and checks list counts and terminal fields using
 * TerminalAccessPolicy.ValidId. TerminalAccessPolicy also holds the rules for approving or
 * revoking a terminal, the reason length and how fresh a snapshot must be.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Selnolia.NetworkManager.AdminClient;

/// <summary>Typed HTTPS client for the NetworkManager admin APIs.</summary>
public sealed class NetworkAdminClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _credential;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. Fetch checks this against the Content-Length header and
    /// again while it reads the body.
    /// </summary>
    private const int MaxResponseBytes = 2 * 1024 * 1024;
    private const int MaxTerminals = 5_000;
    private const int MaxAuditEvents = 1_000;

    public NetworkAdminClient(Uri endpoint, string adminCredential)
    {
        if (!endpoint.IsAbsoluteUri ||
            endpoint.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrWhiteSpace(endpoint.UserInfo) ||
            !string.IsNullOrEmpty(endpoint.Query) ||
            !string.IsNullOrEmpty(endpoint.Fragment) ||
            endpoint.AbsolutePath != "/")
        {
            throw new ArgumentException("The admin endpoint must use HTTPS without URL credentials.", nameof(endpoint));
        }
        if (string.IsNullOrWhiteSpace(adminCredential))
        {
            throw new ArgumentException("An administrator credential is required.", nameof(adminCredential));
        }
        _credential = adminCredential;
        // With redirects off, a 3xx response is returned as it is and Check rejects it as a
        // failure. The credential header is therefore never sent on to a redirect target.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            // The trailing slash makes relative paths such as "api/admin/health" append to the
            // base instead of replacing its last segment.
            BaseAddress = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(12),
        };
    }

    /// <summary>Checks that the server accepts the administrator credential.</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Get, "api/admin/health");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Check throws on any failure, so this method never returns false and a rejection arrives
        // as an exception.
        await Check(response, ct).ConfigureAwait(false);
        return true;
    }

    public Task<List<TerminalRecord>> GetTerminalsAsync(CancellationToken ct = default)
        => Fetch<List<TerminalRecord>>("api/admin/terminals", ct);

    public Task<List<AuditRecord>> GetAuditAsync(CancellationToken ct = default)
        => Fetch<List<AuditRecord>>("api/admin/audit", ct);

    public async Task ChangeAccessAsync(string terminalId, bool approve, string reason, CancellationToken ct = default)
    {
        // The "D" format used in the path below rewrites accepted input, such as braced or
        // uppercase GUIDs, into lowercase hyphenated form.
        if (!Guid.TryParse(terminalId, out var guid) || guid == Guid.Empty)
        {
            throw new ArgumentException("A valid terminal GUID is required.", nameof(terminalId));
        }
        // The 400-character limit is measured on the trimmed text, while the reason is sent as
        // given.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 400)
        {
            throw new ArgumentException("An audit reason must contain 1–400 characters.");
        }

        var action = approve ? "approve" : "revoke";
        using var req = Request(HttpMethod.Post, $"api/admin/terminals/{guid:D}/{action}");
        req.Content = JsonContent.Create(new ActionRequest(reason), options: JsonOptions);
        using var response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await Check(response, ct).ConfigureAwait(false);
    }

    /// <summary>Creates a request carrying the administrator credential.</summary>
    /// <param name="method">The HTTP method.</param>
    /// <param name="relativePath">The API path to call.</param>
    private HttpRequestMessage Request(HttpMethod method, string relativePath)
    {
        return new HttpRequestMessage(method, relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _credential) },
        };
    }

    private async Task<T> Fetch<T>(string path, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, path);
        // ResponseHeadersRead lets the status and Content-Length be checked before any of the body
        // is buffered.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        await Check(res, ct).ConfigureAwait(false);
        // When Content-Length is absent the pattern is false, and the read loop below enforces the
        // limit instead.
        if (res.Content.Headers.ContentLength is > MaxResponseBytes)
        {
            throw new InvalidDataException("Server response exceeds the safe size limit.");
        }

        await using var stream = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var bytes = new byte[8 * 1024];
        int read;
        while ((read = await stream.ReadAsync(bytes, ct).ConfigureAwait(false)) != 0)
        {
            // The size is checked before each write. For example, 2,093,056 buffered bytes plus an
            // 8,192-byte read exceeds the limit and throws.
            if (buffer.Length + read > MaxResponseBytes)
            {
                throw new InvalidDataException("Server response exceeds the safe size limit.");
            }
            buffer.Write(bytes, 0, read);
        }
        // The buffer is rewound so the deserializer reads from the first byte.
        buffer.Position = 0;
        var value = await JsonSerializer.DeserializeAsync<T>(buffer, JsonOptions, ct).ConfigureAwait(false);
        if (value is null)
        {
            throw new InvalidDataException("Server returned empty content.");
        }
        // These runtime type tests mean the count and validity checks apply only when T is one of
        // the two record lists.
        if (value is List<TerminalRecord> terminals && terminals.Count > MaxTerminals)
        {
            throw new InvalidDataException("Server returned too many terminals.");
        }
        if (value is List<AuditRecord> audit && audit.Count > MaxAuditEvents)
        {
            throw new InvalidDataException("Server returned too many audit events.");
        }
        // A single null entry, an invalid id or a blank status rejects the whole list.
        if (value is List<TerminalRecord> records && records.Any(t =>
            t is null || !TerminalAccessPolicy.ValidId(t.Id) || string.IsNullOrWhiteSpace(t.Status)))
        {
            throw new InvalidDataException("Server returned invalid terminal data.");
        }
        return value;
    }

    private static async Task Check(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The buffer is one byte larger than the 512-byte limit, so a longer body is detected
            // without reading all of it. A length of 513 skips parsing.
            var bytes = new byte[513];
            var length = 0;
            while (length < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(length), ct).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length <= 512)
            {
                try
                {
                    using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
                    if (document.RootElement.ValueKind == JsonValueKind.Object
                        && document.RootElement.TryGetProperty("code", out var code)
                        && code.ValueKind == JsonValueKind.String
                        && code.GetString() == "client_seat_limit")
                    {
                        // The catch below handles only JsonException, so this exception propagates
                        // to the caller.
                        throw new ClientSeatLimitException();
                    }
                }
                catch (JsonException) { }
            }
        }
        // A 409 with any other body, or a body that fails to parse, falls through to the generic
        // conflict message.
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Administrator credential rejected.",
            HttpStatusCode.Forbidden => "Administrator lacks permission.",
            HttpStatusCode.NotFound => "Server API endpoint not available.",
            HttpStatusCode.Conflict => "Terminal changed; refresh its current state.",
            HttpStatusCode.PaymentRequired => "Server license is not current.",
            _ => $"Server request failed: {(int)response.StatusCode}.",
        };
        // If cancellation was requested during the body read, cancellation is reported instead of
        // the HTTP failure.
        ct.ThrowIfCancellationRequested();
        throw new HttpRequestException(message, null, response.StatusCode);
    }

    public void Dispose()
    {
         _http.Dispose();
    }
}

/// <summary>Administrative decisions about terminal access.</summary>
public static class TerminalAccessPolicy
{
    /// <summary>
    /// Approval is allowed from "pending" or "revoked" with an exact, case-sensitive match. A null
    /// status or "approved" is refused.
    /// </summary>
    public static bool CanApprove(TerminalRecord terminal) =>
        terminal is not null && ValidId(terminal.Id) && terminal.Status is "pending" or "revoked";

    /// <summary>
    /// Because the comparison is ordinal, "Approved" does not qualify.
    /// </summary>
    public static bool CanRevoke(TerminalRecord terminal) =>
        terminal is not null && ValidId(terminal.Id) && string.Equals(terminal.Status, "approved", StringComparison.Ordinal);

    public static bool ValidId(string? value) => Guid.TryParse(value, out var guid) && guid != Guid.Empty;

    /// <summary>
    /// Applies the same rule ChangeAccessAsync enforces, so callers can validate a reason before
    /// sending it.
    /// </summary>
    public static bool ValidReason(string? value) => !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 400;

    /// <summary>
    /// A future timestamp counts as stale. With a maxAge of 30 seconds, a snapshot from 20 seconds
    /// ago is fresh, but one from 40 seconds ago or a null timestamp is not.
    /// </summary>
    public static bool IsSnapshotFresh(DateTimeOffset? timestamp, DateTimeOffset now, TimeSpan maxAge)
        => timestamp is { } value && value <= now && now - value <= maxAge;
}
