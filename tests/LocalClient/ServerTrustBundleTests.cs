/*
 * Tests ServerTrustBundle, which packs a server id, a display name and a public authority
 * certificate into encoded JSON. PublicAuthority makes throwaway self-signed P-256 certificates,
 * and ServerPreparationProtocolTests also uses them. Decode must refuse a certificate that no
 * longer matches its fingerprint and any unknown field. Create must refuse a certificate that is
 * not a certificate authority.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using SELNOLIA.LocalClient;
using Xunit;

namespace Selnolia.Tests.LocalClient;

public class ServerTrustBundleTests
{
    /// <summary>
    /// The authority flag sets the basic-constraints CA bit, so passing false yields a leaf that
    /// Create must refuse. Reloading from RawData returns a certificate without the private key.
    /// </summary>
    internal static X509Certificate2 PublicAuthority(bool authority = true)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=SELNOLIA test station authority", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // Validity starts five minutes back, so a slightly slow clock still sees the certificate
        // as valid, and it ends a day later.
        using var signed = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadCertificate(signed.RawData);
    }

    [Fact]
    public void A_public_authority_bundle_survives_encode_and_decode()
    {
        using var authority = PublicAuthority();
        var bundle = ServerTrustBundle.Create(Guid.NewGuid(), "Colmado Ana", authority);
        Assert.Equal(bundle, ServerTrustBundle.Decode(bundle.Encode()));
    }

    [Fact]
    public void A_bundle_whose_certificate_does_not_match_its_fingerprint_is_refused()
    {
        using var authority = PublicAuthority();
        using var other = PublicAuthority();
        var json = JsonNode.Parse(ServerTrustBundle.Create(Guid.NewGuid(), "Colmado Ana", authority).Encode())!;
        // Swapping in another authority's certificate while keeping everything else leaves the
        // recorded fingerprint pointing at the first certificate.
        json["AuthorityCertificate"] = Convert.ToBase64String(other.RawData);
        Assert.Throws<InvalidDataException>(() => ServerTrustBundle.Decode(Encoding.UTF8.GetBytes(json.ToJsonString())));
    }

    [Fact]
    public void Extra_fields_and_non_authority_certificates_are_refused()
    {
        using var authority = PublicAuthority();
        var json = JsonNode.Parse(ServerTrustBundle.Create(Guid.NewGuid(), "Colmado Ana", authority).Encode())!;
        // A PrivateKey field is refused as an unknown field.
        json["PrivateKey"] = "x";
        Assert.Throws<InvalidDataException>(() => ServerTrustBundle.Decode(Encoding.UTF8.GetBytes(json.ToJsonString())));
        using var leaf = PublicAuthority(authority: false);
        Assert.Throws<InvalidDataException>(() => ServerTrustBundle.Create(Guid.NewGuid(), "Colmado Ana", leaf));
    }
}
