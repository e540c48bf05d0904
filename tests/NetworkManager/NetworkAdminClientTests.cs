using System.Net;
using Selnolia.NetworkManager.AdminClient;
using Xunit;

namespace Selnolia.Tests.NetworkManager;

public class NetworkAdminClientTests
{
    [Fact]
    public async Task GetTerminalsAsync_reads_the_server_terminal_shape()
    {
        using var server = new LoopbackHttps();
        server.Respond = _ => (200, """[{"terminalId":"6f1c2a47-3c5e-4b8e-9d2a-1f0e5b7c9a11","deviceName":"CAJA-01","status":"pending","lastSeenUtc":"2026-12-10T18:00:00+00:00"}]""");
        using var client = new NetworkAdminClient(new Uri(server.Origin), "clave-administrativa-de-prueba");
        var terminal = Assert.Single(await client.GetTerminalsAsync());
        Assert.Equal(new TerminalRecord("6f1c2a47-3c5e-4b8e-9d2a-1f0e5b7c9a11", "CAJA-01", "pending", DateTimeOffset.Parse("2026-12-10T18:00:00Z")), terminal);
    }

    [Fact]
    public async Task GetTerminalsAsync_refuses_a_terminal_without_id()
    {
        using var server = new LoopbackHttps();
        server.Respond = _ => (200, """[{"deviceName":"CAJA-01","status":"pending"}]""");
        using var client = new NetworkAdminClient(new Uri(server.Origin), "clave-administrativa-de-prueba");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetTerminalsAsync());
    }

    [Fact]
    public async Task ChangeAccessAsync_maps_seat_limit_and_missing_licence()
    {
        using var server = new LoopbackHttps();
        using var client = new NetworkAdminClient(new Uri(server.Origin), "clave-administrativa-de-prueba");
        server.Respond = _ => (409, """{"code":"client_seat_limit"}""");
        await Assert.ThrowsAsync<ClientSeatLimitException>(() => client.ChangeAccessAsync(Guid.NewGuid().ToString(), true, "alta de caja"));
        server.Respond = _ => (402, "{}");
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.ChangeAccessAsync(Guid.NewGuid().ToString(), true, "alta de caja"));
        Assert.Equal(HttpStatusCode.PaymentRequired, ex.StatusCode);
    }
}
