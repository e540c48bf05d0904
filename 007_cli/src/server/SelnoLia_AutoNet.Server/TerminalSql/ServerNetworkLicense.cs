/*
 * Reads the activated signed licence grant from a LocalMachine DPAPI state file and validates it
 * against this machine's hardware id and the current time. It returns the grant only while its
 * period is active. Both inputs are delegates; the parameterless constructor wires the file reader
 * and the hardware reader, which yields an empty id off Windows. The state is re-read on every
 * call, and each listed failure type becomes ServerLicenseUnavailableException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELNOLIA.Security.Licensing;

/// <summary>The signed grant activated on this server (the desktop's DPAPI licence state), verified for this machine and period.</summary>
public sealed class ServerNetworkLicense(Func<string?> signedGrant, Func<string> hardwareId) : IServerNetworkLicense
{
    private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELNOLIA", "Licensing", "license-state-v3.bin");
    /// <summary>
    /// This must equal the entropy used when the state file was sealed, or Unprotect fails.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("WELNETIX-BIOS-SELNOLIA-LICENSE-STATE-V3"));
    private sealed record State(string SignedGrant);

    public ServerNetworkLicense() : this(ReadActivatedGrant,
        () => OperatingSystem.IsWindows() ? new HardwareIdentityReader().ObtenerHardwareId() : "") { }

    public LicenseGrant RequireCurrent()
    {
        try
        {
            // If there is no state file, the delegate returns null, which is passed on as an empty
            // string.
            var grant = new SignedLicenseService().ValidateGrant(signedGrant() ?? "", hardwareId(), DateTimeOffset.UtcNow);
            if (LicensePeriodPolicy.IsActive(grant, DateTimeOffset.UtcNow)) return grant;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or
            JsonException or InvalidOperationException or PlatformNotSupportedException)
        {
            // Only the listed exception types are wrapped; any other type propagates unchanged.
            throw new ServerLicenseUnavailableException("The server licence could not be verified.", ex);
        }
        // This point is reached when a grant validates but LicensePeriodPolicy reports it
        // inactive.
        throw new ServerLicenseUnavailableException("The server licence is outside its signed period.");
    }

    private static string? ReadActivatedGrant()
    {
        // A missing state file returns null instead of throwing.
        if (!File.Exists(StateFile)) return null;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows DPAPI is required.");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(StateFile), Entropy, DataProtectionScope.LocalMachine);
        try { return JsonSerializer.Deserialize<State>(plain)?.SignedGrant; }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
