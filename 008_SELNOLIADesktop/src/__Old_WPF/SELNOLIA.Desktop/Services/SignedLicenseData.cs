/*
 * Groups a license identifier, type and day count into one value.
 */
namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// As a positional record, two instances are equal when all three fields match.
    /// </summary>
    public sealed record SignedLicenseData(string LicenseId, string LicenseType, int DurationDays);
}
