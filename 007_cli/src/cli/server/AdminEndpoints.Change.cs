/*
 * Handles an admin approve or revoke of one device. It requires a reason and, for approvals only,
 * a current licence and a free client seat. It then delegates to TerminalAccessCoordinator when
 * that service is registered, or to the registry otherwise, and maps the result to an HTTP status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

public static partial class AdminEndpoints
{
    private static async Task<IResult> ChangeAsync(HttpContext context, string id, bool approve, AdminAction request)
    {
        // A null body, a blank reason or a trimmed reason longer than 400 characters gives 400.
        if (string.IsNullOrWhiteSpace(request?.Reason) || request.Reason.Trim().Length > 400)
            return Results.BadRequest();
        var registry = context.RequestServices.GetRequiredService<PairingRegistry>();
        if (approve)
        {
            try
            {
                var grant = context.RequestServices.GetRequiredService<IServerNetworkLicense>().RequireCurrent();
                // Example: with MaxClients 5 and 5 devices already Approved, an approval returns
                // 409 with client_seat_limit. Revokes skip this check.
                if (registry.List().Count(r => r.Status == "Approved") >= grant.MaxClients)
                    return Results.Conflict(new { code = "client_seat_limit" });
            }
            catch (ServerLicenseUnavailableException)
            {
                // A licence that cannot be verified or is out of period gives 402.
                return Results.StatusCode(StatusCodes.Status402PaymentRequired);
            }
        }
        // GetService returns null when the coordinator is not registered, so the registry-only
        // path is taken.
        var coordinator = context.RequestServices.GetService<TerminalAccessCoordinator>();
        var reason = request.Reason.Trim();
        var result = coordinator is null
            ? registry.Change(id, approve, reason, "admin")
            : await coordinator.ChangeAsync(id, approve, reason, "admin", context.RequestAborted);
        return result switch
        {
            PairingRegistry.ChangeResult.Updated => Results.NoContent(),
            PairingRegistry.ChangeResult.NotFound => Results.NotFound(),
            _ => Results.Conflict()
        };
    }
}
