/*
 * Stores one DPAPI LocalMachine file per terminal, named by the terminal id, holding the JSON of
 * its StoredTerminalCredential. The entropy is derived from the server id, so one server id's
 * store cannot open blobs sealed under another. Load decrypts the file and checks that its server
 * and terminal ids match before returning. Save replaces the file through a temporary file and a
 * move. Both zero their plaintext buffers afterwards.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Per-terminal SQL credentials, sealed with DPAPI (LocalMachine) under <c>sql-credentials/</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class TerminalCredentialStore
{
    private readonly string _directory;
    private readonly Guid _serverId;
    private readonly byte[] _entropy;

    public TerminalCredentialStore(string directory, Guid serverId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows DPAPI is required.");
        _directory = Path.GetFullPath(directory);
        _serverId = serverId;
        // The entropy is the 32-byte SHA-256 of a fixed prefix plus the server id in "D" form.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Server.TerminalSql:" + serverId.ToString("D")));
    }

    /// <summary>
    /// The "N" form is 32 hex digits without hyphens.
    /// </summary>
    private string PathFor(Guid terminalId) => Path.Combine(_directory, terminalId.ToString("N") + ".dpapi");

    public bool Exists(Guid terminalId) => File.Exists(PathFor(terminalId));

    /// <summary>
    /// Callers check Exists first, because File.ReadAllBytes throws for a missing file.
    /// </summary>
    public StoredTerminalCredential Load(Guid terminalId)
    {
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathFor(terminalId)), _entropy, DataProtectionScope.LocalMachine);
        try
        {
            var credential = JsonSerializer.Deserialize<StoredTerminalCredential>(plain)
                ?? throw new JsonException("Empty terminal credential.");
            // This rejects a blob that decrypts but carries another server's or terminal's ids,
            // such as a file copied to another terminal's name.
            if (credential.ServerId != _serverId || credential.TerminalId != terminalId)
                throw new JsonException("Terminal credential belongs to another identity.");
            return credential;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Save(StoredTerminalCredential credential)
    {
        Directory.CreateDirectory(_directory);
        var path = PathFor(credential.TerminalId);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var plain = JsonSerializer.SerializeToUtf8Bytes(credential);
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(plain, _entropy, DataProtectionScope.LocalMachine));
            // Moving with overwrite replaces any existing credential for that terminal in one
            // step; the finally block cleans up the temporary file if the move did not run.
            File.Move(temp, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
