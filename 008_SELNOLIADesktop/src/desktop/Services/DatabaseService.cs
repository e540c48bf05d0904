/*
 * Works out which SQL connection string the desktop uses, based on the installed mode. Client mode
 * uses only a connection verified through UseDirectClientConnectionAsync. Server mode prefers a
 * string registered with UseVerifiedServerConnection. Otherwise the lookup order is a
 * DPAPI-protected per-user file (or the legacy machine-wide file before migration), then the
 * SELNOLIA_CONNECTION_STRING environment variable, then a LocalDB default. Each instance binds a
 * delegate through BindConnection, and in Client mode that delegate checks the mode and scope
 * again on every use. Verified strings are kept in static fields shared by all instances.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace SELNOLIA.Desktop.Services;

public class DatabaseService
{
    /// <summary>
    /// True from a successful client verification until the next verification begins.
    /// </summary>
    internal static bool HasVerifiedClientConnection =>
        Volatile.Read(ref verifiedClientConnection) is not null;

    internal static async Task UseDirectClientConnectionAsync(
        string connectionString,
        CancellationToken cancellationToken)
    {
        if (InstallationModeService.ReadInstalled() != InstallationMode.Client)
            throw new InvalidOperationException(
                "Direct Client routing requires Client mode.");
        // Cleared before verifying, so a verification that fails or is cancelled leaves no earlier
        // connection active. In the meantime RequireDirectDatabaseMode rejects direct database
        // use.
        Volatile.Write(ref verifiedClientConnection, null);
        var verified = await DirectSqlClientConnection.VerifyAsync(
            connectionString,
            cancellationToken);
        // A cancellation that arrives after verification has finished still discards the result.
        cancellationToken.ThrowIfCancellationRequested();
        Volatile.Write(ref verifiedClientConnection, verified);
    }

    internal static void UseVerifiedServerConnection(string connectionString)
    {
        if (InstallationModeService.ReadInstalled() !=
            InstallationMode.Server)
            throw new InvalidOperationException(
                "Verified server routing requires Server mode.");
        // Normalized once when stored, so ObtenerConnectionStringConfigurado returns it as is.
        Volatile.Write(
            ref verifiedServerConnection,
            Normalizar(connectionString));
    }

    /// <summary>
    /// Shared process-wide, and read and written through Volatile so other threads see the latest
    /// value.
    /// </summary>
    private static string? verifiedServerConnection;
    private static string? verifiedClientConnection;
    /// <summary>
    /// Called on each use of _connectionString, so the string is resolved again every time, not
    /// fixed at construction.
    /// </summary>
    private readonly Func<string> _connection;
    private string _connectionString => _connection();

    /// <summary>
    /// In Client mode without a verified connection, BindConnection throws, so constructing this
    /// class (or any class that creates one) throws too.
    /// </summary>
    public DatabaseService() => _connection = BindConnection();

    public string ObtenerConnectionString()
    {
        RequireDirectDatabaseMode();
        return _connectionString;
    }

    /// <summary>
    /// An explicit string, or any mode other than Client, gives a delegate that returns the string
    /// captured now. In Client mode the delegate rereads the configured string on each call, and
    /// throws if the mode changed or if server, catalog, user or integrated-security setting differ
    /// from those captured here. A changed password alone passes.
    /// </summary>
    internal static Func<string> BindConnection(
        string? explicitConnection = null)
    {
        var initial = explicitConnection ?? ObtenerConnectionStringConfigurado();
        if (explicitConnection is not null ||
            InstallationModeService.ReadInstalled() != InstallationMode.Client)
            return () => initial;

        // Keeps the scope captured at binding time. Once a client has been verified again against
        // another catalog, delegates bound earlier reject the new connection.
        var scope = new SqlConnectionStringBuilder(initial);
        return () =>
        {
            if (InstallationModeService.ReadInstalled() !=
                InstallationMode.Client)
                throw new UnauthorizedAccessException(
                    "La modalidad del espacio de trabajo cambio.");
            // Passes the current configured string through Validate before comparing its scope.
            var current = DirectSqlClientConnection.Validate(
                ObtenerConnectionStringConfigurado());
            var currentScope = new SqlConnectionStringBuilder(current);
            if (!string.Equals(
                    scope.DataSource,
                    currentScope.DataSource,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    scope.InitialCatalog,
                    currentScope.InitialCatalog,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    scope.UserID,
                    currentScope.UserID,
                    StringComparison.OrdinalIgnoreCase) ||
                scope.IntegratedSecurity != currentScope.IntegratedSecurity)
                throw new UnauthorizedAccessException(
                    "La conexion ya no corresponde al espacio de trabajo retenido.");
            return current;
        };
    }

    /// <summary>
    /// Priority: verified Client connection (required in that mode), verified Server connection,
    /// persisted file, environment variable, then the LocalDB default. Every result is normalized.
    /// </summary>
    public static string ObtenerConnectionStringConfigurado()
    {
        RequireDirectDatabaseMode();
        if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            return Volatile.Read(ref verifiedClientConnection) ??
                throw new InvalidOperationException(
                    "Falta comprobar la conexion SQL del Cliente.");
        if (InstallationModeService.ReadInstalled() ==
                InstallationMode.Server &&
            Volatile.Read(ref verifiedServerConnection)
                is string verifiedServer)
            return verifiedServer;
        // A persisted file takes precedence over the environment variable. An unreadable file
        // throws; there is no fallback to the next source.
        var persisted = LeerConnectionStringPersistido();
        if (!string.IsNullOrWhiteSpace(persisted))
        {
            return Normalizar(persisted);
        }

        // Tries the process, then the user, then the machine level, and takes the first value that
        // is not null.
        var environmentValue =
            Environment.GetEnvironmentVariable("SELNOLIA_CONNECTION_STRING")
            ?? Environment.GetEnvironmentVariable(
                "SELNOLIA_CONNECTION_STRING",
                EnvironmentVariableTarget.User)
            ?? Environment.GetEnvironmentVariable(
                "SELNOLIA_CONNECTION_STRING",
                EnvironmentVariableTarget.Machine);

        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return Normalizar(environmentValue);
        }

        // Reached only when no file or environment value exists.
        return Normalizar(DefaultConnectionString);
    }

    /// <summary>
    /// Reports whether any source other than the built-in default is set. Files are only checked
    /// for existence, not decrypted. The legacy file counts only while no migration marker exists.
    /// </summary>
    public static bool TieneConnectionStringConfiguradoExplicito()
    {
        if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            return Volatile.Read(ref verifiedClientConnection) is not null;
        if (InstallationModeService.ReadInstalled() ==
                InstallationMode.Server &&
            Volatile.Read(ref verifiedServerConnection) is not null)
            return true;
        return File.Exists(ConfigurationFile) ||
            (!File.Exists(LegacyMigrationMarker) &&
             File.Exists(LegacyConfigurationFile)) ||
            !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("SELNOLIA_CONNECTION_STRING")
                ?? Environment.GetEnvironmentVariable(
                    "SELNOLIA_CONNECTION_STRING",
                    EnvironmentVariableTarget.User)
                ?? Environment.GetEnvironmentVariable(
                    "SELNOLIA_CONNECTION_STRING",
                    EnvironmentVariableTarget.Machine));
    }

    public static void GuardarConnectionString(string connectionString)
    {
        RequireDirectDatabaseMode();
        // Allowed only outside Client mode, and only while no verified Server connection is
        // registered.
        RequireEditableLocalProfile();
        var normalized = Normalizar(connectionString);

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile)!);
        var plaintext = Encoding.UTF8.GetBytes(normalized);
        // Encrypted with DPAPI for the current Windows user, plus the fixed entropy. Only the same
        // user, with the same entropy, can decrypt it.
        var protectedBytes = ProtectedData.Protect(
            plaintext,
            Entropy,
            DataProtectionScope.CurrentUser);
        // The unique temporary name keeps concurrent saves from writing into the same file.
        var temporary = ConfigurationFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, protectedBytes);
        // The fully written temporary file replaces the configuration with overwrite, so a partial
        // write never stands in for the saved connection.
        File.Move(temporary, ConfigurationFile, true);
        File.SetAttributes(ConfigurationFile, FileAttributes.Hidden);
        // The marker makes LeerConnectionStringPersistido ignore the machine-wide legacy file from
        // now on.
        File.WriteAllText(
            LegacyMigrationMarker,
            "Migrated to Windows user storage.");
        // Wipes the UTF-8 copy of the plaintext once it has been encrypted.
        CryptographicOperations.ZeroMemory(plaintext);
    }

    /// <summary>
    /// Only Client mode without a verified connection is blocked. Every other mode passes.
    /// </summary>
    private static void RequireDirectDatabaseMode()
    {
        if (InstallationModeService.ReadInstalled() ==
                InstallationMode.Client &&
            Volatile.Read(ref verifiedClientConnection) is null)
            throw new InvalidOperationException(
                "Configure y compruebe la conexion SQL del Servidor. " +
                "Cliente no utilizara una base local como alternativa.");
    }

    /// <summary>
    /// Writes the marker before deleting the user file. With the marker present and no user file,
    /// the persisted lookup returns null, so the legacy file is not picked up again and resolution
    /// falls through to the environment variable or the default.
    /// </summary>
    public static void EliminarConnectionStringPersistido()
    {
        RequireEditableLocalProfile();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile)!);
        File.WriteAllText(
            LegacyMigrationMarker,
            "Legacy configuration explicitly disabled for this Windows user.");
        if (File.Exists(ConfigurationFile))
            File.Delete(ConfigurationFile);
    }

    private static void RequireEditableLocalProfile()
    {
        if (InstallationModeService.ReadInstalled() ==
            InstallationMode.Client)
            throw new InvalidOperationException(
                "Cliente no puede modificar el perfil SQL de Estandar.");
        if (InstallationModeService.ReadInstalled() ==
                InstallationMode.Server &&
            Volatile.Read(ref verifiedServerConnection) is not null)
            throw new InvalidOperationException(
                "La conexion del Servidor se administra desde su " +
                "preparacion; no se cambiara el perfil de Estandar.");
    }

    private static string? LeerConnectionStringPersistido() =>
        LeerConnectionStringPersistido(
            ConfigurationFile,
            LegacyConfigurationFile,
            LegacyMigrationMarker);

    private static string? LeerConnectionStringPersistido(
        string userFile,
        string legacyFile,
        string migrationMarker)
    {
        // The user file is chosen whenever it exists or the marker exists. For example, with a
        // marker but no user file, the user path is chosen, found missing, and null is returned.
        // The legacy file is read only before any migration or removal.
        var file = File.Exists(userFile) || File.Exists(migrationMarker)
            ? userFile
            : legacyFile;
        if (!File.Exists(file)) return null;
        try
        {
            // I/O, access and decryption failures are rethrown as InvalidOperationException with a
            // user-facing message. Other exceptions propagate unchanged.
            var plaintext = UnprotectPersistedConnectionString(File.ReadAllBytes(file));
            try
            {
                return Encoding.UTF8.GetString(plaintext);
            }
            finally
            {
                // Wipes the decrypted bytes. The returned string still holds the text.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (Exception ex) when (
            ex is IOException or
            UnauthorizedAccessException or
            CryptographicException)
        {
            throw new InvalidOperationException(
                "No se puede leer la conexion SQL protegida para este usuario Windows. " +
                "Configure la conexion para esta cuenta antes de iniciar.",
                ex);
        }
    }

    /// <summary>
    /// Moves a legacy machine-wide string into per-user storage only when there is no user file and
    /// no marker, but the legacy file exists. It rereads the legacy file and requires it to equal
    /// the validated string after normalization, so a change made during startup aborts the move
    /// instead of overwriting.
    /// </summary>
    public static void ConfirmarMigracionConexionValidada(
        string validatedConnectionString)
    {
        // A verified Server connection is not stored in a file, so there is nothing to migrate.
        if (InstallationModeService.ReadInstalled() ==
                InstallationMode.Server &&
            Volatile.Read(ref verifiedServerConnection) is not null) return;
        if (File.Exists(ConfigurationFile) ||
            File.Exists(LegacyMigrationMarker) ||
            !File.Exists(LegacyConfigurationFile)) return;
        // The marker and the user file are both absent here, so this reads the legacy file.
        var persisted = LeerConnectionStringPersistido();
        if (persisted is null ||
            !string.Equals(
                Normalizar(persisted),
                Normalizar(validatedConnectionString),
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                "La configuracion SQL cambio durante el arranque. Reintente sin sustituir la conexion anterior.");
        GuardarConnectionString(validatedConnectionString);
    }

    /// <summary>
    /// Tries the current-user scope first. If that fails, it tries the LocalMachine scope used by
    /// earlier storage. If both fail, the second CryptographicException reaches the caller.
    /// </summary>
    private static byte[] UnprotectPersistedConnectionString(byte[] protectedBytes)
    {
        try
        {
            return ProtectedData.Unprotect(
                protectedBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Compatibilidad con el almacenamiento per-machine anterior.
            var plaintext = ProtectedData.Unprotect(
                protectedBytes,
                Entropy,
                DataProtectionScope.LocalMachine);
            return plaintext;
        }
    }

    /// <summary>
    /// Parsing through SqlConnectionStringBuilder throws on malformed input. The transport policy
    /// is applied to every string, and a timeout of 0 or less becomes 15 seconds.
    /// </summary>
    private static string Normalizar(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        SqlTransportPolicy.Apply(builder);
        if (builder.ConnectTimeout <= 0)
            builder.ConnectTimeout = 15;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Any exception, including one thrown by the binding delegate when resolving the string, gives
    /// false. The connection is opened and then closed.
    /// </summary>
    public bool ProbarConexion()
    {
        try
        {
            using var connection =
                new SqlConnection(_connectionString);
            connection.Open();

            return true;
        }
        catch
        {
            return false;
        }
    }

    public string ObtenerEstadoConexion()
    {
        var conectado = ProbarConexion();

        return conectado
            ? "SQL Server: Conectado"
            : "SQL Server: Desconectado";
    }

    /// <summary>
    /// 32 bytes derived from a fixed label. Changing the label makes every file saved so far
    /// impossible to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("WELNETIX-BIOS-SELNOLIA-DATABASE-CONNECTION-V1"));
    /// <summary>
    /// Per-user location, so each Windows account keeps its own protected connection.
    /// </summary>
    private static readonly string ConfigurationFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WELNETIX BIOS",
        "SELNOLIA Enterprise",
        "db-connection.bin");
    /// <summary>
    /// Machine-wide location shared by all users. It is read only until the per-user marker exists.
    /// </summary>
    private static readonly string LegacyConfigurationFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "WELNETIX BIOS",
        "SELNOLIA Enterprise",
        "db-connection.bin");
    /// <summary>
    /// Static initializers run in textual order, so this must stay after ConfigurationFile, or it
    /// would be built from null.
    /// </summary>
    private static readonly string LegacyMigrationMarker =
        ConfigurationFile + ".legacy-migrated";

    /// <summary>
    /// LocalDB default, used only when no file or environment value is present.
    /// </summary>
    private const string DefaultConnectionString =
        @"Server=(localdb)\MSSQLLocalDB;Database=SELNOLIA_Enterprise_DB;Trusted_Connection=True;TrustServerCertificate=True;";

}
