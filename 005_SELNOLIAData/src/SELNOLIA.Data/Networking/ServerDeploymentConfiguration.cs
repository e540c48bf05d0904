/*
 * Writes a server's one-time configuration as two new files in one directory. One is a JSON
 * settings file with public values and an absolute certificate path. The other is a LocalMachine
 * DPAPI blob holding the pairing password, admin API key and certificate password. SaveNew
 * validates its input and refuses to run if either file exists. It writes the secrets first and
 * the settings second; if the settings write fails, it deletes the secrets file, so that failure
 * does not leave a lone secrets file. The plaintext secret bytes are zeroed whatever the outcome.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELNOLIA.Data.Networking;

/// <summary>Prepared Network Manager server configuration: public settings plus DPAPI-sealed secrets, read by the server at start.</summary>
public static class ServerDeploymentConfiguration
{
    /// <summary>
    /// The default target is RENTATRO\SELNOLIA\AutoNet under the common application data folder; a
    /// directory argument overrides it.
    /// </summary>
    public static string ServiceDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENTATRO", "SELNOLIA", "AutoNet");

    public static void SaveNew(ServerDeploymentOptions options, string certificatePath, string certificatePassword, string? directory = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Deployment secrets require Windows DPAPI.");
        // ServerId must parse to a non-empty Guid and ServerName must contain non-whitespace. The
        // three secrets only have to be non-empty, and the certificate file must exist at call
        // time. PublicHttpsOrigin and the SQL values are not checked.
        if (!Guid.TryParse(options.ServerId, out var serverId) || serverId == Guid.Empty ||
            string.IsNullOrWhiteSpace(options.ServerName) || string.IsNullOrEmpty(options.PairingPassword) ||
            string.IsNullOrEmpty(options.AdminApiKey) || string.IsNullOrEmpty(certificatePassword) ||
            string.IsNullOrWhiteSpace(certificatePath) || !File.Exists(certificatePath))
            throw new ArgumentException("Server identity, secrets and certificate are required.");
        var root = Path.GetFullPath(directory ?? ServiceDirectory);
        var settingsPath = Path.Combine(root, "server-settings.json");
        var secretsPath = Path.Combine(root, "server-secrets.dpapi");
        // This is a fast pre-check; WriteNew's CreateNew still refuses a file that appears after
        // it.
        if (File.Exists(settingsPath) || File.Exists(secretsPath))
            throw new IOException("A prepared server configuration already exists; it was not replaced.");
        // ServerId is normalised to the hyphenated "D" form, the name is trimmed, and
        // DirectSqlProvisioningEnabled is written as true whatever the options say.
        var settings = new JsonObject
        {
            ["AutoNet"] = new JsonObject
            {
                ["ServerId"] = serverId.ToString("D"),
                ["ServerName"] = options.ServerName.Trim(),
                ["PublicHttpsOrigin"] = options.PublicHttpsOrigin,
                ["DirectSqlProvisioningEnabled"] = true,
                ["SqlAdministrativeDataSource"] = options.SqlAdministrativeDataSource,
                ["SqlClientDataSource"] = options.SqlClientDataSource,
                ["SqlDatabaseName"] = options.SqlDatabaseName
            },
            ["Kestrel"] = new JsonObject
            {
                ["Certificates"] = new JsonObject { ["Default"] = new JsonObject { ["Path"] = Path.GetFullPath(certificatePath) } }
            }
        };
        // The anonymous type's member names become the JSON keys PairingPassword, AdminApiKey and
        // CertificatePassword.
        var secrets = JsonSerializer.SerializeToUtf8Bytes(new
        {
            options.PairingPassword,
            options.AdminApiKey,
            CertificatePassword = certificatePassword
        });
        try
        {
            // A reader has to pass the same entropy bytes to Unprotect; any change here makes
            // existing blobs unreadable.
            var entropy = Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Server.DeploymentSecrets.v1");
            Directory.CreateDirectory(root);
            // With LocalMachine scope, any account on this machine can unprotect the blob given
            // the entropy, not only the user who saved it.
            WriteNew(secretsPath, ProtectedData.Protect(secrets, entropy, DataProtectionScope.LocalMachine));
            // On failure the secrets file written just before is removed and the original
            // exception is rethrown.
            try { WriteNew(settingsPath, Encoding.UTF8.GetBytes(settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))); }
            catch { File.Delete(secretsPath); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(secrets); }
    }

    /// <summary>
    /// CreateNew throws IOException if the path exists. WriteThrough plus Flush(true) make the
    /// bytes reach the disk before the method returns.
    /// </summary>
    private static void WriteNew(string path, byte[] content)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(content);
        stream.Flush(true);
    }
}
