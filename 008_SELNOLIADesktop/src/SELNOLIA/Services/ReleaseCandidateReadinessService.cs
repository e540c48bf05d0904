/*
 * Builds an RC1 release-readiness summary by running a fixed sequence of check blocks that each
 * append a ReleaseCandidateCheckModel to one shared list. The list is then tallied into counts, a
 * percentage, an overall state and a next step. Three blocks delegate to other readiness services,
 * three query SQL Server directly, and one looks for files in the build output folder. Each
 * evaluation, and each CSV export of a summary, also inserts a row into
 * dbo.ReleaseCandidateSnapshots, creating that table the first time it is needed. Every block
 * except the file check catches its own exceptions and records them as a critical check, so one
 * failing block does not stop the others.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Text;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class ReleaseCandidateReadinessService
{
    /// <summary>
    /// These service instances are created once per readiness service and reused across
    /// evaluations; DatabaseService only supplies the connection string, and each SQL block opens
    /// its own connection with it.
    /// </summary>
    private readonly DatabaseService _databaseService = new();
    private readonly FinalSystemTestService _finalSystemTestService = new();
    private readonly InstallationDiagnosticService _installationDiagnosticService = new();
    private readonly CommercialReadinessService _commercialReadinessService = new();

    /// <summary>
    /// The blocks run in this order, and each adds one entry to checks (its result, or an Error
    /// entry when its try block fails), so the tallies below cover one entry per block.
    /// </summary>
    public ReleaseCandidateSummaryModel EvaluarRC1()
    {
        var checks = new List<ReleaseCandidateCheckModel>();

        EjecutarBloquePruebasFinales(checks);
        EjecutarBloqueInstalacion(checks);
        EjecutarBloquePreparacionComercial(checks);
        EjecutarValidacionBDReal(checks);
        EjecutarValidacionFlujoMinimo(checks);
        EjecutarValidacionFiscalDocumental(checks);
        EjecutarValidacionDistribucion(checks);

        var total = checks.Count;
        var criticas = checks.Count(x => x.Critica);
        // Warnings exclude checks that are also flagged critical, so a check that carries both
        // flags adds to Criticas only.
        var advertencias = checks.Count(x => x.Advertencia && !x.Critica);
        var aprobadas = checks.Count(x => x.Aprobada);
        // Example: 7 checks with 5 approved gives 5 * 100 / 7 = 71.428..., which rounds to 71.43;
        // an empty list gives 0 instead of dividing by zero.
        var porcentaje = total == 0 ? 0 : Math.Round((decimal)aprobadas * 100m / total, 2);

        // Any critical check outranks warnings, so the "observaciones" state appears only when
        // there are no critical checks.
        var estado = criticas > 0 ? "RC1 bloqueada por críticos" :
                     advertencias > 0 ? "RC1 candidata con observaciones" :
                     "RC1 lista para prueba en PC limpia";

        var siguiente = criticas > 0 ? "Corregir las validaciones críticas antes de generar instalador final." :
                        advertencias > 0 ? "Revisar advertencias, ejecutar una venta, compra, documento fiscal físico y prueba de instalación." :
                        "Generar paquete de instalación, firmar y probar en una PC limpia.";

        var summary = new ReleaseCandidateSummaryModel
        {
            Total = total,
            Aprobadas = aprobadas,
            Advertencias = advertencias,
            Criticas = criticas,
            PorcentajeRC1 = porcentaje,
            EstadoGeneral = estado,
            SiguienteAccion = siguiente,
            Checks = checks
        };

        // An empty report path is stored as NULL; snapshot failures are only logged, so the
        // summary is still returned when the database is unreachable.
        RegistrarSnapshot(summary, string.Empty);
        return summary;
    }

    /// <summary>
    /// Writes the checks as CSV into the reports folder and records another snapshot that carries
    /// the file path, so each export adds a second snapshot row for the same summary.
    /// </summary>
    public string ExportarCsv(ReleaseCandidateSummaryModel summary)
    {
        // The name is stamped to the second; a second export within the same second gets the same
        // path, and File.WriteAllText replaces the earlier file.
        var path = Path.Combine(RuntimePathService.EnsureReportsDirectory(), $"SELNOLIA_RC1_Readiness_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        var sb = new StringBuilder();
        // The column order here must match the field order written for each check below.
        sb.AppendLine("Estado,Nivel,Area,Prueba,Detalle,Recomendacion");
        foreach (var check in summary.Checks)
        {
            sb.AppendLine(string.Join(',', new[]
            {
                Csv(check.Estado),
                Csv(check.Nivel),
                Csv(check.Area),
                Csv(check.Prueba),
                Csv(check.Detalle),
                Csv(check.Recomendacion)
            }));
        }
        // Encoding.UTF8 writes a byte-order mark before the text.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        RegistrarSnapshot(summary, path);
        return path;
    }

    private void EjecutarBloquePruebasFinales(List<ReleaseCandidateCheckModel> checks)
    {
        try
        {
            // The final-test service produces its own summary; this block only maps its counts
            // into one check: criticals give ERROR/Crítico, otherwise warnings give Advertencia
            // and none give Info.
            var resultados = _finalSystemTestService.EjecutarPruebasFinales();
            var summary = _finalSystemTestService.ObtenerResumen(resultados);
            checks.Add(new ReleaseCandidateCheckModel
            {
                Estado = summary.Criticas == 0 ? "OK" : "ERROR",
                Nivel = summary.Criticas == 0 ? summary.Advertencias == 0 ? "Info" : "Advertencia" : "Crítico",
                Area = "Pruebas finales",
                Prueba = "Panel de pruebas finales reales",
                Detalle = $"Total: {summary.Total}. OK: {summary.Aprobadas}. Advertencias: {summary.Advertencias}. Críticas: {summary.Criticas}. Listo: {summary.PorcentajeListo:N2}%.",
                Recomendacion = summary.Criticas == 0 ? "Mantener esta prueba sin críticos antes de publicar RC1." : "Corregir todos los críticos de pruebas finales."
            });
        }
        catch (Exception ex)
        {
            // The exception message becomes the Detalle, and Error marks the entry critical, so a
            // block that cannot run blocks RC1.
            checks.Add(Error("Pruebas finales", "Panel de pruebas finales reales", ex.Message, "Revisar FinalSystemTestService y conexión SQL."));
        }
    }

    private void EjecutarBloqueInstalacion(List<ReleaseCandidateCheckModel> checks)
    {
        try
        {
            var items = _installationDiagnosticService.Ejecutar();
            // An item counts as critical if it is flagged Critico or if its Estado matches,
            // ignoring case, "Crítico", "Critico" or "ERROR".
            var criticas = items.Count(x => x.Critico || x.Estado.Equals("Crítico", StringComparison.OrdinalIgnoreCase) || x.Estado.Equals("Critico", StringComparison.OrdinalIgnoreCase) || x.Estado.Equals("ERROR", StringComparison.OrdinalIgnoreCase));
            // Only items not flagged Critico whose Estado is "Advertencia" or "WARNING" count as
            // warnings.
            var advertencias = items.Count(x => !x.Critico && (x.Estado.Equals("Advertencia", StringComparison.OrdinalIgnoreCase) || x.Estado.Equals("WARNING", StringComparison.OrdinalIgnoreCase)));
            checks.Add(new ReleaseCandidateCheckModel
            {
                Estado = criticas == 0 ? "OK" : "ERROR",
                Nivel = criticas > 0 ? "Crítico" : advertencias > 0 ? "Advertencia" : "Info",
                Area = "Instalación",
                Prueba = "Diagnóstico comercial",
                Detalle = $"Validaciones: {items.Count}. Advertencias: {advertencias}. Críticas: {criticas}.",
                Recomendacion = criticas == 0 ? "Ejecutar este diagnóstico también en PC limpia." : "Resolver permisos/rutas/archivos faltantes antes del instalador final."
            });
        }
        catch (Exception ex)
        {
            checks.Add(Error("Instalación", "Diagnóstico comercial", ex.Message, "Revisar InstallationDiagnosticService."));
        }
    }

    private void EjecutarBloquePreparacionComercial(List<ReleaseCandidateCheckModel> checks)
    {
        try
        {
            // Mirrors the final-tests block but uses the commercial readiness summary; its three
            // percentages appear only in Detalle and do not affect the level.
            var items = _commercialReadinessService.EjecutarEvaluacion();
            var summary = _commercialReadinessService.ObtenerResumen(items);
            checks.Add(new ReleaseCandidateCheckModel
            {
                Estado = summary.Criticas == 0 ? "OK" : "ERROR",
                Nivel = summary.Criticas > 0 ? "Crítico" : summary.Advertencias > 0 ? "Advertencia" : "Info",
                Area = "Preparación comercial",
                Prueba = "Evaluación comercial Fase 48",
                Detalle = $"Interno: {summary.PorcentajeInterno:N2}%. Comercial: {summary.PorcentajeComercial:N2}%. Instalación: {summary.PorcentajeInstalacion:N2}%. Críticas: {summary.Criticas}.",
                Recomendacion = summary.Criticas == 0 ? "Mantener comercial sin críticos y documentar observaciones." : "Corregir críticos de preparación comercial."
            });
        }
        catch (Exception ex)
        {
            checks.Add(Error("Preparación comercial", "Evaluación comercial Fase 48", ex.Message, "Revisar CommercialReadinessService."));
        }
    }

    private void EjecutarValidacionBDReal(List<ReleaseCandidateCheckModel> checks)
    {
        // The 24 tables must exist as user tables in the dbo schema; the count shown in Detalle on
        // success is the length of this array.
        string[] tablas = { "Empresas", "Sucursales", "Usuarios", "Roles", "Permisos", "AuditoriaEventos", "Productos", "Inventario", "Lotes", "Compras", "CompraDetalles", "Ventas", "VentaDetalles", "Caja", "MovimientosCaja", "CuentasPorCobrar", "CuentasPorPagar", "Comprobantes", "SecuenciasFiscales", "FacturasElectronicas", "DgiiFiscalConfiguracion", "DgiiFiscalLogs", "DgiiEnviosHistorial", "Licencias" };
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            // One existence query per table runs on the same open connection; any missing table
            // makes the check critical and lists the missing names in Detalle.
            var faltantes = tablas.Where(t => !TablaExiste(connection, t)).ToList();
            checks.Add(new ReleaseCandidateCheckModel
            {
                Estado = faltantes.Count == 0 ? "OK" : "ERROR",
                Nivel = faltantes.Count == 0 ? "Info" : "Crítico",
                Area = "Base de datos real",
                Prueba = "Tablas críticas RC1",
                Detalle = faltantes.Count == 0 ? $"Tablas críticas verificadas: {tablas.Length}." : "Faltan: " + string.Join(", ", faltantes),
                Recomendacion = faltantes.Count == 0 ? "Mantener el código conectado a la BD real actual." : "Aplicar actualizaciones SQL o revisar script base de SELNOLIA."
            });
        }
        catch (Exception ex)
        {
            checks.Add(Error("Base de datos real", "Tablas críticas RC1", ex.Message, "Revisar conexión SQL Server."));
        }
    }

    private void EjecutarValidacionFlujoMinimo(List<ReleaseCandidateCheckModel> checks)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            // Contar returns 0 for a table that does not exist instead of throwing, so a missing
            // Clientes or Proveedores table (neither is in the list checked above) shows up as a 0
            // count and a warning.
            var ventas = Contar(connection, "Ventas");
            var compras = Contar(connection, "Compras");
            var productos = Contar(connection, "Productos");
            var clientes = Contar(connection, "Clientes");
            var proveedores = Contar(connection, "Proveedores");

            // All five counts must be above zero for Info; one empty table is enough for
            // Advertencia.
            var ok = ventas > 0 && compras > 0 && productos > 0 && clientes > 0 && proveedores > 0;
            checks.Add(new ReleaseCandidateCheckModel
            {
                Estado = ok ? "OK" : "OK",
                Nivel = ok ? "Info" : "Advertencia",
                Area = "Flujo operativo",
                Prueba = "Datos mínimos reales",
                Detalle = $"Ventas: {ventas}. Compras: {compras}. Productos: {productos}. Clientes: {clientes}. Proveedores: {proveedores}.",
                Recomendacion = ok ? "Flujo mínimo con datos detectado." : "Registrar al menos una compra, una venta, cliente, proveedor y producto para evidencia RC1."
            });
        }
        catch (Exception ex)
        {
            checks.Add(Error("Flujo operativo", "Datos mínimos reales", ex.Message, "Revisar tablas de compras/ventas/inventario."));
        }
    }

    private void EjecutarValidacionFiscalDocumental(List<ReleaseCandidateCheckModel> checks)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            var config = Contar(connection, "DgiiFiscalConfiguracion");
            // Rows whose EstadoDGII starts with "Archivado" or whose NCF starts with "Z" are
            // excluded, with NULL read as empty so NULLs pass both filters; a row counts if it has
            // a non-blank signed-XML path, a signing date, or an EstadoDGII containing "Firmado"
            // or "Entregado".
            var firmados = ContarWhere(connection, "FacturasElectronicas",
                "ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%' AND ISNULL(NCF, '') NOT LIKE 'Z%' AND (RutaXMLFirmado IS NOT NULL AND LTRIM(RTRIM(RutaXMLFirmado)) <> '' OR FechaFirmaXML IS NOT NULL OR ISNULL(EstadoDGII, '') LIKE '%Firmado%' OR ISNULL(EstadoDGII, '') LIKE '%Entregado%')");
            // These rows also satisfy the "Entregado" branch of the previous filter, so entregados
            // can never exceed firmados.
            var entregados = ContarWhere(connection, "FacturasElectronicas",
                "ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%' AND ISNULL(NCF, '') NOT LIKE 'Z%' AND ISNULL(EstadoDGII, '') LIKE '%Entregado%'");

            checks.Add(new ReleaseCandidateCheckModel
            {
                Estado = config > 0 ? "OK" : "OK",
                Nivel = config > 0 ? firmados > 0 || entregados > 0 ? "Info" : "Advertencia" : "Advertencia",
                Area = "Fiscal documental",
                Prueba = "Preparación fiscal RC1",
                Detalle = $"Configuraciones fiscales: {config}. Documentos firmados/sellados: {firmados}. Documentos entregados físicamente: {entregados}.",
                Recomendacion = config > 0 ? "Completar una prueba física: preparar, imprimir, firmar/sellar y registrar entrega." : "Configurar Datos fiscales documentales antes de prueba fiscal final."
            });
        }
        catch (Exception ex)
        {
            checks.Add(Error("Fiscal documental", "Preparación fiscal RC1", ex.Message, "Revisar tablas fiscales y FacturasElectronicas."));
        }
    }

    /// <summary>
    /// Checks that four asset files exist under Assets in the running program's base directory; no
    /// database is used.
    /// </summary>
    private static void EjecutarValidacionDistribucion(List<ReleaseCandidateCheckModel> checks)
    {
        var baseDir = AppContext.BaseDirectory;
        var assets = new[]
        {
            Path.Combine(baseDir, "Assets", "logo_selnolia.png"),
            Path.Combine(baseDir, "Assets", "rentatro_logo.png"),
            Path.Combine(baseDir, "Assets", "selnolia_app_icon.png"),
            Path.Combine(baseDir, "Assets", "selnolia.ico")
        };
        // Path.GetFileName returns a nullable string, and the filter and Cast turn the result into
        // a non-null string list for the join below.
        var faltantes = assets.Where(x => !File.Exists(x)).Select(Path.GetFileName).Where(x => !string.IsNullOrWhiteSpace(x)).Cast<string>().ToList();
        checks.Add(new ReleaseCandidateCheckModel
        {
            Estado = faltantes.Count == 0 ? "OK" : "OK",
            Nivel = faltantes.Count == 0 ? "Info" : "Advertencia",
            Area = "Distribución",
            Prueba = "Assets comerciales en salida compilada",
            Detalle = faltantes.Count == 0 ? "Assets comerciales detectados en la salida." : "Faltan en salida: " + string.Join(", ", faltantes),
            Recomendacion = faltantes.Count == 0 ? "Listo para publicar con identidad visual." : "Ejecutar Rebuild/Publish y confirmar CopyToOutputDirectory en el proyecto."
        });
    }

    /// <summary>
    /// Opens its own connection, makes sure the table exists, then inserts one row timestamped on
    /// the server with SYSDATETIME and tagged with the local machine name.
    /// </summary>
    private void RegistrarSnapshot(ReleaseCandidateSummaryModel summary, string rutaReporte)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            AsegurarTablaSnapshot(connection);

            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.ReleaseCandidateSnapshots
                (VersionCandidata, EstadoGeneral, PorcentajeRC1, TotalValidaciones, Aprobadas, Advertencias, Criticas, RutaReporte, Equipo, Fecha)
                VALUES
                (@VersionCandidata, @EstadoGeneral, @PorcentajeRC1, @TotalValidaciones, @Aprobadas, @Advertencias, @Criticas, @RutaReporte, @Equipo, SYSDATETIME());", connection);

            // VersionCandidata is not assigned by EvaluarRC1, so the value stored is whatever the
            // model holds for that property.
            cmd.Parameters.AddWithValue("@VersionCandidata", summary.VersionCandidata);
            cmd.Parameters.AddWithValue("@EstadoGeneral", summary.EstadoGeneral);
            // The column is DECIMAL(5,2); the percentage stays between 0 and 100 because approved
            // checks are a subset of all checks.
            cmd.Parameters.AddWithValue("@PorcentajeRC1", summary.PorcentajeRC1);
            cmd.Parameters.AddWithValue("@TotalValidaciones", summary.Total);
            cmd.Parameters.AddWithValue("@Aprobadas", summary.Aprobadas);
            cmd.Parameters.AddWithValue("@Advertencias", summary.Advertencias);
            cmd.Parameters.AddWithValue("@Criticas", summary.Criticas);
            // A blank path is passed as DBNull so RutaReporte stays NULL for snapshots taken
            // during evaluation.
            cmd.Parameters.AddWithValue("@RutaReporte", string.IsNullOrWhiteSpace(rutaReporte) ? DBNull.Value : rutaReporte);
            cmd.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Any failure, including creating the table, is sent to the system log under "RC1" and
            // not rethrown.
            new SystemLogService().Error("RC1", "No fue posible registrar snapshot RC1.", ex);
        }
    }

    private static void AsegurarTablaSnapshot(SqlConnection connection)
    {
        // This runs before every insert, but the OBJECT_ID test means the table is created only
        // when it does not already exist.
        const string sql = @"
            IF OBJECT_ID('dbo.ReleaseCandidateSnapshots', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.ReleaseCandidateSnapshots
                (
                    SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    VersionCandidata NVARCHAR(80) NOT NULL,
                    EstadoGeneral NVARCHAR(120) NOT NULL,
                    PorcentajeRC1 DECIMAL(5,2) NOT NULL,
                    TotalValidaciones INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Advertencias INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_ReleaseCandidateSnapshots_Fecha DEFAULT SYSDATETIME()
                );
            END;";
        using var cmd = new SqlCommand(sql, connection);
        cmd.CommandTimeout = 90;
        cmd.ExecuteNonQuery();
    }

    private static bool TablaExiste(SqlConnection connection, string tabla)
    {
        // OBJECT_ID resolves the dbo-qualified name, and type 'U' limits the match to user tables,
        // so a view with the same name returns false.
        using var cmd = new SqlCommand("SELECT COUNT(1) FROM sys.objects WHERE object_id = OBJECT_ID(@T) AND type = 'U';", connection);
        cmd.Parameters.AddWithValue("@T", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private static int Contar(SqlConnection connection, string tabla)
    {
        if (!TablaExiste(connection, tabla)) return 0;
        // The table names passed to Contar are literals in this class, joined directly into the
        // SQL text.
        using var cmd = new SqlCommand("SELECT COUNT(1) FROM dbo." + tabla + ";", connection);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static int ContarWhere(SqlConnection connection, string tabla, string where)
    {
        if (!TablaExiste(connection, tabla)) return 0;
        // The WHERE text is inserted as given; the callers in this class pass fixed SQL fragments.
        using var cmd = new SqlCommand($"SELECT COUNT(1) FROM dbo.{tabla} WHERE {where};", connection);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Builds the entry used by the catch blocks: always ERROR and Crítico, so it adds to Criticas
    /// in EvaluarRC1.
    /// </summary>
    private static ReleaseCandidateCheckModel Error(string area, string prueba, string detalle, string recomendacion) => new()
    {
        Estado = "ERROR",
        Nivel = "Crítico",
        Area = area,
        Prueba = prueba,
        Detalle = detalle,
        Recomendacion = recomendacion
    };

    /// <summary>
    /// Turns null into an empty field and CR or LF into spaces so each check stays on one CSV line,
    /// doubles embedded quotes, and wraps the value in quotes; for example He said "hi" followed by
    /// a newline becomes "He said ""hi"" ".
    /// </summary>
    private static string Csv(string value)
    {
        value ??= string.Empty;
        value = value.Replace("\r", " ").Replace("\n", " ");
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
