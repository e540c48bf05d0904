/*
 * Maps an admin API under /api/admin with a shared "admin" rate-limit policy, two endpoint filters
 * and five endpoints. Each request first gets no-cache headers, then must arrive over HTTPS and
 * carry a bearer key equal to the configured AdminApiKey before any handler runs. Read endpoints
 * return capped lists of terminals and audit entries from the PairingRegistry, and the approve and
 * revoke endpoints hand off to ChangeAsync under the stricter "admin-write" policy.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;


public sealed record AdminAction(string Reason);

public static partial class AdminEndpoints
{
    public static IEndpointRouteBuilder MapSelnoliaAdmin(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/admin")
            .RequireRateLimiting("admin");
        // Added first, so it wraps the auth filter and these headers are already on the response
        // when that filter returns 403 or 401.
        group.AddEndpointFilter(async (ctx, next) =>
        {
            ctx.HttpContext.Response.Headers.CacheControl="no-store, no-cache, max-age=0";
            ctx.HttpContext.Response.Headers.Pragma="no-cache";
            ctx.HttpContext.Response.Headers["X-Content-Type-Options"]="nosniff";
            return await next(ctx);
        });
        group.AddEndpointFilter(async (ctx, next) =>
        {
            if(!ctx.HttpContext.Request.IsHttps) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var options=ctx.HttpContext.RequestServices.GetRequiredService<AutoNetOptions>();
            var authorization=ctx.HttpContext.Request.Headers.Authorization.ToString();
            if(!authorization.StartsWith("Bearer ",StringComparison.OrdinalIgnoreCase)) return Results.Unauthorized();
            // Drops the seven characters of "Bearer ", then trims the remaining key.
            var supplied=authorization[7..].Trim();
            if(supplied.Length>512) return Results.Unauthorized();
            // Hashing both sides gives two 32-byte digests, so FixedTimeEquals compares equal
            // lengths whatever the key lengths are.
            var actual=SHA256.HashData(Encoding.UTF8.GetBytes(supplied));
            var expected=SHA256.HashData(Encoding.UTF8.GetBytes(options.AdminApiKey));
            return CryptographicOperations.FixedTimeEquals(actual,expected)?await next(ctx):Results.Unauthorized();
        });
        group.MapGet("/health",()=>Results.Ok(new{Status="online",ServerTime=DateTimeOffset.UtcNow}));
        // At most the first 5000 registry entries are returned, with lower-cased status.
        group.MapGet("/terminals",(PairingRegistry registry)=>
            Results.Ok(registry.List().Take(5000).Select(r=>new
            {
                TerminalId=r.DeviceId,
                r.DeviceName,
                Status=r.Status.ToLowerInvariant(),
                r.LastSeenUtc
            })));
        // Keeps the last 1000 entries in the order ReadAudit yields them.
        group.MapGet("/audit",(PairingRegistry registry)=>
            Results.Ok(registry.ReadAudit().TakeLast(1000).Select(a=>new
            {
                a.TimestampUtc,
                a.Action,
                a.TerminalId,
                a.Actor,
                a.Reason
            })));
        // Approve and revoke share ChangeAsync and differ only in the boolean, true for approve
        // and false for revoke.
        group.MapPost("/terminals/{id}/approve",(string id,AdminAction request,HttpContext context)=>
            ChangeAsync(context,id,true,request)).RequireRateLimiting("admin-write");
        group.MapPost("/terminals/{id}/revoke",(string id,AdminAction request,HttpContext context)=>
            ChangeAsync(context,id,false,request)).RequireRateLimiting("admin-write");
        return app;
    }
}
