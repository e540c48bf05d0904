using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Selnolia.AutoNet.Agent;
using Xunit;

namespace Selnolia.Tests.Agent;

/// <summary>A loopback HTTPS server answering like 007's /api/autonet endpoints. Its self-signed
/// certificate is LoopbackHttps's, trusted through the current user's root store for the run, so the agent
/// validates it the way it validates any server (on Linux that store is .NET's own).</summary>
public sealed class LoopbackAutoNetServer : IAsyncLifetime
{
    public const string ServerId = "6f1c2a57-3d7e-4b8a-9c51-2e0d4f6a8b13";
    private readonly X509Certificate2 certificate = Selnolia.Tests.NetworkManager.LoopbackHttps.TrustedCertificate;
    private WebApplication? app;
    public string Origin { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        app = builder.Build();
        var api = app.MapGroup("/api/autonet");
        api.MapGet("/health", () => Results.Ok(new { ServerId, ServerName = "Caja central", Status = "Online", Version = "2" }));
        api.MapPost("/pair/request", (PairRequest r) => r.Password == "contrasena-de-prueba"
            ? Results.Ok(new { r.DeviceId, ClaimSecret = "secreto-de-reclamo", Status = "Pending" }) : Results.Unauthorized());
        api.MapPost("/pair/claim", (PairClaim c) => Results.Ok(c.ClaimSecret == "aprobado"
            ? new { Status = "Approved", Token = (string?)"credencial-emitida" } : new { Status = "Pending", Token = (string?)null }));
        api.MapPost("/device/verify", (VerifyRequest v) => v.Token == "credencial-emitida" ? Results.Ok(new { Valid = true }) : Results.Unauthorized());
        api.MapPost("/device/license", (VerifyRequest v) => v.Token == "sin-licencia"
            ? Results.StatusCode(StatusCodes.Status402PaymentRequired)
            : Results.Ok(new { ServerId, ClientId = v.DeviceId, MaxClients = 3, Expires = DateTimeOffset.UnixEpoch.AddDays(2), ValidFrom = DateTimeOffset.UnixEpoch, ServerTime = DateTimeOffset.UnixEpoch.AddDays(1) }));
        await app.StartAsync();
        Origin = $"https://localhost:{new Uri(app.Urls.First()).Port}";
    }

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
    }
}

public sealed class AgentRuntimeTests(LoopbackAutoNetServer server) : IClassFixture<LoopbackAutoNetServer>
{
    private static AgentProfile Profile(string claimSecret, string? token) =>
        new(1, LoopbackAutoNetServer.ServerId, "https://localhost", Guid.NewGuid().ToString("D"), "CAJA-01", claimSecret, token);

    [Theory]
    [InlineData("https://servidor:48372", true)]
    [InlineData("https://servidor:48372/", true)]
    [InlineData("http://servidor:48372", false)]
    [InlineData("https://servidor:48372/api/autonet", false)]
    [InlineData("https://usuario@servidor:48372", false)]
    public void ValidOrigin_accepts_only_https_origins_without_path(string origin, bool valid) =>
        Assert.Equal(valid, AgentRuntime.ValidOrigin(origin));

    [Fact]
    public async Task GetHealthAsync_reads_the_server_identity()
    {
        using var agent = new AgentRuntime(server.Origin);
        var health = await agent.GetHealthAsync(CancellationToken.None);
        Assert.Equal((LoopbackAutoNetServer.ServerId, "Caja central", "2"), (health.ServerId, health.DisplayName, health.ApiVersion));
    }

    [Fact]
    public async Task RequestAsync_and_ClaimAsync_map_pending_and_approved_replies()
    {
        using var agent = new AgentRuntime(server.Origin);
        var device = Guid.NewGuid().ToString("D");
        var pair = await agent.RequestAsync(new PairRequest(device, "CAJA-01", "contrasena-de-prueba"), CancellationToken.None);
        var pending = await agent.ClaimAsync(Profile(pair.ClaimSecret, null), CancellationToken.None);
        var approved = await agent.ClaimAsync(Profile("aprobado", null), CancellationToken.None);
        Assert.Equal((device, "secreto-de-reclamo", "Pending"), (pair.DeviceId, pair.ClaimSecret, pair.Status));
        Assert.Equal(("Pending", null), (pending.Status, pending.Token));
        Assert.Equal(("Approved", "credencial-emitida"), (approved.Status, approved.Token));
    }

    [Theory]
    [InlineData("credencial-emitida", true)]
    [InlineData("credencial-revocada", false)]
    public async Task IsApprovedAsync_is_false_when_the_server_refuses_the_token(string token, bool approved)
    {
        using var agent = new AgentRuntime(server.Origin);
        Assert.Equal(approved, await agent.IsApprovedAsync(Profile("", token), CancellationToken.None));
    }

    [Fact]
    public async Task GetLicenseAsync_maps_the_server_grant()
    {
        using var agent = new AgentRuntime(server.Origin);
        var profile = Profile("", "credencial-emitida");
        var license = await agent.GetLicenseAsync(profile, CancellationToken.None);
        Assert.Equal((Guid.Parse(profile.DeviceId), 3, DateTimeOffset.UnixEpoch.AddDays(2)), (license.TerminalId, license.MaxClients, license.ValidUntil));
    }

    [Fact]
    public async Task GetLicenseAsync_maps_402_to_a_payment_required_refusal()
    {
        using var agent = new AgentRuntime(server.Origin);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => agent.GetLicenseAsync(Profile("", "sin-licencia"), CancellationToken.None));
        Assert.Equal(HttpStatusCode.PaymentRequired, error.StatusCode);
    }
}
