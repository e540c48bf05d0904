using SELNOLIA.Security.Licensing;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Lleva la concesion ya verificada por SELNOLIA.Security al registro propio del escritorio.
/// </summary>
public static class SignedLicenseDataExtensions
{
    extension(SignedLicenseService)
    {
        public static SignedLicenseData ToLicenseData(LicenseGrant grant) =>
            new(grant.LicenseId, grant.LicenseType, grant.DurationDays);
    }
}
