/*
 * Builds a technical-support ZIP. It creates a timestamped folder under the support directory,
 * writes five text reports and can copy recent log files. It then compresses the folder into a ZIP
 * beside it and records a history row. Along the way, each check appends a status item (area,
 * OK/ADVERTENCIA/CRITICO, detail, recommendation) to the result model. The license, database, log
 * and history steps catch their own errors and turn them into items or a log warning, so the
 * package is still produced. Folder, file and ZIP errors propagate to the caller.
 */
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class TechnicalSupportPackageService
{
    private readonly DatabaseService _databaseService = new();
    private readonly LicenciaService _licenciaService = new();

    public TechnicalSupportPackageResultModel GenerarPaqueteSoporte(bool incluirUltimosLogs = true)
    {
        // Must run before any RuntimePathService directory is used.
        RuntimePathService.EnsureEnvironment();

        // Second resolution: two calls within the same second share this name. The folder is then
        // reused, its files overwritten, and the ZIP is rebuilt.
        var stamp = $"SELNOLIA-SOPORTE-{DateTime.Now:yyyyMMdd-HHmmss}";
        var supportRoot = RuntimePathService.EnsureSupportDirectory();
        var workDir = Path.Combine(supportRoot, stamp);
        Directory.CreateDirectory(workDir);

        // Fecha is read separately from the stamp and can differ from it by a fraction of a
        // second.
        var result = new TechnicalSupportPackageResultModel
        {
            Codigo = stamp,
            RutaCarpetaTrabajo = workDir,
            Fecha = DateTime.Now
        };

        // The first item is always OK and only records machine and Windows user.
        Agregar(result, "Sistema", "OK", $"Equipo: {Environment.MachineName}. Usuario Windows: {Environment.UserName}.", "Adjunte este paquete cuando solicite soporte técnico.");
        // Numbered names keep the files sorted. The license and database summaries also add items
        // to result as a side effect of building their text.
        EscribirArchivo(workDir, "01_sistema.txt", CrearResumenSistema());
        EscribirArchivo(workDir, "02_rutas_runtime.txt", RuntimePathService.Describe());
        EscribirArchivo(workDir, "03_licencia.txt", CrearResumenLicencia(result));
        EscribirArchivo(workDir, "04_base_datos.txt", CrearResumenBaseDatos(result));
        EscribirArchivo(workDir, "05_checklist_cliente.txt", CrearChecklistCliente());

        if (incluirUltimosLogs)
            CopiarUltimosLogs(result, workDir);

        // The ZIP goes in supportRoot, not inside workDir, so the archive is never part of the
        // folder it compresses.
        var zipPath = Path.Combine(supportRoot, stamp + ".zip");
        // ZipFile.CreateFromDirectory throws if the destination file already exists, so an older
        // ZIP with the same stamp is removed first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        // includeBaseDirectory false puts entries at the archive root, e.g. 01_sistema.txt and
        // Logs/....
        ZipFile.CreateFromDirectory(workDir, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
        result.RutaZip = zipPath;

        // Runs after RutaZip is set so the history row stores the final path; the working folder
        // is kept on disk.
        RegistrarHistorial(result);
        return result;
    }

    public void AbrirCarpetaSoporte()
    {
        var supportRoot = RuntimePathService.EnsureSupportDirectory();
        // UseShellExecute lets the shell open the folder path in the default file browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = supportRoot,
            UseShellExecute = true
        });
    }

    private string CrearResumenSistema()
    {
        var sb = new StringBuilder();
        sb.AppendLine("SELNOLIA Enterprise - Resumen de soporte técnico");
        sb.AppendLine($"Fecha: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Equipo: {Environment.MachineName}");
        sb.AppendLine($"Usuario Windows: {Environment.UserName}");
        sb.AppendLine($"Sistema operativo: {Environment.OSVersion}");
        sb.AppendLine($"Arquitectura 64 bits SO: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"Arquitectura 64 bits proceso: {Environment.Is64BitProcess}");
        sb.AppendLine($".NET: {Environment.Version}");
        sb.AppendLine($"Directorio aplicación: {AppContext.BaseDirectory}");
        sb.AppendLine($"ProgramData SELNOLIA: {RuntimePathService.ProgramDataRoot}");
        return sb.ToString();
    }

    private string CrearResumenLicencia(TechnicalSupportPackageResultModel result)
    {
        try
        {
            var estado = _licenciaService.ObtenerEstadoActual();
            Agregar(result, "Licencia", estado.EsValida ? "OK" : "ADVERTENCIA", estado.Mensaje, "Verifique serial y equipo autorizado si la licencia no está activa.");
            // Equipo ID is read with a second service call after the state is obtained.
            return
                $"Estado válido: {estado.EsValida}\n" +
                $"Tipo: {estado.Tipo}\n" +
                $"Inicio: {estado.FechaInicio:yyyy-MM-dd HH:mm:ss}\n" +
                $"Expira: {estado.FechaExpiracion:yyyy-MM-dd HH:mm:ss}\n" +
                $"Días restantes: {estado.DiasRestantes}\n" +
                $"Equipo ID: {_licenciaService.ObtenerEquipoId()}\n" +
                $"Mensaje: {estado.Mensaje}\n";
        }
        catch (Exception ex)
        {
            // If the license cannot be read, the report holds the full exception text and the item
            // carries only its message.
            Agregar(result, "Licencia", "ADVERTENCIA", ex.Message, "Revise archivos de licencia y permisos en ProgramData.");
            return "No fue posible leer la licencia: " + ex;
        }
    }

    private string CrearResumenBaseDatos(TechnicalSupportPackageResultModel result)
    {
        var sb = new StringBuilder();
        try
        {
            // The connection string is parsed only to print server, database and integrated-auth
            // flag, so any password in it never reaches the report.
            var cs = _databaseService.ObtenerConnectionString();
            var builder = new SqlConnectionStringBuilder(cs);
            sb.AppendLine($"Servidor: {builder.DataSource}");
            sb.AppendLine($"Base de datos: {builder.InitialCatalog}");
            sb.AppendLine($"Autenticación integrada: {builder.IntegratedSecurity}");
            sb.AppendLine("Contraseña/credenciales: ocultas por seguridad");
            sb.AppendLine();

            using var connection = new SqlConnection(cs);
            connection.Open();
            // Recorded as OK only after Open succeeds. If Open throws, the catch adds a CRITICO
            // item instead and no table is checked.
            Agregar(result, "SQL Server", "OK", "Conexión SQL Server correcta.", "Mantener respaldo antes de actualizaciones.");

            // Eighteen fixed table names, checked in this order. An exception partway through
            // stops the loop, but lines already appended remain in the report.
            foreach (var table in new[] { "Usuarios", "Roles", "Permisos", "AuditoriaEventos", "Productos", "Inventario", "Lotes", "Compras", "Ventas", "Caja", "CuentasPorCobrar", "CuentasPorPagar", "Comprobantes", "SecuenciasFiscales", "FacturasElectronicas", "DgiiFiscalConfiguracion", "DgiiFiscalLogs", "DgiiEnviosHistorial" })
            {
                var exists = TablaExiste(connection, table);
                var count = exists ? Contar(connection, table) : (int?)null;
                // N0 gives a thousands-grouped count in the current culture, e.g. 12345 as
                // "12,345" under en-US. A missing table is reported and not counted.
                sb.AppendLine(exists ? $"OK - {table}: {count:N0} registros" : $"FALTA - {table}: no existe");
                // Each missing table adds its own CRITICO item, so three missing tables give three
                // items.
                if (!exists)
                    Agregar(result, "BD", "CRITICO", $"Falta tabla {table}.", "Aplicar script oficial de BD o actualizaciones SQL antes de entregar a cliente.");
            }
        }
        catch (Exception ex)
        {
            Agregar(result, "SQL Server", "CRITICO", ex.Message, "Revise conexión SQL, nombre de servidor, permisos y existencia de la BD real.");
            sb.AppendLine("ERROR SQL: " + ex);
        }

        return sb.ToString();
    }

    private static string CrearChecklistCliente()
    {
        // Raw string literal: the indentation of the closing quotes is stripped from every line,
        // and the trailing empty line leaves a final newline.
        return """
        SELNOLIA Enterprise - Checklist rápido para soporte

        1. Confirmar que el cliente hizo respaldo antes del incidente.
        2. Confirmar versión instalada y fase/RC usada.
        3. Confirmar conexión SQL Server y nombre de BD.
        4. Confirmar si el error ocurre en venta, compra, caja, inventario, licencia o fiscal documental.
        5. Adjuntar captura del error y este ZIP de soporte.
        6. No compartir contraseñas SQL ni certificado PFX por canales inseguros.

        """;
    }

    private void CopiarUltimosLogs(TechnicalSupportPackageResultModel result, string trabajo)
    {
        try
        {
            var logs = RuntimePathService.EnsureLogsDirectory();
            var destino = Path.Combine(trabajo, "Logs");
            Directory.CreateDirectory(destino);
            // Takes up to ten files of any extension from the top level of the logs folder, newest
            // by last write time first.
            var archivos = new DirectoryInfo(logs).GetFiles("*.*").OrderByDescending(x => x.LastWriteTime).Take(10).ToArray();
            foreach (var archivo in archivos)
            {
                var dest = Path.Combine(destino, archivo.Name);
                // Overwrite true lets a reused working folder (same-second stamp) be refilled
                // without an IOException.
                archivo.CopyTo(dest, true);
            }
            Agregar(result, "Logs", "OK", $"Logs copiados: {archivos.Length}.", "Revise primero los logs más recientes.");
        }
        catch (Exception ex)
        {
            // A failure partway leaves the files already copied in the package; the OK item with
            // the count is then not added.
            Agregar(result, "Logs", "ADVERTENCIA", ex.Message, "Puede generar el paquete sin logs si el archivo está bloqueado.");
        }
    }

    private void RegistrarHistorial(TechnicalSupportPackageResultModel result)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // The insert runs only when the history table exists. Otherwise the batch does nothing
            // and no error is raised.
            const string sql = """
                IF OBJECT_ID('dbo.SoporteTecnicoHistorial', 'U') IS NOT NULL
                BEGIN
                    INSERT INTO dbo.SoporteTecnicoHistorial
                    (CodigoPaquete, RutaZip, TotalItems, Ok, Advertencias, Criticos, Equipo)
                    VALUES (@CodigoPaquete, @RutaZip, @TotalItems, @Ok, @Advertencias, @Criticos, @Equipo);
                END;
                """;

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@CodigoPaquete", result.Codigo);
            command.Parameters.AddWithValue("@RutaZip", result.RutaZip);
            command.Parameters.AddWithValue("@TotalItems", result.Total);
            command.Parameters.AddWithValue("@Ok", result.Ok);
            command.Parameters.AddWithValue("@Advertencias", result.Advertencias);
            command.Parameters.AddWithValue("@Criticos", result.Criticos);
            command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // SystemLogService swallows its own write failures, so this fallback cannot throw
            // further.
            new SystemLogService().Warning("Soporte técnico", "No fue posible registrar historial de paquete de soporte: " + ex.Message);
        }
    }

    private static bool TablaExiste(SqlConnection connection, string tabla)
    {
        const string sql = """
            SELECT COUNT(1)
            FROM sys.objects
            WHERE object_id = OBJECT_ID(@TablaCompleta)
              AND type = 'U';
            """;

        using var command = new SqlCommand(sql, connection);
        // Always checks the dbo schema. type 'U' limits the match to user tables, so a view with
        // the same name counts as missing.
        command.Parameters.AddWithValue("@TablaCompleta", "dbo." + tabla);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static int Contar(SqlConnection connection, string tabla)
    {
        // Table names cannot be parameters, so the name is bracket-quoted with any ] doubled, e.g.
        // a]b becomes [a]]b].
        var sql = "SELECT COUNT(1) FROM dbo.[" + tabla.Replace("]", "]]") + "];";
        using var command = new SqlCommand(sql, connection);
        // 30 seconds allows for counting large tables on a slow server.
        command.CommandTimeout = 30;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void EscribirArchivo(string directory, string filename, string content)
    {
        // Overwrites any existing file of the same name.
        File.WriteAllText(Path.Combine(directory, filename), content, Encoding.UTF8);
    }

    private static void Agregar(TechnicalSupportPackageResultModel result, string area, string estado, string detalle, string recomendacion)
    {
        // Only appends; the OK, warning and critical totals are read from result afterwards when
        // the history row is written.
        result.Items.Add(new TechnicalSupportItemModel
        {
            Area = area,
            Estado = estado,
            Detalle = detalle,
            Recomendacion = recomendacion
        });
    }
}
