using System.Security.Cryptography;
using System.Text;

namespace SELNOLIA.Security.Licensing;

/// <summary>
/// Verifica concesiones firmadas "LIC1.payload.firma" con la clave publica de
/// <see cref="SelnoliaLicenseTrust"/>. Payload (UTF-8, separado por '|'):
/// 1|LicenseId|LicenseType|HardwareToken|MaxClients|IssuedUnix|ValidFromUnix|ExpiresUnix.
/// Comprueba firma, equipo y coherencia del periodo; la vigencia en una fecha la decide
/// <see cref="LicensePeriodPolicy.IsActive"/>.
/// </summary>
public class SignedLicenseService
{
    private const string GrantPrefix = "LIC1";
    private const long ClockToleranceSeconds = 300;

    public LicenseGrant ValidateGrant(string signedGrant, string hardwareId, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(signedGrant))
            throw new InvalidOperationException("Concesion de licencia invalida.");
        if (string.IsNullOrWhiteSpace(hardwareId) || !hardwareId.Any(char.IsLetterOrDigit))
            throw new InvalidOperationException("No se pudo verificar la identidad de este equipo.");

        var parts = signedGrant.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != GrantPrefix)
            throw new InvalidOperationException("La concesion de licencia no tiene un formato valido.");

        var payload = FromBase64Url(parts[1]);
        var signature = FromBase64Url(parts[2]);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(SelnoliaLicenseTrust.PublicKeyPem);
        if (!ecdsa.VerifyData(
                payload,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidOperationException("La concesion de licencia no tiene una firma valida.");

        var segments = Encoding.UTF8.GetString(payload).Split('|');
        if (segments.Length != 8 || segments[0] != "1" ||
            string.IsNullOrWhiteSpace(segments[1]) || string.IsNullOrWhiteSpace(segments[2]) ||
            !int.TryParse(segments[4], out var maxClients) ||
            !long.TryParse(segments[5], out var issuedUnix) ||
            !long.TryParse(segments[6], out var validFromUnix) ||
            !long.TryParse(segments[7], out var expiresUnix) ||
            maxClients < 0 || issuedUnix < 0 || validFromUnix < 0 || expiresUnix <= validFromUnix)
            throw new InvalidOperationException("El contenido de la concesion de licencia no es valido.");

        var grant = new LicenseGrant(segments[1], segments[2], segments[3], maxClients,
            issuedUnix, validFromUnix, expiresUnix);

        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(grant.HardwareToken),
                Encoding.ASCII.GetBytes(CreateHardwareToken(hardwareId))))
            throw new InvalidOperationException("La concesion de licencia no corresponde a este equipo.");

        if (grant.IssuedUnix > now.ToUnixTimeSeconds() + ClockToleranceSeconds)
            throw new InvalidOperationException("La fecha del equipo es anterior a la emision de la licencia. Corrija la fecha.");

        return grant;
    }

    // Misma normalizacion que RecoverySupportCodeService.CreateHardwareToken.
    private static string CreateHardwareToken(string hardwareId)
    {
        var normalized = new string(hardwareId
            .Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))[..16]);
    }

    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var normal = value.Replace('-', '+').Replace('_', '/');
        normal = normal.PadRight(normal.Length + ((4 - normal.Length % 4) % 4), '=');
        try { return Convert.FromBase64String(normal); }
        catch (FormatException) { throw new InvalidOperationException("La concesion de licencia no tiene un formato valido."); }
    }
}
