/*
 * Tests HostFrames, which writes and reads JSON messages prefixed by a four-byte length. A
 * HostRequest must round-trip through one frame, and size limits must stop oversized messages on
 * both write and read. The reader must also refuse fields that differ only in case and fields it
 * does not know.
 */
using SELNOLIA.LocalClient;
using Xunit;

namespace Selnolia.Tests.LocalClient;

public class HostFramesTests
{
    [Fact]
    public async Task A_request_round_trips_through_a_length_prefixed_frame()
    {
        using var stream = new MemoryStream();
        await HostFrames.WriteAsync(stream, new HostRequest("Inventory", Token: "T", Filter: "arroz", Page: 2), HostFrames.RequestLimit, default);
        // The first four bytes hold the body length, so the stream is four bytes longer than that
        // value; BitConverter reads it in the machine's byte order.
        Assert.Equal(stream.Length - 4, BitConverter.ToInt32(stream.GetBuffer(), 0));
        stream.Position = 0;
        var read = await HostFrames.ReadAsync<HostRequest>(stream, HostFrames.RequestLimit, default);
        Assert.Equal(("Inventory", "T", "arroz", 2), (read.Operation, read.Token, read.Filter, read.Page));
    }

    [Fact]
    public async Task Oversized_messages_are_neither_written_nor_read()
    {
        using var stream = new MemoryStream();
        await Assert.ThrowsAsync<InvalidDataException>(() => HostFrames.WriteAsync(stream, new HostRequest("Login", new string('u', 200)), 100, default));
        // A write over the limit of 100 must leave the stream empty, so no partial frame is sent.
        Assert.Equal(0, stream.Length);
        await HostFrames.WriteAsync(stream, new HostRequest("Login", new string('u', 200)), HostFrames.RequestLimit, default);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => HostFrames.ReadAsync<HostRequest>(stream, 100, default));
    }

    [Fact]
    public async Task Ambiguous_or_unknown_fields_are_refused()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("""{"Code":"OK","code":"DENIED"}"""));
        await Assert.ThrowsAsync<System.Text.Json.JsonException>(() => Read("""{"Code":"OK","Extra":1}"""));
    }

    static Task<HostReply> Read(string json)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(json);
        // Builds a frame by hand, with the length prefix followed by the UTF-8 body, so the tests
        // can feed JSON the writer would never produce.
        return HostFrames.ReadAsync<HostReply>(new MemoryStream([.. BitConverter.GetBytes(body.Length), .. body]), HostFrames.ReplyLimit, default);
    }
}
