/*
 * Profile of an authenticated desktop session whose three optional fields are left out of JSON
 * output when null; Validate checks it against the identity the caller expects and throws
 * InvalidDataException on any mismatch or malformed field.
 */
using System.Text.Json.Serialization;
using SELNOLIA.Core;

namespace SELNOLIA.LocalClient;

public sealed record RemoteDesktopProfile(
    RemoteSessionIdentity Identity,
    string UserName,
    string DisplayName,
    string CompanyName,
    int RoleId,
    string RoleName,
    bool IsAdministrator
)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SalesWorkflowSettings? SalesWorkflow { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ServerTime { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BusinessScope { get; init; }

    public void Validate(RemoteSessionIdentity expected)
    {
        // The identity must equal the expected one and have positive user, company and branch ids;
        // the role id must be positive and each text field non-blank and at most 256 characters.
        if (
            Identity != expected
            || Identity is not { UserId: > 0, CompanyId: > 0, BranchId: > 0 }
            || RoleId <= 0
            || new[] { UserName, DisplayName, CompanyName, RoleName }.Any(value =>
                string.IsNullOrWhiteSpace(value) || value.Length > 256
            )
        )
            throw new InvalidDataException("Invalid authenticated desktop profile.");

        SalesWorkflow?.Validate();
        // A missing server time passes; only the MinValue sample is rejected.
        if (ServerTime == DateTimeOffset.MinValue)
            throw new InvalidDataException("Invalid server clock sample.");
        // BusinessScope must be exactly 64 ASCII hex digits with uppercase letters.
        if (
            BusinessScope is not null
            && (
                BusinessScope.Length != 64
                || BusinessScope.Any(c =>
                    !char.IsAsciiHexDigit(c)
                    || char.IsAsciiLetter(c) && !char.IsAsciiHexDigitUpper(c)
                )
            )
        )
            throw new InvalidDataException("Invalid business scope binding.");
    }
}
