/*
 * Maps the device-facing pairing API under /api/autonet, where each request must use HTTPS and
 * each response is marked no-store. A device first requests pairing with the shared pairing
 * password, then claims and confirms through the PairingRegistry. After that, the verify,
 * heartbeat, license and SQL credential endpoints all require registry.Verify to accept the device
 * id and token. The license and credential endpoints also need a current server license whose
 * MaxClients is not exceeded by the count of Approved terminals, and answer 402 otherwise. The
 * credential endpoint further needs Windows, direct provisioning and a tcp: data source, and
 * returns the stored credential only when its server id and database match the configuration.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SELNOLIA.Security.Licensing;
using SELNOLIA.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;


public static class PairingEndpoints
{
    public static IEndpointRouteBuilder MapSelnoliaPairing(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/autonet");
        group.AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            return context.HttpContext.Request.IsHttps
                ? await next(context) : Results.StatusCode(StatusCodes.Status403Forbidden);
        });
        group.MapGet("/health", (AutoNetOptions o) =>
            Results.Ok(new { o.ServerId, o.ServerName, Status = "Online", Version = "2" }));
        group.MapPost("/pair/request", (PairRequest request, PairingRegistry registry, AutoNetOptions o) =>
        {
            // The device id must parse to a non-empty Guid, the name must be non-blank and at most
            // 80 characters, and the password must be present and at most 256 characters; any
            // failure gives 400 before the password is compared.
            if (!Guid.TryParse(request.DeviceId, out var deviceId) || deviceId == Guid.Empty ||
                string.IsNullOrWhiteSpace(request.DeviceName) || request.DeviceName.Length > 80 ||
                request.Password is null || request.Password.Length > 256)
                return Results.BadRequest();
            // Both passwords are hashed to 32 bytes so the fixed-time comparison always sees equal
            // lengths.
            var actual = SHA256.HashData(Encoding.UTF8.GetBytes(request.Password));
            var expected = SHA256.HashData(Encoding.UTF8.GetBytes(o.PairingPassword));
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                return Results.Unauthorized();
            // Passes the device id as the client sent it, not the parsed Guid.
            return Results.Ok(registry.Request(request.DeviceId, request.DeviceName));
        }).RequireRateLimiting("pair");
        group.MapPost("/pair/claim", (PairClaim request, PairingRegistry registry) =>
        {
            // A null claim result maps to 404; any other result is returned as the body.
            var result = registry.Claim(request.DeviceId, request.ClaimSecret);
            return result is null ? Results.NotFound() : Results.Ok(result);
        }).RequireRateLimiting("pair-claim");
        group.MapPost("/pair/confirm", (VerifyRequest request, PairingRegistry registry) =>
            registry.Confirm(request.DeviceId, request.Token) ?
            Results.NoContent() : Results.Unauthorized()).RequireRateLimiting("pair-claim");
        group.MapPost("/device/verify", (VerifyRequest request, PairingRegistry registry) =>
            registry.Verify(request.DeviceId, request.Token, false) ?
            Results.Ok(new { Valid = true }) : Results.Unauthorized()).RequireRateLimiting("device");
        group.MapPost("/device/license", (VerifyRequest request, PairingRegistry registry, AutoNetOptions options, IServerNetworkLicense license) =>
        {
            if (!registry.Verify(request.DeviceId, request.Token, false))
                return Results.Unauthorized();
            try
            {
                var grant = license.RequireCurrent();
                // The count matches "Approved" exactly, case-sensitive. Example: with MaxClients
                // 10, ten approved terminals pass and eleven give 402.
                var approved = registry.List().Count(r => r.Status == "Approved");
                if (approved > grant.MaxClients)
                    return Results.StatusCode(StatusCodes.Status402PaymentRequired);
                return Results.Ok(new
                {
                    options.ServerId,
                    ClientId = request.DeviceId,
                    grant.MaxClients,
                    Expires = DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresUnix),
                    ValidFrom = DateTimeOffset.FromUnixTimeSeconds(grant.ValidFromUnix),
                    ServerTime = DateTimeOffset.UtcNow
                });
            }
            catch (ServerLicenseUnavailableException)
            {
                return Results.StatusCode(StatusCodes.Status402PaymentRequired);
            }
        }).RequireRateLimiting("device");
        group.MapPost("/device/heartbeat", (VerifyRequest request, PairingRegistry registry) =>
            registry.Verify(request.DeviceId, request.Token, true) ?
            Results.Ok(new { Valid = true }) : Results.Unauthorized()).RequireRateLimiting("device");
        group.MapPost("/device/sql-credential",
            (VerifyRequest request, PairingRegistry registry, AutoNetOptions options, HttpContext context) =>
            {
                // The Guid is parsed only after Verify succeeds, and a token that verifies with a
                // non-Guid id still gets 401.
                if (!registry.Verify(request.DeviceId, request.Token, false) ||
                    !Guid.TryParse(request.DeviceId, out var terminalId))
                    return Results.Unauthorized();
                try
                {
                    // Resolves the license from request services, then runs the same
                    // approved-count check as the license endpoint.
                    var grant = context.RequestServices.GetRequiredService<IServerNetworkLicense>().RequireCurrent();
                    if (registry.List().Count(r => r.Status == "Approved") > grant.MaxClients)
                        return Results.StatusCode(StatusCodes.Status402PaymentRequired);
                }
                catch (ServerLicenseUnavailableException)
                {
                    return Results.StatusCode(StatusCodes.Status402PaymentRequired);
                }
                // A non-Windows host, disabled provisioning or a data source without the "tcp:"
                // prefix (in any letter case) all give 503.
                if (!OperatingSystem.IsWindows() ||
                    !options.DirectSqlProvisioningEnabled ||
                    !options.SqlClientDataSource.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                // The store is optional here; when it is not registered the endpoint answers 503
                // rather than throwing.
                var store = context.RequestServices.GetService<TerminalCredentialStore>();
                if (store is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                // Only I/O, cryptographic and JSON failures while loading are turned into 503; any
                // other exception propagates.
                try
                {
                    var credential = store.Load(terminalId);
                    // The stored credential must belong to this server's Guid and name the
                    // configured database (ignoring case), or 503 is returned.
                    if (!Guid.TryParse(options.ServerId, out var serverId) ||
                        credential.ServerId != serverId ||
                        !string.Equals(credential.Database, options.SqlDatabaseName,
                        StringComparison.OrdinalIgnoreCase))
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    return Results.Ok(new
                    {
                        Version = 1,
                        credential.ServerId,
                        credential.TerminalId,
                        Server = options.SqlClientDataSource,
                        credential.Database,
                        credential.Login,
                        credential.Password
                    });
                }
                catch (Exception ex) when (ex is IOException or CryptographicException or System.Text.Json.JsonException)
                {
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
            }).RequireRateLimiting("device");
        return app;
    }
}
