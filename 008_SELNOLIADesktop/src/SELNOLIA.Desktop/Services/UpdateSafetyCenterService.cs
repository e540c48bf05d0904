/*
 * Runs a fixed list of update-readiness checks (database connection and tables, migrations,
 * backups, runtime folders, shipped assets, license, support package, version, published update
 * and disk space) and rolls them into one summary with counts, a percentage, an overall status and
 * a next action. Each check catches its own exceptions and turns them into a failed result, so a
 * single broken check cannot stop the others. SQL checks share a connection string from one
 * DatabaseService instance and open a new connection per query. The summary can then be written to
 * a timestamped CSV file.
 */
using System.Reflection;
using System.Text;
using System.IO;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class UpdateSafetyCenterService
{
    /// <summary>
    /// Gives the connection string for every SQL check; each helper opens and disposes its own
    /// connection rather than keeping one open.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// The web check is awaited first. The blocking local checks, which use synchronous SQL and
    /// file I/O, then run on the thread pool through Task.Run, and the web result is slotted into
    /// the list in its fixed place.
    /// </summary>
    public async Task<UpdateSafetySummaryModel> EvaluarAsync()
    {
        var webCheck = await EvaluarActualizacionWebAsync().ConfigureAwait(false);

        return await Task.Run(() => EvaluarLocal(webCheck)).ConfigureAwait(false);
    }

    private UpdateSafetySummaryModel EvaluarLocal(UpdateSafetyCheckModel webCheck)
    {
        // List position sets both the Orden number and which failure ObtenerSiguienteAccion
        // reports first.
        var checks = new List<UpdateSafetyCheckModel>
        {
            EvaluarConexionSql(),
            EvaluarMigraciones(),
            EvaluarRespaldoReciente(),
            EvaluarCarpetasRuntime(),
            EvaluarAssets(),
            EvaluarLicencia(),
            EvaluarPaqueteSoporte(),
            EvaluarVersionAplicacion(),
            webCheck,
            EvaluarTablasCriticas(),
            EvaluarEspacioLibre()
        };

        // Orden is assigned here, 1-based, after the list is built, so the check factories leave
        // it unset.
        for (var i = 0; i < checks.Count; i++)
            checks[i].Orden = i + 1;

        var correctas = checks.Count(x => x.EstaCorrecto);
        var criticas = checks.Count(x => x.EsCritico && !x.EstaCorrecto);
        var advertencias = checks.Count(x => !x.EsCritico && !x.EstaCorrecto);
        // For example, 9 correct out of 11 gives 9/11*100 = 81.818..., rounded to 81.82. The zero
        // guard stops a division by zero.
        var porcentaje = checks.Count == 0 ? 0 : Math.Round((decimal)correctas / checks.Count * 100m, 2);

        return new UpdateSafetySummaryModel
        {
            Total = checks.Count,
            Correctas = correctas,
            Advertencias = advertencias,
            Criticas = criticas,
            PorcentajeSeguro = porcentaje,
            EstadoGeneral = criticas > 0 ? "No actualizar todavía" : advertencias > 0 ? "Actualizar con precaución" : "Listo para actualizar",
            SiguienteAccion = ObtenerSiguienteAccion(checks),
            Validaciones = checks
        };
    }

    /// <summary>
    /// Writes one row per validation to the reports folder and returns the full path. Text fields
    /// are quoted through Csv, while Orden and the Si/No flag are written bare.
    /// </summary>
    public string ExportarReporte(UpdateSafetySummaryModel resumen)
    {
        var directory = RuntimePathService.EnsureReportsDirectory();
        // The file name carries the local time down to the second.
        var fileName = $"SELNOLIA_Actualizacion_Segura_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        var path = Path.Combine(directory, fileName);

        var sb = new StringBuilder();
        sb.AppendLine("Orden,Area,Validacion,Estado,Detalle,AccionRecomendada,Critico");
        foreach (var item in resumen.Validaciones)
        {
            sb.AppendLine(string.Join(',',
                item.Orden,
                Csv(item.Area),
                Csv(item.Validacion),
                Csv(item.Estado),
                Csv(item.Detalle),
                Csv(item.AccionRecomendada),
                item.EsCritico ? "Si" : "No"));
        }

        // Encoding.UTF8 writes a byte order mark ahead of the text.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Picks the action of the first failed critical check in list order. If there is none, it
    /// takes the first failed check of any kind, which must then be a warning. If every check
    /// passed, it returns the fixed guidance. Passed checks are filtered out even though they carry
    /// an action text.
    /// </summary>
    private static string ObtenerSiguienteAccion(IEnumerable<UpdateSafetyCheckModel> checks)
        => checks.FirstOrDefault(x => x.EsCritico && !x.EstaCorrecto)?.AccionRecomendada
           ?? checks.FirstOrDefault(x => !x.EstaCorrecto)?.AccionRecomendada
           ?? "Puede aplicar la próxima fase: cree respaldo, cierre SELNOLIA, reemplace el source y compile en Release.";

    private UpdateSafetyCheckModel EvaluarConexionSql()
    {
        try
        {
            // Opening the connection is the test itself; it is disposed as soon as the database
            // and server names have been read.
            using var conexion = CrearConexionAbierta();
            return Ok("SQL Server", "Conexión activa", $"Conectado a {conexion.Database} en {conexion.DataSource}.");
        }
        catch (Exception ex)
        {
            return Fallo("SQL Server", "Conexión activa", ex.Message, "Configure y pruebe la conexión SQL antes de actualizar.", true);
        }
    }

    private UpdateSafetyCheckModel EvaluarMigraciones()
    {
        try
        {
            // Checked before Contar so that a missing table gives a clear message instead of a SQL
            // error.
            if (!ExisteTabla("__SELNOLIASchemaMigrations"))
                return Fallo("SQL Server", "Migraciones", "No existe tabla __SELNOLIASchemaMigrations.", "Ejecute Aplicar actualizaciones SQL antes de continuar.", true);

            // An existing but empty migrations table is also treated as critical.
            var total = Contar("__SELNOLIASchemaMigrations");
            return total > 0
                ? Ok("SQL Server", "Migraciones", $"Migraciones registradas: {total}.")
                : Fallo("SQL Server", "Migraciones", "No hay migraciones registradas.", "Ejecute Aplicar actualizaciones SQL.", true);
        }
        catch (Exception ex)
        {
            return Fallo("SQL Server", "Migraciones", ex.Message, "Revise permisos de lectura sobre la tabla de migraciones.", true);
        }
    }

    private static UpdateSafetyCheckModel EvaluarRespaldoReciente()
    {
        try
        {
            var directory = RuntimePathService.EnsureBackupsDirectory();
            // Takes the newest file of any extension, searching all subfolders, by last write
            // time.
            var último = new DirectoryInfo(directory)
                .EnumerateFiles("*.*", SearchOption.AllDirectories)
                .OrderByDescending(x => x.LastWriteTime)
                .FirstOrDefault();

            if (último is null)
                return Fallo("Respaldo", "Respaldo previo", "No se detectó respaldo antes de actualizar.", "Cree un respaldo desde el Centro de respaldos antes de aplicar una nueva fase.", true);

            // The backup must be at most 7 days old by local time; a backup written 8 days ago
            // fails as critical.
            return último.LastWriteTime >= DateTime.Now.AddDays(-7)
                ? Ok("Respaldo", "Respaldo previo", $"Último respaldo: {último.Name} ({último.LastWriteTime:g}).")
                : Fallo("Respaldo", "Respaldo previo", $"Último respaldo antiguo: {último.Name} ({último.LastWriteTime:g}).", "Cree un respaldo reciente antes de actualizar.", true);
        }
        catch (Exception ex)
        {
            return Fallo("Respaldo", "Respaldo previo", ex.Message, "Revise permisos de la carpeta de respaldos.", true);
        }
    }

    private static UpdateSafetyCheckModel EvaluarCarpetasRuntime()
    {
        try
        {
            RuntimePathService.EnsureEnvironment();
            // On success the detail shows the ProgramData root path.
            return Ok("Sistema", "Carpetas ProgramData", RuntimePathService.ProgramDataRoot);
        }
        catch (Exception ex)
        {
            return Fallo("Sistema", "Carpetas ProgramData", ex.Message, "Ejecute SELNOLIA con permisos suficientes para crear/escribir en ProgramData.", true);
        }
    }

    private static UpdateSafetyCheckModel EvaluarAssets()
    {
        // Both paths are resolved against the compiled output folder. Only the file names of
        // missing assets go into the message. A missing asset is only a warning.
        var faltantes = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "logo_selnolia.png"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "rentatro_logo.png")
        }.Where(x => !File.Exists(x)).Select(Path.GetFileName).ToArray();

        return faltantes.Length == 0
            ? Ok("Distribución", "Assets comerciales", "Logo SELNOLIA y RENTATRO detectados en salida compilada.")
            : Fallo("Distribución", "Assets comerciales", "Faltan: " + string.Join(" | ", faltantes), "Confirme que los assets estén marcados como Content y se copien al output.", false);
    }

    private static UpdateSafetyCheckModel EvaluarLicencia()
    {
        try
        {
            var estado = new SELNOLIA.Desktop.Services.LicenciaService().ObtenerEstadoActual();
            // Both an invalid license and an exception count as a warning, never as critical.
            return estado.EsValida
                ? Ok("Licencia", "Licencia activa", $"Licencia {estado.Tipo}. Días restantes: {estado.DiasRestantes}.")
                : Fallo("Licencia", "Licencia activa", estado.Mensaje, "Verifique licencia antes de una entrega comercial.", false);
        }
        catch (Exception ex)
        {
            return Fallo("Licencia", "Licencia activa", ex.Message, "Revise archivo de licencia o reactive si corresponde.", false);
        }
    }

    private static UpdateSafetyCheckModel EvaluarPaqueteSoporte()
    {
        try
        {
            // Only .zip files directly in the support folder count. Any existing zip passes
            // whatever its age.
            var último = new DirectoryInfo(RuntimePathService.EnsureSupportDirectory())
                .EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly)
                .OrderByDescending(x => x.LastWriteTime)
                .FirstOrDefault();

            return último is null
                ? Fallo("Soporte", "Paquete soporte", "No existe paquete de soporte reciente.", "Genere un paquete de soporte antes de enviar evidencia técnica.", false)
                : Ok("Soporte", "Paquete soporte", $"Último paquete: {último.Name} ({último.LastWriteTime:g}).");
        }
        catch (Exception ex)
        {
            return Fallo("Soporte", "Paquete soporte", ex.Message, "Revise permisos de la carpeta Support.", false);
        }
    }

    private static UpdateSafetyCheckModel EvaluarVersionAplicacion()
    {
        // Always reports OK. If the assembly has no version, the text shows "Sin versión".
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Sin versión";
        return Ok("Versión", "Versión de ensamblado", "SELNOLIA Desktop " + version + ".", "Mantenga registro de la fase instalada antes de reemplazar código.");
    }

    private static async Task<UpdateSafetyCheckModel> EvaluarActualizacionWebAsync()
    {
        try
        {
            var service = new SelnoliaAutoUpdateService();
            var result = await service.BuscarActualizacionAsync().ConfigureAwait(false);
            // A newer published version is reported as a warning, not as critical, and so is any
            // failure to reach the manifest.
            return result.UpdateAvailable
                ? Fallo("Actualización web", "Manifiesto público", $"Hay una versión publicada más reciente: {result.PublishedVersion}. Instalada: {result.LocalVersion}.", "Descargue y aplique la actualización desde Actualización segura.", false)
                : Ok("Actualización web", "Manifiesto público", $"Versión instalada {result.LocalVersion}; versión publicada {result.PublishedVersion}.");
        }
        catch (Exception ex)
        {
            return Fallo("Actualización web", "Manifiesto público", ex.Message, "Revise conexión a internet o disponibilidad de rentatro.com antes de publicar.", false);
        }
    }

    private UpdateSafetyCheckModel EvaluarTablasCriticas()
    {
        try
        {
            // ExisteTabla opens a separate connection for each name. If any query throws, the
            // whole check becomes a critical failure through the catch below, and the names
            // already found are lost.
            var faltantes = new[] { "Usuarios", "Roles", "Permisos", "Productos", "Inventario", "Ventas", "Compras", "Comprobantes", "AuditoriaEventos", "FacturasElectronicas" }
                .Where(x => !ExisteTabla(x)).ToList();

            return faltantes.Count == 0
                ? Ok("BD real", "Tablas críticas", "Tablas principales disponibles.")
                : Fallo("BD real", "Tablas críticas", "Faltan: " + string.Join(" | ", faltantes), "Revise que la BD real de SELNOLIA esté completa antes de actualizar.", true);
        }
        catch (Exception ex)
        {
            return Fallo("BD real", "Tablas críticas", ex.Message, "Revise que la BD real de SELNOLIA esté completa antes de actualizar.", true);
        }
    }

    private static UpdateSafetyCheckModel EvaluarEspacioLibre()
    {
        try
        {
            // Measures the drive that holds the ProgramData root, falling back to C:\ when the
            // root is null.
            var root = Path.GetPathRoot(RuntimePathService.ProgramDataRoot) ?? "C:\\";
            var info = new DriveInfo(root);
            // Bytes divided by 1024³ and rounded to two places; for example 1,610,612,736 bytes
            // gives 1.5 GB, which is below the 2 GB limit and so critical. An exception here is
            // only a warning.
            var gb = Math.Round(info.AvailableFreeSpace / 1024d / 1024d / 1024d, 2);
            return gb >= 2
                ? Ok("Sistema", "Espacio libre", $"Espacio libre en {info.Name}: {gb:0.##} GB.")
                : Fallo("Sistema", "Espacio libre", $"Espacio libre bajo: {gb:0.##} GB.", "Libere espacio antes de respaldar, publicar o actualizar.", true);
        }
        catch (Exception ex)
        {
            return Fallo("Sistema", "Espacio libre", ex.Message, "Revise unidad de instalación y permisos.", false);
        }
    }

    /// <summary>
    /// Returns an already opened connection. The caller owns it and must dispose it, as every
    /// caller does with using.
    /// </summary>
    private SqlConnection CrearConexionAbierta()
    {
        var conexion = new SqlConnection(_databaseService.ObtenerConnectionString());
        conexion.Open();
        return conexion;
    }

    private bool ExisteTabla(string tabla)
    {
        using var conexion = CrearConexionAbierta();
        // Matches on the table name alone, whatever its schema.
        using var comando = new SqlCommand("SELECT COUNT(1) FROM sys.tables WHERE name = @Tabla;", conexion);
        comando.Parameters.AddWithValue("@Tabla", tabla);
        return Convert.ToInt32(comando.ExecuteScalar()) > 0;
    }

    private int Contar(string tabla)
    {
        using var conexion = CrearConexionAbierta();
        // A table name cannot be passed as a parameter, so it is bracket-quoted and any ] is
        // doubled to ]]. The schema is fixed to dbo.
        using var comando = new SqlCommand("SELECT COUNT(1) FROM dbo.[" + tabla.Replace("]", "]]", StringComparison.Ordinal) + "];", conexion);
        return Convert.ToInt32(comando.ExecuteScalar());
    }

    /// <summary>
    /// A passed check is never critical. Its action defaults to "Sin acción requerida." unless the
    /// caller supplies one, as EvaluarVersionAplicacion does.
    /// </summary>
    private static UpdateSafetyCheckModel Ok(string area, string validacion, string detalle, string accion = "Sin acción requerida.")
        => new() { Area = area, Validacion = validacion, Estado = "OK", Detalle = detalle, AccionRecomendada = accion, EstaCorrecto = true, EsCritico = false };

    /// <summary>
    /// The critico flag sets both EsCritico and the status label, CRÍTICO or ADVERTENCIA.
    /// </summary>
    private static UpdateSafetyCheckModel Fallo(string area, string validacion, string detalle, string accion, bool critico)
        => new() { Area = area, Validacion = validacion, Estado = critico ? "CRÍTICO" : "ADVERTENCIA", Detalle = detalle, AccionRecomendada = accion, EstaCorrecto = false, EsCritico = critico };

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so commas and quotes inside
    /// the text stay in one field. A null becomes an empty quoted field.
    /// </summary>
    private static string Csv(string? value)
        => '"' + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
}
