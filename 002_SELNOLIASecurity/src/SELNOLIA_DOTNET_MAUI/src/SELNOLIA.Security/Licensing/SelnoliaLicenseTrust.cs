using System.Text.Json;

namespace SELNOLIA.Security.Licensing;

/// <summary>
/// Confianza de licencias. La clave privada NUNCA vive aqui.
/// </summary>
public static class SelnoliaLicenseTrust
{
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZgb8O1cc351KjP8IXjFzKSF+iy0r
GZcZ9iReGmSOj6hx2a08WVslyi+XkjwoMB4d2LRTH/R/z/S5pMa8pF+lOg==
-----END PUBLIC KEY-----
""";
}
