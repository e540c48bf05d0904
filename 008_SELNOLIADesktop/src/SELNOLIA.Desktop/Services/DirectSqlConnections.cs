/*
 * Builds, checks and stores SQL connection strings for two installation roles. For the client,
 * Validate rejects local connections and connections that skip certificate checks. VerifyAsync
 * also opens the connection and confirms the catalog, and the client profile stores the validated
 * string encrypted with DPAPI for the current Windows user. For the server, a JSON profile keeps
 * only server and database and rebuilds a Windows-authentication string on load. PrepareAsync
 * opens the normalized connection before handing it to DatabaseService, InspectAsync reports the
 * live connection's properties, and discovery lists the instances seen on the network.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>Conexion SQL directa del Cliente: solo la base central, con certificado validado.</summary>
internal static class DirectSqlClientConnection
{
    internal static string Validate(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Falta la conexion SQL del Servidor.");
        var builder = new SqlConnectionStringBuilder(connectionString);
        // The data source is trimmed before the checks, so a value of only spaces counts as empty.
        var dataSource = builder.DataSource.Trim();
        if (dataSource.Length == 0 || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            throw new ArgumentException("La conexion del Cliente requiere servidor y base central.");
        // The (localdb) and lpc: prefixes and an attached file name each point at this machine
        // rather than a central server.
        if (dataSource.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase) ||
            dataSource.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(builder.AttachDBFilename))
            throw new ArgumentException("Cliente no utilizara una base local como alternativa.");
        // Encrypt Optional would allow an unencrypted link, and TrustServerCertificate skips the
        // certificate check, so both are refused.
        if (builder.TrustServerCertificate || builder.Encrypt == SqlConnectionEncryptOption.Optional)
            throw new ArgumentException("La conexion del Cliente debe validar el certificado del Servidor.");
        // SQL logins need both a user id and a password; Windows authentication needs neither.
        if (!builder.IntegratedSecurity &&
            (string.IsNullOrWhiteSpace(builder.UserID) || string.IsNullOrEmpty(builder.Password)))
            throw new ArgumentException("La conexion del Cliente requiere su cuenta SQL.");
        // With PersistSecurityInfo set to false, the password cannot be read back from an open
        // connection's ConnectionString.
        builder.PersistSecurityInfo = false;
        // A timeout of zero (no limit) or a negative one becomes 15 seconds; a positive timeout is
        // kept.
        if (builder.ConnectTimeout <= 0) builder.ConnectTimeout = 15;
        return builder.ConnectionString;
    }

    internal static async Task<string> VerifyAsync(string connectionString, CancellationToken cancellationToken)
    {
        var validated = Validate(connectionString);
        await using var connection = new SqlConnection(validated);
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand("SELECT DB_NAME();", connection);
        // DB_NAME reports the database actually opened. A mismatch, ignoring case, means the
        // server did not open the requested catalog.
        var database = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken));
        if (!string.Equals(database, new SqlConnectionStringBuilder(validated).InitialCatalog, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SQL no abrio la base central seleccionada.");
        return validated;
    }
}

/// <summary>Conexion verificada del Cliente, protegida con DPAPI para este usuario de Windows.</summary>
internal static class DirectSqlClientProfile
{
    /// <summary>
    /// Fixed extra entropy for DPAPI: the data can only be unprotected with these same bytes and
    /// under the same Windows user.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("WELNETIX-BIOS-SELNOLIA-DIRECT-SQL-CLIENT-V1"));
    private static string ProfileFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WELNETIX BIOS", "SELNOLIA Enterprise", "direct-sql-client.bin");

    internal static string? Load()
    {
        if (!File.Exists(ProfileFile)) return null;
        // Unprotect throws a CryptographicException if another Windows user or different entropy
        // produced the file, and that exception is not caught here.
        var plaintext = ProtectedData.Unprotect(File.ReadAllBytes(ProfileFile), Entropy, DataProtectionScope.CurrentUser);
        // The decrypted text is validated again, so a stored string that no longer meets the
        // client rules throws instead of being returned.
        try { return DirectSqlClientConnection.Validate(Encoding.UTF8.GetString(plaintext)); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    internal static void Save(string connectionString)
    {
        var plaintext = Encoding.UTF8.GetBytes(DirectSqlClientConnection.Validate(connectionString));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile)!);
            // The profile is written to a unique temp file and then moved over the target with
            // overwrite, so an interrupted write leaves the old profile in place.
            var temporary = ProfileFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser));
            File.Move(temporary, ProfileFile, true);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
}

/// <summary>
/// SQL local y base existente del Servidor, con autenticacion de Windows; no guarda secretos.
/// </summary>
public static class DirectSqlServerProfile
{
    private static string ProfileFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WELNETIX BIOS", "SELNOLIA Enterprise", "direct-sql-server.json");

    public static string? Load() => Load(ProfileFile);

    public static void Save(string connectionString) => Save(connectionString, ProfileFile);

    public static string? Load(string path)
    {
        if (!File.Exists(path)) return null;
        var profile = JsonSerializer.Deserialize<Profile>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("El perfil del Servidor no es valido.");
        if (profile.Schema != 1) throw new InvalidDataException("Version de perfil del Servidor no compatible.");
        // Only server and database are stored. The connection string is rebuilt here with Windows
        // authentication, so other options in the saved source string are lost.
        return Build(profile.Server, profile.Database);
    }

    public static void Save(string connectionString, string path)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        // Anything other than pure Windows authentication is refused, so no credential is ever
        // written to the JSON.
        if (!builder.IntegratedSecurity || !string.IsNullOrEmpty(builder.UserID) || !string.IsNullOrEmpty(builder.Password))
            throw new ArgumentException("El Servidor usa la autenticacion de Windows; no se guardan cuentas SQL.");
        var profile = new Profile(1, builder.DataSource, builder.InitialCatalog);
        // Called only for its checks, so an invalid server or database throws before anything is
        // written.
        Build(profile.Server, profile.Database);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(profile));
        File.Move(temporary, path, true);
    }

    private static string Build(string server, string database)
    {
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database) ||
            server.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El Servidor requiere SQL local y una base existente, no LocalDB.");
        return new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            IntegratedSecurity = true
        }.ConnectionString;
    }

    private sealed record Profile(int Schema, string Server, string Database);
}

/// <summary>Comprueba el SQL del Servidor y lo fija como conexion verificada de este arranque.</summary>
internal static class DirectSqlServerStartupService
{
    internal static async Task PrepareAsync(CancellationToken cancellationToken, string connectionString)
    {
        // The installed mode is read before SQL is touched, so a client installation fails at
        // once.
        if (InstallationModeService.ReadInstalled() != InstallationMode.Server)
            throw new InvalidOperationException("Solo disponible en la configuracion Servidor.");
        var builder = new SqlConnectionStringBuilder(connectionString);
        if (!builder.IntegratedSecurity || string.IsNullOrWhiteSpace(builder.InitialCatalog) ||
            builder.DataSource.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Seleccione SQL local con autenticacion de Windows y la base existente.");
        // The normalized string is both what gets opened and what DatabaseService receives, so
        // both use the same transport settings.
        var normalized = SqlTransportPolicy.Normalize(builder.ConnectionString);
        await using (var connection = new SqlConnection(normalized))
            await connection.OpenAsync(cancellationToken);
        // Checked again after the open, so a cancellation that arrives just then does not install
        // the connection.
        cancellationToken.ThrowIfCancellationRequested();
        DatabaseService.UseVerifiedServerConnection(normalized);
    }
}

/// <summary>Estado del SQL del Servidor para recibir Clientes directos; solo lectura.</summary>
internal sealed record DirectSqlServerReadiness(
    string Server,
    string Database,
    bool WindowsAuthenticationOnly,
    string Transport,
    bool Encrypted)
{
    internal static async Task<DirectSqlServerReadiness> InspectAsync(string connectionString, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        // Runs on the inspecting connection itself. @@SPID selects this session's row in
        // sys.dm_exec_connections, so transport and encryption describe this link only.
        await using var command = new SqlCommand("""
            SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)), DB_NAME(),
                CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS int), c.net_transport, c.encrypt_option
            FROM sys.dm_exec_connections c WHERE c.session_id = @@SPID;
            """, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("SQL no informo el estado de esta conexion.");
        // IsIntegratedSecurityOnly equal to 1 means SQL logins are off. encrypt_option is text,
        // and only TRUE in any case counts as encrypted.
        return new DirectSqlServerReadiness(reader.GetString(0), reader.GetString(1), reader.GetInt32(2) == 1,
            reader.GetString(3), string.Equals(reader.GetString(4), "TRUE", StringComparison.OrdinalIgnoreCase));
    }

    internal string Describe() =>
        $"SQL: {Server}\nBase: {Database}\n" +
        (WindowsAuthenticationOnly
            ? "Autenticacion: solo Windows. Los Clientes con cuenta SQL requieren autenticacion mixta.\n"
            : "Autenticacion: Windows y SQL.\n") +
        $"Transporte de esta conexion: {Transport}\n" +
        (Encrypted ? "Cifrado: activo." : "Cifrado: no activo en esta conexion; los Clientes exigiran un certificado valido.");
}

/// <summary>Busca instancias SQL anunciadas por SQL Browser en la red local.</summary>
internal static class DirectSqlDiscovery
{
    /// <summary>
    /// The enumerator blocks, so it runs on a pool thread. The token can cancel the work before it
    /// starts or after the scan, but not during the scan.
    /// </summary>
    internal static Task<string[]> FindAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            using DataTable sources = SqlDataSourceEnumerator.Instance.GetDataSources();
            cancellationToken.ThrowIfCancellationRequested();
            // Each row gives the server name, or server\instance when an instance name is present.
            // Blank names are dropped and duplicates merged, ignoring case, before sorting.
            return sources.Rows.Cast<DataRow>()
                .Select(row => Convert.ToString(row["ServerName"]) +
                    (row["InstanceName"] is string instance && instance.Length > 0 ? "\\" + instance : ""))
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }, cancellationToken);
}
