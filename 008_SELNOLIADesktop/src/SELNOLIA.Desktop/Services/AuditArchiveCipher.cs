/*
 * Encrypt validates the passphrase, writes the fixed header and fills fresh random salt and nonce.
 * It then derives a key and seals the payload after the header. Decrypt checks the header, reads
 * salt, nonce and tag back from the same offsets, derives the key again and opens the payload.
 * Both methods share DeriveKey, and the derived key and passphrase bytes are zeroed once used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Cifrado de las copias externas de auditoria (.trinyaudit): AES-256-GCM con clave derivada de la
/// frase (PBKDF2-SHA256). Formato: "TRNYAUD1" | sal(16) | nonce(12) | etiqueta(16) | cifrado.
/// </summary>
public static class AuditArchiveCipher
{
    private static readonly byte[] Magic = "TRNYAUD1"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Iterations = 600_000;
    /// <summary>
    /// The header is 8 magic bytes + 16 + 12 + 16 = 52 bytes, so the output is always 52 bytes
    /// longer than the plaintext.
    /// </summary>
    private const int HeaderSize = 8 + SaltSize + NonceSize + TagSize;
    private const int MinimumPassphraseLength = 20;
    private const int MaximumPassphraseLength = 256;

    public static void ValidatePassphrase(ReadOnlySpan<char> passphrase)
    {
        if (passphrase.Length < MinimumPassphraseLength || passphrase.Length > MaximumPassphraseLength)
            throw new ArgumentException($"La frase debe tener de {MinimumPassphraseLength} a {MaximumPassphraseLength} caracteres.");
        // A length check alone would accept 20 spaces; this rejects a span that is entirely white
        // space.
        if (passphrase.IsWhiteSpace())
            throw new ArgumentException("La frase no puede estar en blanco.");
    }

    public static byte[] Encrypt(byte[] plain, ReadOnlySpan<char> passphrase)
    {
        ValidatePassphrase(passphrase);
        var result = new byte[HeaderSize + plain.Length];
        Magic.CopyTo(result, 0);
        var salt = result.AsSpan(8, SaltSize);
        var nonce = result.AsSpan(8 + SaltSize, NonceSize);
        var tag = result.AsSpan(8 + SaltSize + NonceSize, TagSize);
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(nonce);
        var key = DeriveKey(passphrase, salt);
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // The magic bytes are passed as associated data. They are not encrypted, but a changed
            // header fails the tag check on Decrypt.
            aes.Encrypt(nonce, plain, result.AsSpan(HeaderSize), tag, Magic);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        return result;
    }

    public static byte[] Decrypt(byte[] encrypted, ReadOnlySpan<char> passphrase)
    {
        // Decrypt does not call ValidatePassphrase. A wrong passphrase shows up as the AES-GCM tag
        // failure instead.
        if (encrypted.Length < HeaderSize || !encrypted.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("El archivo no es una copia de auditoria valida.");
        var salt = encrypted.AsSpan(8, SaltSize);
        var nonce = encrypted.AsSpan(8 + SaltSize, NonceSize);
        var tag = encrypted.AsSpan(8 + SaltSize + NonceSize, TagSize);
        var plain = new byte[encrypted.Length - HeaderSize];
        var key = DeriveKey(passphrase, salt);
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, encrypted.AsSpan(HeaderSize), tag, plain, Magic);
        }
        catch
        {
            // On tag failure the plaintext buffer is wiped before the exception propagates.
            CryptographicOperations.ZeroMemory(plain);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        return plain;
    }

    private static byte[] DeriveKey(ReadOnlySpan<char> passphrase, ReadOnlySpan<byte> salt)
    {
        // The buffer is sized for the worst-case UTF-8 expansion. Only the first count bytes feed
        // PBKDF2, and the whole buffer can be zeroed afterwards.
        var bytes = new byte[Encoding.UTF8.GetMaxByteCount(passphrase.Length)];
        try
        {
            int count = Encoding.UTF8.GetBytes(passphrase, bytes);
            return Rfc2898DeriveBytes.Pbkdf2(bytes.AsSpan(0, count), salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
