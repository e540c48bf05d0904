/*
 * Builds and checks the two codes used in an assisted recovery. CreateRequestCode emits a REC1
 * code holding a random id, a hashed identity, a hashed hardware id and the issue time, guarded
 * only by a short unkeyed check value. ValidateGrant accepts a TRR1 code only if its ECDSA P-256
 * signature verifies against the embedded public key. The grant must also repeat the request's id
 * and hashes, match the current user and machine, and fall inside a time window. Both codes use
 * Base64Url text and a pipe-separated payload whose first field is the version "1".
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>Solicitud pública del equipo y autorización firmada para su recuperación asistida.</summary>
    public sealed record RecoverySupportRequest(
        string RequestId,
        string IdentityHash,
        string HardwareToken,
        long IssuedUnix);

    /// <summary>
    /// Holds a signed grant's fields as parsed from its payload, with times in Unix seconds.
    /// ValidateGrant returns one only when ExpiresUnix is later than IssuedUnix by at most three
    /// days.
    /// </summary>
    public sealed record RecoverySupportGrant(
        string RequestId,
        string IdentityHash,
        string HardwareToken,
        long IssuedUnix,
        long ExpiresUnix);

    public static class RecoverySupportCodeService
    {
        private const string RequestPrefix = "REC1";
        private const string GrantPrefix = "TRR1";
        private const string RequestPurpose = "SELNOLIA-RECOVERY-REQUEST-V1";

        // Clave pública P-256.
        private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZgb8O1cc351KjP8IXjFzKSF+iy0r\n" +
            "GZcZ9iReGmSOj6hx2a08WVslyi+XkjwoMB4d2LRTH/R/z/S5pMa8pF+lOg==\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// The payload is version|requestId|identityHash|hardwareToken|issuedUnix, and requestId is
        /// 32 uppercase hex characters. The result has the form REC1.payload.check, where check is
        /// 10 hex characters.
        /// </summary>
        public static string CreateRequestCode(
            string identity,
            string hardwareId)
        {
            var requestId = RandomNumberGenerator.GetHexString(
                32,
                lowercase: false);

            var issuedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = string.Join('|', "1", requestId,
                CreateIdentityHash(identity),
                CreateHardwareToken(hardwareId),
                issuedUnix.ToString());

            var payload64 = Base64Url(Encoding.UTF8.GetBytes(payload));
            var check = CreateRequestCheck(payload64);
            return $"{RequestPrefix}.{payload64}.{check}";
        }

        public static RecoverySupportRequest ParseRequestCode(string requestCode)
        {
            // The 2048-character cap is checked before trimming and splitting.
            if (string.IsNullOrWhiteSpace(requestCode) || requestCode.Length > 2048)
                throw new InvalidOperationException("Solicitud de soporte invalida.");

            var parts = requestCode.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != RequestPrefix)
                throw new InvalidOperationException("El código de solicitud no tiene un formato válido.");

            // The check is recomputed from the payload text and compared in fixed time. It uses no
            // key, so it detects typing errors in the code.
            if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(parts[2]),
                Encoding.ASCII.GetBytes(CreateRequestCheck(parts[1]))))
                throw new InvalidOperationException("El código de solicitud fue escrito incorrectamente.");

            // Text that passes the check but is not valid Base64 makes this line throw
            // FormatException instead of InvalidOperationException.
            var payloadText = Encoding.UTF8.GetString(FromBase64Url(parts[1]));
            var segments = payloadText.Split('|');
            if (segments.Length != 5 || segments[0] != "1" ||
                !long.TryParse(segments[4], out var issuedUnix))
                throw new InvalidOperationException("El contenido del código de solicitud no es válido.");

            return new RecoverySupportRequest(
                segments[1], segments[2], segments[3], issuedUnix);
        }

        public static RecoverySupportGrant ValidateGrant(
            string supportCode,
            string requestCode,
            string identity,
            string hardwareId)
        {
            return ValidateGrant(supportCode, requestCode, identity, hardwareId, PublicKeyPem, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Takes the key and the clock as arguments. The public overload passes the embedded key
        /// and the current UTC time.
        /// </summary>
        private static RecoverySupportGrant ValidateGrant(
            string supportCode,
            string requestCode,
            string identity,
            string hardwareId,
            string publicKey,
            DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(supportCode) || supportCode.Length > 4096)
                throw new InvalidOperationException("Codigo de soporte invalido.");

            // The request code is parsed first, so a malformed request code fails before the grant
            // is examined.
            var request = ParseRequestCode(requestCode);
            var parts = supportCode.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != GrantPrefix)
                throw new InvalidOperationException("El código de soporte no tiene un formato válido.");

            var payload64 = parts[1];
            var signature64 = parts[2];

            var payload = FromBase64Url(payload64);
            var signature = FromBase64Url(signature64);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKey);
            // The signature covers the decoded payload bytes rather than the Base64Url text. It
            // must be in the 64-byte r||s form, not DER.
            if (!ecdsa.VerifyData(
                    payload,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new InvalidOperationException("El código de soporte no tiene una firma válida.");

            var payloadText = Encoding.UTF8.GetString(payload);
            var segments = payloadText.Split('|');
            if (segments.Length != 6 || segments[0] != "1" ||
                !long.TryParse(segments[4], out var issuedUnix) ||
                !long.TryParse(segments[5], out var expiresUnix))
                throw new InvalidOperationException("El contenido del código de soporte no es válido.");

            var grant = new RecoverySupportGrant(
                segments[1],
                segments[2],
                segments[3],
                issuedUnix,
                expiresUnix);

            // Two separate matches are required. The grant must repeat the request's three fields,
            // and those must also equal the hashes of the identity and hardware id supplied now,
            // so a grant made for one user or machine fails on another.
            if (!EqualsFixed(grant.RequestId, request.RequestId) ||
                !EqualsFixed(grant.IdentityHash, request.IdentityHash) ||
                !EqualsFixed(grant.HardwareToken, request.HardwareToken))
                throw new InvalidOperationException("El código de soporte fue generado para otra solicitud.");

            if (!EqualsFixed(grant.IdentityHash, CreateIdentityHash(identity)) ||
                !EqualsFixed(grant.HardwareToken, CreateHardwareToken(hardwareId)))
                throw new InvalidOperationException("El código de soporte no corresponde a este usuario o equipo.");

            // Allows 300 seconds of clock skew. Example with currentUnix 1000000: a request issued
            // at 999000 and a grant issued at 999500 expiring at 1100000 passes. The same grant
            // expiring at 1300000 fails, because 1300000 - 999500 exceeds 259200 seconds, three
            // days. Every failure here is reported as expiry.
            var currentUnix = now.ToUnixTimeSeconds();
            if (grant.IssuedUnix < 0 || request.IssuedUnix < 0 ||
                grant.IssuedUnix > currentUnix + 300 ||
                grant.ExpiresUnix <= grant.IssuedUnix ||
                grant.ExpiresUnix - grant.IssuedUnix > 259200 ||
                grant.IssuedUnix < request.IssuedUnix - 300 ||
                request.IssuedUnix > currentUnix + 300 ||
                currentUnix >= grant.ExpiresUnix)
                throw new InvalidOperationException("El código de soporte está vencido.");

            return grant;
        }

        /// <summary>
        /// Hashes a fixed label and the request's three fields into 64 uppercase hex characters.
        /// The issue time is not part of the input.
        /// </summary>
        internal static string RequestConsumptionHash(RecoverySupportRequest request)
        {
            var value = $"SELNOLIA-SUPPORT-CONSUMPTION-V1|{request.RequestId}|" +
                $"{request.IdentityHash}|{request.HardwareToken}";
            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// Trimming and upper-casing make " abc " and "ABC" give the same hash. The SHA-256 digest
        /// is cut to its first 16 bytes, which yields 22 Base64Url characters once the padding is
        /// removed.
        /// </summary>
        public static string CreateIdentityHash(string identity)
        {
            var normalized = identity.Trim().ToUpperInvariant();
            return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))[..16]);
        }

        /// <summary>
        /// Only letters and digits are kept before upper-casing, so "ab-12:cd" and "AB12CD" give
        /// the same token. The digest is truncated to 16 bytes, as for the identity hash.
        /// </summary>
        public static string CreateHardwareToken(string hardwareId)
        {
            var normalized = new string(hardwareId
                .Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))[..16]);
        }

        /// <summary>
        /// Takes the first 10 hex characters of SHA-256 over the purpose string, a pipe and the
        /// payload text.
        /// </summary>
        private static string CreateRequestCheck(string payload64) =>
            Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(RequestPurpose + "|" + payload64))).Substring(0, 10);

        /// <summary>
        /// FixedTimeEquals returns false when the lengths differ. ASCII encoding turns each
        /// non-ASCII character into "?".
        /// </summary>
        private static bool EqualsFixed(string left, string right) =>
            CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));

        private static string Base64Url(byte[] value) =>
            Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Restores the standard alphabet and pads to a multiple of four. A 22-character value gets
        /// two "=" because (4 - 22 % 4) % 4 = 2, while a 24-character value gets none.
        /// </summary>
        private static byte[] FromBase64Url(string value)
        {
            var normal = value.Replace('-', '+').Replace('_', '/');
            normal = normal.PadRight(
                normal.Length + ((4 - normal.Length % 4) % 4), '=');
            return Convert.FromBase64String(normal);
        }
    }
}
