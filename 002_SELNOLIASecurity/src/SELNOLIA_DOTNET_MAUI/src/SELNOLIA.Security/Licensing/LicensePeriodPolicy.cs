namespace SELNOLIA.Security.Licensing;

/// <summary>
/// Vigencia de una concesion: desde ValidFromUnix (incluido) hasta ExpiresUnix (excluido).
/// </summary>
public static class LicensePeriodPolicy
{
    public static bool IsActive(LicenseGrant grant, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(grant);
        var currentUnix = now.ToUnixTimeSeconds();
        return currentUnix >= grant.ValidFromUnix && currentUnix < grant.ExpiresUnix;
    }
}
