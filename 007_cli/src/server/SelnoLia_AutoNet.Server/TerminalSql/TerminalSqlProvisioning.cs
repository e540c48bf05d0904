/*
 * Registers the direct SQL provisioning services when the options enable them, after checking the
 * platform and the required settings. It registers three singletons: an accounts object that gets
 * a factory for new, non-pooled, encrypted SqlConnections using Windows authentication, a
 * credential store under the storage root, and a coordinator that the container builds.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using SELNOLIA.Data.Networking;

public static class TerminalSqlProvisioning
{
    public static void Configure(IServiceCollection services, AutoNetOptions options)
    {
        // When disabled, nothing is registered and no settings are checked.
        if (!options.DirectSqlProvisioningEnabled) return;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows protected credentials required.");
        if (!Guid.TryParse(options.ServerId, out var serverId) || serverId == Guid.Empty ||
            string.IsNullOrWhiteSpace(options.SqlAdministrativeDataSource) || string.IsNullOrWhiteSpace(options.SqlDatabaseName))
            throw new InvalidOperationException("Explicit SQL server identity, destination and database required.");
        SqlConnectionStringBuilder connectionBuilder = new()
        {
            DataSource = options.SqlAdministrativeDataSource,
            InitialCatalog = options.SqlDatabaseName,
            IntegratedSecurity = true,
            TrustServerCertificate = false,
            Pooling = false,
            ConnectTimeout = 10
        };
        connectionBuilder["Encrypt"] = "True";
        // Without StorageDirectory, the root is CommonApplicationData/RENTATRO/SELNOLIA/AutoNet/
        // followed by the ServerId text as configured; otherwise the configured path is made
        // absolute.
        string root = string.IsNullOrWhiteSpace(options.StorageDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENTATRO", "SELNOLIA", "AutoNet", options.ServerId)
            : Path.GetFullPath(options.StorageDirectory);
        // Each factory call builds a new connection from the captured builder's string.
        services.AddSingleton(new TerminalSqlAccounts(serverId, options.SqlDatabaseName, () => new SqlConnection(connectionBuilder.ConnectionString)));
        services.AddSingleton(new TerminalCredentialStore(Path.Combine(root, "sql-credentials"), serverId));
        services.AddSingleton<TerminalAccessCoordinator>();
    }
}
