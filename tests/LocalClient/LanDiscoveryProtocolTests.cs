/*
 * Tests the LAN discovery packets: a query carries a nonce, and an announcement answers it with a
 * server id, a name and a port. ReadAnnouncement takes the nonce that was sent and the packet's
 * source address, and it builds the endpoint from that address and the announced port.
 */
using System.Net;
using System.Text;
using SELNOLIA.LocalClient;
using Xunit;

namespace Selnolia.Tests.LocalClient;

public class LanDiscoveryProtocolTests
{
    static readonly string Nonce = LanDiscoveryProtocol.CreateNonce();
    static readonly Guid Server = Guid.NewGuid();

    [Fact]
    public void A_query_and_its_answer_are_read_back()
    {
        Assert.Equal(Nonce, LanDiscoveryProtocol.ReadQuery(LanDiscoveryProtocol.CreateQuery(Nonce)));
        var found = LanDiscoveryProtocol.ReadAnnouncement(LanDiscoveryProtocol.CreateAnnouncement(Nonce, Server, "Colmado Ana", 41730), Nonce, IPAddress.Loopback);
        Assert.Equal((Server, "Colmado Ana", "127.0.0.1:41730"), (found.ServerId, found.Name, found.Endpoint));
    }

    [Theory]
    [InlineData("8.8.4.4", false)]
    [InlineData("127.0.0.1", true)]
    public void Announcements_for_another_query_or_from_outside_the_lan_are_refused(string source, bool otherNonce)
    {
        var packet = LanDiscoveryProtocol.CreateAnnouncement(Nonce, Server, "Colmado Ana", 41730);
        Assert.Throws<InvalidDataException>(() => LanDiscoveryProtocol.ReadAnnouncement(packet, otherNonce ? LanDiscoveryProtocol.CreateNonce() : Nonce, IPAddress.Parse(source)));
    }

    /// <summary>
    /// The refused shapes are an extra field, schema 2, and a nonce shorter than the 32-character
    /// form used in the other rows.
    /// </summary>
    [Theory]
    [InlineData("""{"schema":1,"product":"SELNOLIA Enterprise","message":"discover","nonce":"00112233445566778899AABBCCDDEEFF","x":1}""")]
    [InlineData("""{"schema":2,"product":"SELNOLIA Enterprise","message":"discover","nonce":"00112233445566778899AABBCCDDEEFF"}""")]
    [InlineData("""{"schema":1,"product":"SELNOLIA Enterprise","message":"discover","nonce":"short"}""")]
    public void Queries_outside_the_exact_shape_are_refused(string json) =>
        Assert.Throws<InvalidDataException>(() => LanDiscoveryProtocol.ReadQuery(Encoding.UTF8.GetBytes(json)));

    /// <summary>
    /// Port 80 lies in the privileged range below 1024, so creating the announcement itself throws.
    /// </summary>
    [Fact]
    public void Servers_announce_an_unprivileged_port() =>
        Assert.Throws<InvalidDataException>(() => LanDiscoveryProtocol.CreateAnnouncement(Nonce, Server, "Colmado Ana", 80));
}
