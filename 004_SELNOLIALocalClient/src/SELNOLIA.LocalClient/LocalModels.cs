/*
 * Frames messages for the local channel as a 4-byte little-endian length followed by UTF-8 JSON,
 * with separate size caps for requests and replies. WriteAsync serializes and sends one frame;
 * ReadAsync and ReadWithIdleTimeoutAsync read the header and body, then both hand the bytes to
 * Decode. Decode parses the JSON once to reject duplicate field names, then deserializes with
 * options that reject unknown members and nesting deeper than 8.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELNOLIA.LocalClient;

public static class HostFrames
{
    /// <summary>
    /// 16 KiB (16384 bytes) per request and 2 MiB (2097152 bytes) per reply, counted without the
    /// 4-byte header.
    /// </summary>
    public const int RequestLimit = 16 * 1024;
    public const int ReplyLimit = 2 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json =
        new()
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 8,
        };

    public static async Task WriteAsync<T>(
        Stream stream,
        T value,
        int limit,
        CancellationToken cancellation
    )
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // The cap is enforced before anything is written, so an oversized message leaves the
        // stream untouched.
        if (bytes.Length > limit)
            throw new InvalidDataException("Local message exceeds limit.");
        var header = new byte[4];
        // For example, a 300-byte payload gets the header 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, cancellation).ConfigureAwait(false);
        await stream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, int limit, CancellationToken cancellation)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellation).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero, negative (high bit set) and over-limit lengths throw before any body buffer is
        // allocated.
        if (length <= 0 || length > limit)
            throw new InvalidDataException("Invalid local frame length.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
        return Decode<T>(bytes, limit);
    }

    public static async Task<T> ReadWithIdleTimeoutAsync<T>(
        Stream stream,
        int limit,
        TimeSpan idleTimeout,
        TimeSpan frameTimeout,
        CancellationToken cancellation
    )
    {
        // The idle wait may be infinite or up to 12 hours; the frame time must be in (0, 30
        // seconds].
        if (
            (
                idleTimeout != Timeout.InfiniteTimeSpan
                && (
                    idleTimeout <= TimeSpan.Zero
                    || idleTimeout > TimeSpan.FromHours(12)
                )
            )
            || frameTimeout <= TimeSpan.Zero
            || frameTimeout > TimeSpan.FromSeconds(30)
        )
            throw new ArgumentOutOfRangeException(nameof(idleTimeout));

        var header = new byte[4];
        using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            // Only the first header byte waits under the idle timeout, so a peer may stay silent
            // between messages; once it starts, the other three bytes and the body must arrive
            // within frameTimeout.
            idle.CancelAfter(idleTimeout);
            await stream
                .ReadExactlyAsync(header.AsMemory(0, 1), idle.Token)
                .ConfigureAwait(false);
        }

        using var frame = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        frame.CancelAfter(frameTimeout);
        await stream.ReadExactlyAsync(header.AsMemory(1, 3), frame.Token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > limit)
            throw new InvalidDataException("Invalid local frame length.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, frame.Token).ConfigureAwait(false);
        return Decode<T>(bytes, limit);
    }

    internal static T Decode<T>(byte[] bytes, int limit)
    {
        if (bytes.Length == 0 || bytes.Length > limit)
            throw new InvalidDataException("Invalid message size.");
        using (
            var document = JsonDocument.Parse(
                bytes,
                new JsonDocumentOptions { MaxDepth = 8 }
            )
        )
        {
            RequireUnambiguous(document.RootElement);
        }
        // A top-level JSON null that yields null is rejected here.
        return JsonSerializer.Deserialize<T>(bytes, Json)
            ?? throw new InvalidDataException("Invalid local message.");
    }

    private static void RequireUnambiguous(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names differing only in letter case count as duplicates, and the check recurses
            // through nested objects and arrays.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Duplicate message field.");
                RequireUnambiguous(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
                RequireUnambiguous(item);
        }
    }
}
