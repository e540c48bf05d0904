/*
 * Tries two local SQL Server instances in order, using Windows authentication and the configured
 * database name. It saves the first connection whose database already has a dbo.Usuarios table.
 * Every attempt, whether it succeeds or fails, adds a line to the diagnostic text. That text is
 * returned in the result along with the chosen server and database.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// Busca, en LocalDB y SQL Express de este equipo, una base SELNOLIA existente cuando la
    /// conexion de Estandar no responde al iniciar. Solo guarda una base que ya contiene SELNOLIA.
    /// </summary>
    public sealed class DatabaseAutoRecoveryService
    {
        private static readonly string[] Servers = { @"(localdb)\MSSQLLocalDB", @".\SQLEXPRESS" };

        public DatabaseAutoRecoveryResult TryRecover(Exception startupException)
        {
            var diagnostic = new StringBuilder();
            diagnostic.AppendLine("Error original: " + startupException.Message);
            string database;
            try
            {
                // Only the catalog name is reused from the configured string; each candidate below
                // supplies its own server and credentials.
                database = new SqlConnectionStringBuilder(DatabaseService.ObtenerConnectionStringConfigurado()).InitialCatalog;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                database = "";
            }
            // A missing or blank catalog falls back to the default database name.
            if (string.IsNullOrWhiteSpace(database)) database = "SELNOLIA_Enterprise_DB";

            foreach (var server in Servers)
            {
                var candidate = SqlTransportPolicy.Normalize(new SqlConnectionStringBuilder
                {
                    DataSource = server,
                    InitialCatalog = database,
                    IntegratedSecurity = true,
                    ConnectTimeout = 10
                }.ConnectionString);
                try
                {
                    using var connection = new SqlConnection(candidate);
                    connection.Open();
                    using var command = new SqlCommand("SELECT OBJECT_ID(N'dbo.Usuarios', N'U');", connection);
                    // OBJECT_ID returns NULL when the table is absent, so a reachable database
                    // without the application schema is skipped rather than saved.
                    if (command.ExecuteScalar() is null or DBNull)
                    {
                        diagnostic.AppendLine($"{server}/{database}: la base existe, pero no contiene SELNOLIA.");
                        continue;
                    }
                    DatabaseService.GuardarConnectionString(candidate);
                    diagnostic.AppendLine($"{server}/{database}: base SELNOLIA encontrada y guardada.");
                    return new DatabaseAutoRecoveryResult(true, candidate, server, database, diagnostic.ToString());
                }
                catch (Exception ex) when (ex is SqlException or InvalidOperationException or PlatformNotSupportedException or
                    IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                {
                    // Only the listed exception types are caught here; any other exception
                    // propagates out of TryRecover.
                    diagnostic.AppendLine($"{server}/{database}: {ex.Message}");
                }
            }
            // On failure the database name is still reported, so the result shows what was
            // searched for.
            return new DatabaseAutoRecoveryResult(false, "", "", database, diagnostic.ToString());
        }
    }
}
