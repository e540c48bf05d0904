/*
 * Encrypts and decrypts strings with Windows DPAPI in machine scope, using a fixed entropy value,
 * and stores the result as Base64 text. A value protected on one machine only unprotects on that
 * same machine with identical entropy bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Protege secretos locales con DPAPI en modo equipo.
/// No registra nunca el valor original.
/// </summary>
public static class CredentialProtectionService
{
    /// <summary>
    /// Unprotect must receive these exact bytes; changing them makes every stored value unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELNOLIA-Enterprise-SMTP-v1");

    public static string Proteger(string valor)
    {
        // Null or empty input returns an empty string without calling DPAPI.
        if (string.IsNullOrEmpty(valor)) return "";
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(valor), Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(data);
    }

    public static string Desproteger(string valorProtegido)
    {
        // Whitespace-only input also returns an empty string. Invalid Base64 throws
        // FormatException, and data from another machine or entropy throws CryptographicException.
        if (string.IsNullOrWhiteSpace(valorProtegido)) return "";
        var data = ProtectedData.Unprotect(Convert.FromBase64String(valorProtegido), Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(data);
    }
}
