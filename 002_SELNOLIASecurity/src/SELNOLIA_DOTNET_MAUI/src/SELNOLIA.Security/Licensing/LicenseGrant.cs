namespace SELNOLIA.Security.Licensing;

/// <summary>
/// Concesion de licencia ya verificada (firma, equipo y coherencia del periodo).
/// Solo la devuelve <see cref="SignedLicenseService.ValidateGrant"/>.
/// </summary>
public sealed record LicenseGrant(
    string LicenseId,
    string LicenseType,
    string HardwareToken,
    int MaxClients,
    long IssuedUnix,
    long ValidFromUnix,
    long ExpiresUnix)
{
    public int DurationDays => (int)((ExpiresUnix - ValidFromUnix) / 86400);
}
