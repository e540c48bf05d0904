using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Selnolia.Tests.Server;

/// <summary>The server's own Program (Linux: no DPAPI, so only the health endpoints answer).</summary>
public sealed class AutoNetServerTests : IDisposable
{
    private const string ServerId = "9b6d1f2e-4c3a-4e5b-8a7d-1c2e3f4a5b6c";
    private const string AdminKey = "admin-key-for-tests-0123456789abcdef0123456789";
    private readonly WebApplicationFactory<AdminAction> factory = new WebApplicationFactory<AdminAction>().WithWebHostBuilder(host =>
    {
        host.UseEnvironment("Testing");
        host.UseSetting("AutoNet:ServerId", ServerId);
        host.UseSetting("AutoNet:ServerName", "Servidor de prueba");
        host.UseSetting("AutoNet:AdminApiKey", AdminKey);
    });

    private HttpClient Https() => factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });

    [Fact]
    public async Task HealthAnswersWithConfiguredServerIdOverHttps()
    {
        using var response = await Https().GetAsync("/api/autonet/health");
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(ServerId, body.RootElement.GetProperty("serverId").GetString());
        Assert.Equal("Online", body.RootElement.GetProperty("status").GetString());
    }

    [Theory]
    [InlineData("/api/autonet/health")]
    [InlineData("/api/admin/health")]
    public async Task PlainHttpIsForbidden(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AdminKey);
        using var response = await factory.CreateClient().SendAsync(request);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("wrong-key", HttpStatusCode.Unauthorized)]
    [InlineData(AdminKey, HttpStatusCode.OK)]
    public async Task AdminHealthNeedsTheBearerKey(string? key, HttpStatusCode expected)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/admin/health");
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Https().SendAsync(request);
        Assert.Equal(expected, response.StatusCode);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("tampered")]
    public void LicenceRefusesMissingOrTamperedGrant(string? kind)
    {
        static string B64(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var grant = kind is null ? null
            : $"LIC1.{B64(Encoding.UTF8.GetBytes("1|L-1|Anual|TOKEN|50|1700000000|1700000000|4102444800"))}.{B64(new byte[64])}";
        var license = new ServerNetworkLicense(() => grant, () => "PC-0001");
        Assert.Throws<ServerLicenseUnavailableException>(() => license.RequireCurrent());
    }

    /// <summary>The desktop's Client setup claims every 2 s while it waits for approval; the password check stays at 10 a minute.</summary>
    [Fact]
    public async Task PairingClaimsKeepPaceWithTheClientWhileRequestsStayLimited()
    {
        using var client = Https();
        async Task<HttpStatusCode> Post(string path)
        {
            try { using var response = await client.PostAsync(path, null); return response.StatusCode; }
            catch (PlatformNotSupportedException) { return HttpStatusCode.InternalServerError; } // past the limiter, at the DPAPI registry
        }
        for (var i = 0; i < 31; i++)
            Assert.NotEqual(HttpStatusCode.TooManyRequests, await Post("/api/autonet/pair/claim"));
        var requests = new List<HttpStatusCode>();
        for (var i = 0; i < 11; i++)
            requests.Add(await Post("/api/autonet/pair/request"));
        Assert.DoesNotContain(HttpStatusCode.TooManyRequests, requests[..10]);
        Assert.Equal(HttpStatusCode.TooManyRequests, requests[10]);
    }

    public void Dispose() => factory.Dispose();
}
