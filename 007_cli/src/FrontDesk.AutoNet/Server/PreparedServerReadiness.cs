/*
 * Checks at host startup, before the manager runs, that direct SQL terminal provisioning is
 * prepared, and throws otherwise. It requires the provisioning option to be on. It then opens an
 * encrypted, unpooled Windows-authenticated connection to the configured database. One query then
 * confirms the database name, that the application role exists with no members, and that the
 * current identity holds five specific permissions.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using System.Data;
using System.Data.Common;

namespace SELNOLIA.AutoNet.Server;

public sealed class PreparedServerReadiness(AutoNetOptions options) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!options.DirectSqlProvisioningEnabled)
            throw new InvalidOperationException("Direct SQL terminal provisioning must be prepared before starting the manager.");
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = options.SqlAdministrativeDataSource,
            InitialCatalog = options.SqlDatabaseName,
            IntegratedSecurity = true,
            TrustServerCertificate = false,
            Pooling = false,
            ConnectTimeout = 15
        };
        // Encrypt is set as the string "True" through the indexer, and the server certificate must
        // validate because TrustServerCertificate is false.
        builder["Encrypt"] = "True";
        await using var sql = new SqlConnection(builder.ConnectionString);
        await sql.OpenAsync(cancellationToken);
        await VerifyAsync(sql, options.SqlDatabaseName, cancellationToken);
    }

    /// <summary>
    /// Public and taking any DbConnection, so the same checks can run on a connection opened
    /// elsewhere.
    /// </summary>
    public static async Task VerifyAsync(DbConnection connection, string expectedDatabase,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = """
            SELECT DB_NAME(),
                CASE WHEN EXISTS (SELECT 1 FROM sys.database_principals
                    WHERE name='SELNOLIA_NetworkApplication' AND type='R')
                    AND NOT EXISTS (SELECT 1 FROM sys.database_role_members
                    WHERE member_principal_id=DATABASE_PRINCIPAL_ID('SELNOLIA_NetworkApplication')) THEN 1 ELSE 0 END,
                HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY LOGIN'),
                HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY CONNECTION'),
                CASE WHEN CONVERT(int, SERVERPROPERTY('ProductMajorVersion')) >= 16
                    THEN HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER PERFORMANCE STATE')
                    ELSE HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') END,
                HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER ANY USER'),
                HAS_PERMS_BY_NAME('SELNOLIA_NetworkApplication', 'ROLE', 'ALTER');
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // A blank expected name always fails, and the name match ignores case.
        if (!await reader.ReadAsync(cancellationToken) || string.IsNullOrWhiteSpace(expectedDatabase)
            || !string.Equals(reader.GetString(0), expectedDatabase, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Prepared manager SQL database does not match its configuration.");
        // Column 1 is 1 only when the role exists and has no members.
        if (reader.IsDBNull(1) || Convert.ToInt32(reader.GetValue(1)) != 1)
            throw new InvalidOperationException("Prepare and review the SELNOLIA application role before starting the manager.");
        // Columns 2 to 6 are the permission checks. HAS_PERMS_BY_NAME gives NULL for an unknown
        // securable and 0 when the permission is missing, and both fail here.
        for (var column = 2; column <= 6; column++)
            if (reader.IsDBNull(column) || Convert.ToInt32(reader.GetValue(column)) != 1)
                throw new InvalidOperationException("The manager Windows identity lacks terminal provisioning permissions; no permissions were granted.");
    }

    /// <summary>
    /// No resources are held between calls, so stopping has nothing to do.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
