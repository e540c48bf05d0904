/*
 * Starts the AutoNet HTTPS server. It loads deployment secrets into configuration and binds the
 * AutoNet section as the options singleton. It registers the pairing registry, licence check and
 * SQL provisioning services, adds per-IP fixed-window rate-limit policies, listens on port 48372
 * and maps the pairing and admin endpoints.
 */
global using AutoNetOptions = SELNOLIA.Data.Networking.ServerDeploymentOptions;
global using SELNOLIA.AutoNet.Server;
global using Selnolia.AutoNet.Agent;
using System.Security.Cryptography.X509Certificates;
using System.Threading.RateLimiting;

var builder = WebApplication.CreateBuilder(args);
DeploymentSecrets.Configure(builder.Configuration);
// A missing AutoNet section gives default options: empty strings and DirectSqlProvisioningEnabled
// false.
var options = builder.Configuration.GetSection("AutoNet").Get<AutoNetOptions>() ?? new AutoNetOptions();
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<PairingRegistry>();
builder.Services.AddSingleton<IServerNetworkLicense, ServerNetworkLicense>();
TerminalSqlProvisioning.Configure(builder.Services, options);
// The readiness service runs only when direct SQL provisioning is enabled.
if (options.DirectSqlProvisioningEnabled) builder.Services.AddHostedService<PreparedServerReadiness>();
builder.Services.AddRateLimiter(limiter =>
{
    limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each policy allows its permit count per remote IP per one-minute window; for example, the
    // 11th "pair" call from one IP within a minute gets 429. Connections with no remote IP all
    // share the partition keyed "".
    foreach (var (policy, permits) in new[] { ("pair", 10), ("pair-claim", 60), ("device", 120), ("admin", 120), ("admin-write", 20) })
        limiter.AddPolicy(policy, context => RateLimitPartition.GetFixedWindowLimiter(
            context.Connection.RemoteIpAddress?.ToString() ?? "",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = TimeSpan.FromMinutes(1) }));
});
builder.WebHost.UseUrls("https://*:48372");
var thumbprint = builder.Configuration["AutoNet:CertificateThumbprint"];
// When a thumbprint is configured, the certificate comes from LocalMachine\My, and a missing match
// throws when HTTPS defaults are applied.
if (!string.IsNullOrEmpty(thumbprint))
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        https.ServerCertificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault()
            ?? throw new InvalidOperationException("No certificate with AutoNet:CertificateThumbprint in LocalMachine\\My.");
    }));

var app = builder.Build();
app.UseRateLimiter();
app.MapSelnoliaPairing();
app.MapSelnoliaAdmin();
app.Run();
