/*
 * Builds, serializes and parses a JSON bundle that carries a station authority's public
 * certificate, its SHA-256 fingerprint, a server id and a business name. Create, Encode and Decode
 * all run Validate. Validate checks the identity fields and then calls OpenAuthority, which
 * recomputes the fingerprint and accepts the certificate only if it is a self-issued CA with a
 * 256-bit ECDSA key that chains to itself. Before deserializing, Decode enforces the byte limit
 * and requires exactly the six expected property names.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELNOLIA.LocalClient;

/// <summary>Out-of-band station authority import bundle. It contains no private key.</summary>
public sealed record ServerTrustBundle(
    int Schema, string Purpose, Guid ServerId, string BusinessName,
    string AuthorityCertificate, string AuthoritySha256)
{
    /// <summary>
    /// Byte limit used for Encode's output and Decode's input, so any bundle Encode returns also
    /// passes Decode's size check.
    /// </summary>
    public const int MaximumBytes = 16384;
    /// <summary>
    /// Shared by Encode and Decode: properties the record does not map are rejected, and nesting
    /// deeper than 4 fails.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 4,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static ServerTrustBundle Create(Guid id, string businessName, X509Certificate2 publicAuthority)
    {
        // A certificate with a private key is refused, so the bundle carries only public material.
        if (publicAuthority.HasPrivateKey) throw new InvalidDataException("Export only the public authority certificate.");
        var raw = publicAuthority.RawData;
        // Convert.ToHexString gives 64 uppercase hex characters, which matches Validate's length
        // rule and the ordinal comparison in OpenAuthority.
        var bundle = new ServerTrustBundle(1, "selnolia.station.server-trust.v1", id, businessName,
            Convert.ToBase64String(raw), Convert.ToHexString(SHA256.HashData(raw)));
        // Validating here makes a bad certificate fail at creation time, not when the bundle is
        // imported.
        bundle.Validate();
        return bundle;
    }

    public byte[] Encode()
    {
        Validate();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Trust bundle exceeds limit.");
        return bytes;
    }

    public static ServerTrustBundle Decode(byte[] bytes)
    {
        // Empty input, or input over MaximumBytes, is rejected before any parsing.
        if (bytes.Length is < 1 or > MaximumBytes) throw new InvalidDataException("Invalid trust bundle size.");
        using var parsed = JsonDocument.Parse(bytes, new() { MaxDepth = 4 });
        string[] allowed = ["Schema", "Purpose", "ServerId", "BusinessName", "AuthorityCertificate", "AuthoritySha256"];
        if (parsed.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid trust bundle.");
        var names = parsed.RootElement.EnumerateObject().Select(static property => property.Name).ToArray();
        // There must be six names, no two may differ only by case, and each must equal an allowed
        // name exactly. Together these mean the six allowed names appear once each; for example,
        // "schema" in place of "Schema" fails.
        if (names.Length != allowed.Length || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length ||
            names.Any(name => !allowed.Contains(name, StringComparer.Ordinal)))
            throw new InvalidDataException("Unknown or ambiguous trust bundle fields.");
        var bundle = JsonSerializer.Deserialize<ServerTrustBundle>(bytes, Json) ?? throw new InvalidDataException("Missing trust bundle.");
        bundle.Validate();
        return bundle;
    }

    internal X509Certificate2 OpenAuthority()
    {
        byte[] raw;
        // A base64 format error is rethrown as InvalidDataException, so callers handle a single
        // exception type.
        try { raw = Convert.FromBase64String(AuthorityCertificate); }
        catch (FormatException ex) { throw new InvalidDataException("Invalid authority encoding.", ex); }
        // The decoded DER must be 1 to 8192 bytes, and its uppercase-hex hash must equal
        // AuthoritySha256 exactly, so a lowercase fingerprint fails.
        if (raw.Length is < 1 or > 8192 || Convert.ToHexString(SHA256.HashData(raw)) != AuthoritySha256)
            throw new InvalidDataException("Authority fingerprint mismatch.");
        // On success the caller receives the certificate and must dispose it; the catch below
        // disposes it on any failure.
        var certificate = new X509Certificate2(raw);
        try
        {
            // If an extension appears twice, SingleOrDefault throws, and that exception also goes
            // through the catch.
            var basic = certificate.Extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();
            var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().SingleOrDefault();
            if (certificate.HasPrivateKey || !certificate.RawData.SequenceEqual(raw) ||
                !(basic?.CertificateAuthority == true && keyUsage != null && (keyUsage.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0 &&
                  certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData)))
                throw new InvalidDataException("Expected a self-issued public station authority.");
            // GetECDsaPublicKey returns null for a non-ECDSA key, and the pattern rejects null as
            // well as any size other than 256.
            using var key = certificate.GetECDsaPublicKey();
            if (key is not { KeySize: 256 } || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new InvalidDataException("Station authority must use ECDSA P-256.");
            // The chain trusts only this certificate as root, with no revocation check and no
            // downloads. Build therefore works offline, and a failure such as an expired
            // certificate throws.
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(certificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            if (!chain.Build(certificate))
                throw new InvalidDataException("Authority certificate is not currently valid.");
            return certificate;
        }
        catch { certificate.Dispose(); throw; }
    }

    private void Validate()
    {
        // Rules: schema 1, the fixed purpose string, a non-empty id, a business name of 1 to 80
        // characters with no surrounding whitespace and no control or format characters,
        // certificate text of at most 12,000 characters, and a fingerprint of exactly 64
        // characters.
        if (Schema != 1 || Purpose != "selnolia.station.server-trust.v1" || ServerId == Guid.Empty ||
            string.IsNullOrWhiteSpace(BusinessName) || BusinessName.Length > 80 || BusinessName != BusinessName.Trim() ||
            BusinessName.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format) ||
            AuthorityCertificate is null || AuthorityCertificate.Length > 12_000 || AuthoritySha256 is not { Length: 64 })
            throw new InvalidDataException("Invalid server trust identity.");
        // The authority is opened only to run its checks and is disposed at once.
        using var authority = OpenAuthority();
    }
}
