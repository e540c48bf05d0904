global using AutoNetOptions = SELNOLIA.Data.Networking.ServerDeploymentOptions;
global using SELNOLIA.AutoNet.Server;
global using Selnolia.AutoNet.Agent;
using System.Threading.RateLimiting;

var builder = WebApplication.CreateBuilder(args);
DeploymentSecrets.Configure(builder.Configuration);
var options = builder.Configuration.GetSection("AutoNet").Get<AutoNetOptions>() ?? new AutoNetOptions();
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<PairingRegistry>();
builder.Services.AddSingleton<IServerNetworkLicense, ServerNetworkLicense>();
TerminalSqlProvisioning.Configure(builder.Services, options);
if (options.DirectSqlProvisioningEnabled) builder.Services.AddHostedService<PreparedServerReadiness>();
builder.Services.AddRateLimiter(limiter =>
{
    limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    foreach (var (policy, permits) in new[] { ("pair", 10), ("device", 120), ("admin", 120), ("admin-write", 20) })
        limiter.AddPolicy(policy, context => RateLimitPartition.GetFixedWindowLimiter(
            context.Connection.RemoteIpAddress?.ToString() ?? "",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = TimeSpan.FromMinutes(1) }));
});
builder.WebHost.UseUrls("https://*:48372");

var app = builder.Build();
app.UseRateLimiter();
app.MapSelnoliaPairing();
app.MapSelnoliaAdmin();
app.Run();
