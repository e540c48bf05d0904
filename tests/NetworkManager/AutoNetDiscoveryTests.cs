/*
 * Tests AutoNetDiscovery against local HTTPS test servers. CheckHealthAsync reads GET
 * /api/autonet/health and returns a candidate only when its serverId matches the expected one, and
 * it refuses plain http. FindAsync keeps the origins that answer as a server.
 */
using Selnolia.AutoNet.Client;
using Xunit;

namespace Selnolia.Tests.NetworkManager;

public class AutoNetDiscoveryTests
{
    const string ServerId = "2b9d3c1e-8f4a-4c6b-a1d2-3e4f5a6b7c8d";

    [Fact]
    public async Task CheckHealthAsync_accepts_the_expected_server_and_refuses_another_id()
    {
        using var server = new LoopbackHttps();
        // Any other request gets 404, so the check must use exactly this path.
        server.Respond = request => request == "GET /api/autonet/health" ? (200, $$"""{"serverId":"{{ServerId}}","serverName":"Matriz","status":"Online","version":"2"}""") : (404, "{}");
        var candidate = await AutoNetDiscovery.CheckHealthAsync(server.Origin, ServerId);
        // A candidate found by a direct check reports Manual as its source.
        Assert.Equal((ServerId, "Matriz", server.Origin, "Manual"), (candidate.ServerId, candidate.Name, candidate.HttpsOrigin, candidate.Source));
        await Assert.ThrowsAsync<InvalidDataException>(() => AutoNetDiscovery.CheckHealthAsync(server.Origin, Guid.NewGuid().ToString()));
    }

    [Fact]
    public async Task CheckHealthAsync_refuses_plain_http()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => AutoNetDiscovery.CheckHealthAsync("http://localhost:48372/", ServerId));
    }

    [Fact]
    public async Task FindAsync_lists_the_origins_that_answer_as_a_server()
    {
        using var server = new LoopbackHttps();
        using var other = new LoopbackHttps();
        server.Respond = _ => (200, $$"""{"serverId":"{{ServerId}}","serverName":"Matriz","status":"Online","version":"2"}""");
        var found = await AutoNetDiscovery.FindAsync(TimeSpan.FromSeconds(10), CancellationToken.None, server.Origin, other.Origin);
        Assert.Contains(found, c => c.HttpsOrigin == server.Origin && c.ServerId == ServerId);
        // other keeps the default 404 reply, so it is left out of the results.
        Assert.DoesNotContain(found, c => c.HttpsOrigin == other.Origin);
    }
}
