/*
 * Builds a plain-text troubleshooting report after a startup failure. The report opens with a
 * header (local time, machine, Windows user) and then covers the saved connection: its settings, a
 * LocalDB listing, the SQL services found by PowerShell and a short live connection attempt. It
 * ends with the original exception message and fixed advice steps. The connection analysis and all
 * probes share one try, so if the saved connection string cannot be read or parsed, one failure
 * message replaces those sections while the header, original error and advice are still written.
 * The process helper and the connection probe turn their own failures into report text.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public sealed class DatabaseDiagnosticService
    {
        /// <summary>
        /// startupException must not be null, because its Message is read after the try block,
        /// where nothing catches.
        /// </summary>
        public string BuildStartupDiagnostic(Exception startupException)
        {
            var sb = new StringBuilder();

            sb.AppendLine("Diagnóstico de conexión SELNOLIA");
            // Uses local machine time with day first, e.g. 05/03/2024 14:07:09.
            sb.AppendLine($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"Equipo: {Environment.MachineName}");
            sb.AppendLine($"Usuario Windows: {Environment.UserDomainName}\\{Environment.UserName}");
            sb.AppendLine();

            try
            {
                var connectionString = DatabaseService.ObtenerConnectionStringConfigurado();
                var sqlBuilder = new SqlConnectionStringBuilder(connectionString);

                sb.AppendLine("Conexión configurada:");
                sb.AppendLine($"- Servidor: {sqlBuilder.DataSource}");
                sb.AppendLine($"- Base de datos: {sqlBuilder.InitialCatalog}");
                // Only the IntegratedSecurity flag is checked, so any other authentication mode is
                // reported as a SQL user.
                sb.AppendLine($"- Autenticación: {(sqlBuilder.IntegratedSecurity ? "Windows Authentication" : "Usuario SQL")}");
                sb.AppendLine($"- Timeout: {sqlBuilder.ConnectTimeout} segundos");
                sb.AppendLine($"- Tipo detectado: {DetectServerType(sqlBuilder.DataSource)}");
                sb.AppendLine();

                // The LocalDB section is written only when the data source names LocalDB. The
                // services section is always written, and the live probe runs last, after the
                // cheaper checks have been recorded.
                AppendLocalDbInfo(sb, sqlBuilder.DataSource);
                AppendSqlServiceInfo(sb);
                AppendConnectionProbe(sb, connectionString);
            }
            catch (Exception diagEx)
            {
                sb.AppendLine("No fue posible analizar la conexión guardada.");
                sb.AppendLine($"Detalle: {diagEx.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("Error original:");
            sb.AppendLine(startupException.Message);

            sb.AppendLine();
            sb.AppendLine("Acciones recomendadas:");
            sb.AppendLine("1. Reinicie la computadora y abra SELNOLIA nuevamente.");
            sb.AppendLine("2. Si usa LocalDB, verifique que Microsoft SQL Server LocalDB esté instalado.");
            sb.AppendLine("3. Si usa SQLEXPRESS, verifique que el servicio SQL Server esté iniciado.");
            sb.AppendLine("4. Si la base está en otra PC o servidor, confirme red, nombre del servidor y permisos.");
            sb.AppendLine("5. Envíe este diagnóstico completo al soporte de RENTATRO si el problema continúa.");

            return sb.ToString();
        }

        /// <summary>
        /// Checks run in order and the first match wins. ".\SQLEXPRESS" becomes "SQL Server
        /// Express" rather than local, and "(localdb)\MSSQLLocalDB" becomes LocalDB.
        /// "localhost,1433" falls through to remote because localhost is matched only exactly.
        /// </summary>
        private static string DetectServerType(string dataSource)
        {
            var ds = dataSource.Trim().ToLowerInvariant();

            if (ds.Contains("(localdb)")) return "SQL Server LocalDB";
            if (ds.Contains("sqlexpress")) return "SQL Server Express";
            if (ds == "." || ds == "(local)" || ds == "localhost" || ds.StartsWith(".\\")) return "SQL Server local";

            return "SQL Server remoto o personalizado";
        }

        private static void AppendLocalDbInfo(StringBuilder sb, string dataSource)
        {
            // The match ignores case, consistent with the lowercased check in DetectServerType.
            if (!dataSource.Contains("(localdb)", StringComparison.OrdinalIgnoreCase))
                return;

            sb.AppendLine("LocalDB:");

            var localDbList = RunCommand("sqllocaldb", "info", 5000);
            // RunCommand returns text for timeouts and launch errors, so this branch is reached
            // only when the command ran and printed nothing.
            if (string.IsNullOrWhiteSpace(localDbList))
            {
                sb.AppendLine("- No se pudo ejecutar sqllocaldb. LocalDB puede no estar instalado o no estar en PATH.");
            }
            else
            {
                sb.AppendLine(localDbList.Trim());
            }

            // For "(localdb)\MSSQLLocalDB" this yields "MSSQLLocalDB". With no instance part, the
            // second query is skipped.
            var localDbName = ExtractLocalDbInstanceName(dataSource);
            if (!string.IsNullOrWhiteSpace(localDbName))
            {
                // Quote characters are removed so the name cannot close the quoted argument early.
                var instanceInfo = RunCommand("sqllocaldb", $"info \"{localDbName.Replace("\"", string.Empty)}\"", 5000);
                if (!string.IsNullOrWhiteSpace(instanceInfo))
                {
                    sb.AppendLine();
                    sb.AppendLine($"Instancia LocalDB {localDbName}:");
                    sb.AppendLine(instanceInfo.Trim());
                }
            }

            sb.AppendLine();
        }

        private static void AppendSqlServiceInfo(StringBuilder sb)
        {
            sb.AppendLine("Servicios SQL detectados:");

            // Lists services whose names start with MSSQL or SQL as a formatted table string, with
            // an 8-second limit.
            var output = RunCommand(
                "powershell",
                "-NoProfile -Command \"Get-Service -Name 'MSSQL*','SQL*' -ErrorAction SilentlyContinue | Select-Object Name,Status,DisplayName | Format-Table -AutoSize | Out-String\"",
                8000
            );

            if (string.IsNullOrWhiteSpace(output))
            {
                sb.AppendLine("- No se detectaron servicios SQL por PowerShell.");
            }
            else
            {
                sb.AppendLine(output.Trim());
            }

            sb.AppendLine();
        }

        private static void AppendConnectionProbe(StringBuilder sb, string connectionString)
        {
            sb.AppendLine("Prueba de conexión:");

            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                // Caps the probe timeout between 1 and 5 seconds: 0 or negative becomes 5, 30
                // becomes 5, and 3 stays 3. This keeps the report from waiting the full configured
                // timeout.
                builder.ConnectTimeout = Math.Max(1, Math.Min(builder.ConnectTimeout <= 0 ? 5 : builder.ConnectTimeout, 5));

                using var conn = new SqlConnection(builder.ConnectionString);
                conn.Open();

                sb.AppendLine("- Resultado: conectado correctamente.");
                sb.AppendLine($"- SQL Server: {conn.ServerVersion}");
            }
            catch (Exception ex)
            {
                sb.AppendLine("- Resultado: falló la conexión.");
                sb.AppendLine($"- Detalle: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the trimmed text after the last backslash, or empty when there is no backslash
        /// or it is the final character, as in "(localdb)\".
        /// </summary>
        private static string ExtractLocalDbInstanceName(string dataSource)
        {
            var slash = dataSource.LastIndexOf('\\');
            if (slash < 0 || slash + 1 >= dataSource.Length)
                return string.Empty;

            return dataSource[(slash + 1)..].Trim();
        }

        /// <summary>
        /// Never throws to its caller. It returns stdout, with stderr appended on a new line when
        /// stderr is not blank, or a timeout or launch-failure message instead.
        /// </summary>
        private static string RunCommand(string fileName, string arguments, int timeoutMs)
        {
            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                process.Start();

                // Output is read only after the process has exited within the limit.
                if (!process.WaitForExit(timeoutMs))
                {
                    // Kills the whole process tree. Errors while killing are ignored so the
                    // timeout message is still returned.
                    try { process.Kill(true); } catch { }
                    return "La consulta tardó demasiado y fue cancelada.";
                }

                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = process.StandardError.ReadToEnd();

                return string.IsNullOrWhiteSpace(stderr) ? stdout : $"{stdout}{Environment.NewLine}{stderr}";
            }
            catch (Exception ex)
            {
                return $"No se pudo ejecutar {fileName}: {ex.Message}";
            }
        }
    }
}
