/*
 * Runs a fixed list of twelve readiness checks over the SQL database, the fiscal configuration and
 * the local fiscal folders, and reduces them to a summary with counts, a percentage, an overall
 * state and one next action. Each check returns a model built by Ok or Fallo and catches most of
 * its own errors, so one failure shows up as a result rather than stopping the run.
 * ExportarReporte writes that summary as a CSV file and then tries to store a snapshot row,
 * creating the snapshot table on first use. Every query opens its own short-lived connection
 * through CrearConexionAbierta.
 */
using Microsoft.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// F54: protección final de documentos fiscales/internos.
    /// Valida preparación, firma/sello, entrega física e historial documental sin enviar documentos a DGII.
    /// </summary>
    public sealed class DgiiFinalizationService
    {
        /// <summary>
        /// Supplies the connection string; no connection is kept open between calls.
        /// </summary>
        private readonly DatabaseService _databaseService = new();
        /// <summary>
        /// Read separately by each of the three configuration checks, so each one gets its own copy
        /// of the current configuration.
        /// </summary>
        private readonly DgiiFiscalConfigurationService _configurationService = new();

        /// <summary>
        /// Filter shared by the document counts: rows whose EstadoDGII starts with Archivado or
        /// whose NCF starts with Z are left out, and ISNULL turns a NULL into an empty string so
        /// that it passes both NOT LIKE tests.
        /// </summary>
        private const string DocumentoFiscalRealWhere =
            "ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%' AND ISNULL(NCF, '') NOT LIKE 'Z%'";

        /// <summary>
        /// Counts only active sequence rows and leaves out any whose TipoComprobante starts with
        /// E2E or whose Serie starts with Z.
        /// </summary>
        private const string ComprobanteFiscalRealWhere =
            "Activo = 1 AND ISNULL(TipoComprobante, '') NOT LIKE 'E2E%' AND ISNULL(Serie, '') NOT LIKE 'Z%'";

        /// <summary>
        /// Builds every check in list order, numbers them, then derives the totals; a check counts
        /// as critical only when it both failed and is flagged critical.
        /// </summary>
        public DgiiFinalSummaryModel Evaluar()
        {
            var checks = new List<DgiiFinalCheckModel>
            {
                EvaluarConexionSql(),
                EvaluarTablasFiscales(),
                EvaluarColumnasDocumentales(),
                EvaluarConfiguracionFiscal(),
                EvaluarRncEmisor(),
                EvaluarModoDocumental(),
                EvaluarCarpetasFiscales(),
                EvaluarSecuenciasFiscales(),
                EvaluarDocumentosPreparados(),
                EvaluarDocumentosFirmadosSellados(),
                EvaluarDocumentosEntregados(),
                EvaluarHistorialDocumental()
            };

            // Orden is 1-based and follows the list order, which is also the column order of the
            // CSV and the order used to pick the next action.
            for (var i = 0; i < checks.Count; i++)
            {
                checks[i].Orden = i + 1;
            }

            var correctas = checks.Count(x => x.EstaCorrecto);
            var criticas = checks.Count(x => x.EsCritico && !x.EstaCorrecto);
            var advertencias = checks.Count(x => !x.EsCritico && !x.EstaCorrecto);
            // Share of passed checks rounded to two decimals; for example 9 passed out of 12 gives
            // 9 / 12 * 100 = 75.00. The cast to decimal keeps the division from being integer
            // division.
            var porcentaje = checks.Count == 0 ? 0 : Math.Round((decimal)correctas / checks.Count * 100m, 2);

            // Any critical failure outranks warnings in EstadoGeneral, and only a run with no
            // failures at all reads as ready.
            return new DgiiFinalSummaryModel
            {
                Total = checks.Count,
                Correctas = correctas,
                Advertencias = advertencias,
                Criticas = criticas,
                PorcentajeDGII = porcentaje,
                EstadoGeneral = criticas > 0
                    ? "Documentación fiscal incompleta"
                    : advertencias > 0
                        ? "Documentación fiscal con pendientes"
                        : "Documentación fiscal lista",
                SiguienteAccion = ObtenerSiguienteAccion(checks),
                Validaciones = checks
            };
        }

        /// <summary>
        /// The CSV file is written first and the snapshot second, so the stored RutaReporte points
        /// to a file that already exists; a snapshot error never prevents the path from being
        /// returned.
        /// </summary>
        public string ExportarReporte(DgiiFinalSummaryModel resumen)
        {
            var folder = RuntimePathService.EnsureReportsDirectory();
            // The timestamp resolves to the second, so two exports within the same second share a
            // name and the second export overwrites the first.
            var fileName = $"SELNOLIA_Fiscal_Documental_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            var fullPath = Path.Combine(folder, fileName);

            var sb = new StringBuilder();
            // Header columns must stay in the same order as the values joined below.
            sb.AppendLine("Orden,Area,Validacion,Estado,Detalle,AccionRecomendada,Critico");

            foreach (var item in resumen.Validaciones)
            {
                // Text fields go through Csv so that commas and quotes inside messages do not
                // split a row; Orden and the Si/No flag are written without quotes.
                sb.AppendLine(string.Join(",", new[]
                {
                    item.Orden.ToString(),
                    Csv(item.Area),
                    Csv(item.Validacion),
                    Csv(item.Estado),
                    Csv(item.Detalle),
                    Csv(item.AccionRecomendada),
                    item.EsCritico ? "Si" : "No"
                }));
            }

            // Encoding.UTF8 makes File.WriteAllText write a byte-order mark, which helps
            // spreadsheet tools read accented text such as CRÍTICO.
            File.WriteAllText(fullPath, sb.ToString(), Encoding.UTF8);
            GuardarSnapshot(resumen, fullPath);

            return fullPath;
        }

        /// <summary>
        /// Makes sure the table exists, then inserts one row per export; any exception from the
        /// connection, the DDL or the insert is swallowed.
        /// </summary>
        private void GuardarSnapshot(DgiiFinalSummaryModel resumen, string rutaReporte)
        {
            try
            {
                using var connection = CrearConexionAbierta();
                AsegurarTablaSnapshot(connection);

                // Fecha is set on the server with SYSDATETIME, so the row records server time
                // rather than the local clock used in the file name.
                using var command = new SqlCommand(@"
                INSERT INTO dbo.DgiiFinalizacionSnapshots
                (
                    EstadoGeneral,
                    PorcentajeDGII,
                    TotalValidaciones,
                    Aprobadas,
                    Advertencias,
                    Criticas,
                    RutaReporte,
                    Equipo,
                    Fecha
                )
                VALUES
                (
                    @EstadoGeneral,
                    @PorcentajeDGII,
                    @TotalValidaciones,
                    @Aprobadas,
                    @Advertencias,
                    @Criticas,
                    @RutaReporte,
                    @Equipo,
                    SYSDATETIME()
                );", connection);

                command.Parameters.AddWithValue("@EstadoGeneral", resumen.EstadoGeneral);
                command.Parameters.AddWithValue("@PorcentajeDGII", resumen.PorcentajeDGII);
                command.Parameters.AddWithValue("@TotalValidaciones", resumen.Total);
                command.Parameters.AddWithValue("@Aprobadas", resumen.Correctas);
                command.Parameters.AddWithValue("@Advertencias", resumen.Advertencias);
                command.Parameters.AddWithValue("@Criticas", resumen.Criticas);
                command.Parameters.AddWithValue("@RutaReporte", rutaReporte);
                // Records which machine produced the report.
                command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
                command.ExecuteNonQuery();
            }
            catch
            {
                // El reporte local no se bloquea si no puede guardarse el histórico opcional.
            }
        }

        /// <summary>
        /// The first failed critical check wins. Otherwise the first failed check of any kind wins,
        /// and it can only be a warning at that point. With no failures, a fixed ready message is
        /// returned.
        /// </summary>
        private static string ObtenerSiguienteAccion(IEnumerable<DgiiFinalCheckModel> checks)
        {
            var primeraCritica = checks.FirstOrDefault(x => x.EsCritico && !x.EstaCorrecto);
            if (primeraCritica is not null)
            {
                return primeraCritica.AccionRecomendada;
            }

            var primeraAdvertencia = checks.FirstOrDefault(x => !x.EstaCorrecto);
            return primeraAdvertencia?.AccionRecomendada
                   ?? "Los documentos fiscales se pueden preparar, imprimir, firmar/sellar y entregar físicamente.";
        }

        /// <summary>
        /// Opening and then disposing a connection is the whole test; the database and server names
        /// in the detail come from the live connection.
        /// </summary>
        private DgiiFinalCheckModel EvaluarConexionSql()
        {
            try
            {
                using var connection = CrearConexionAbierta();
                // On success, the detail names the database and server of the live connection.
                return Ok("SQL Server", "Conexión activa", $"Conectado a {connection.Database} en {connection.DataSource}.", "Sin acción requerida.");
            }
            catch (Exception ex)
            {
                return Fallo("SQL Server", "Conexión activa", ex.Message, "Configure la conexión SQL antes de preparar documentos fiscales.", true);
            }
        }

        /// <summary>
        /// Checks each required table name with its own query and connection, and lists every
        /// missing one, not just the first.
        /// </summary>
        private DgiiFinalCheckModel EvaluarTablasFiscales()
        {
            var faltantes = new[]
            {
                "FacturasElectronicas",
                "DgiiFiscalConfiguracion",
                "DgiiFiscalLogs",
                "DgiiEnviosHistorial",
                "Comprobantes",
                "SecuenciasFiscales",
                "AuditoriaEventos"
            }.Where(x => !ExisteTabla(x)).ToList();

            // A missing table is reported as critical and shows all gaps joined with " | ".
            return faltantes.Count == 0
                ? Ok("Base de datos", "Tablas fiscales", "Las tablas fiscales y documentales están disponibles.", "Sin acción requerida.")
                : Fallo("Base de datos", "Tablas fiscales", "Faltan: " + string.Join(" | ", faltantes), "Aplique actualizaciones SQL y confirme que usa la base real de SELNOLIA.", true);
        }

        /// <summary>
        /// Checks the table first, because every column lookup would come back empty for a missing
        /// table and would list all eleven columns as missing.
        /// </summary>
        private DgiiFinalCheckModel EvaluarColumnasDocumentales()
        {
            if (!ExisteTabla("FacturasElectronicas"))
            {
                return Fallo("Base de datos", "Columnas documentales", "No existe FacturasElectronicas.", "Aplique actualizaciones SQL.", true);
            }

            // Each column is looked up by name on FacturasElectronicas in any schema, one query
            // per column.
            var faltantes = new[]
            {
                "RutaXML",
                "RutaXMLFirmado",
                "FechaFirmaXML",
                "HashXMLFirmado",
                "EstadoDGII",
                "RespuestaDGII",
                "AmbienteDGII",
                "TrackIdDGII",
                "CodigoRespuestaDGII",
                "EndpointUltimoEnvioDGII",
                "EndpointUltimaConsultaDGII"
            }.Where(x => !ExisteColumna("FacturasElectronicas", x)).ToList();

            return faltantes.Count == 0
                ? Ok("Base de datos", "Columnas documentales", "FacturasElectronicas contiene campos para archivo, estado, firma/sello y referencia documental.", "Sin acción requerida.")
                : Fallo("Base de datos", "Columnas documentales", "Faltan: " + string.Join(" | ", faltantes), "Aplique las actualizaciones SQL fiscales pendientes.", true);
        }

        private DgiiFinalCheckModel EvaluarConfiguracionFiscal()
        {
            try
            {
                var config = _configurationService.ObtenerConfiguracionActual();
                // Passes only when both Ambiente and RncEmisor hold non-whitespace text; their
                // format is checked later by EvaluarRncEmisor.
                var correcta = !string.IsNullOrWhiteSpace(config.Ambiente) && !string.IsNullOrWhiteSpace(config.RncEmisor);

                return correcta
                    ? Ok("Configuración", "Datos fiscales", $"Modo: {config.Ambiente}. RNC: {Mask(config.RncEmisor)}.", "Sin acción requerida.")
                    : Fallo("Configuración", "Datos fiscales", "Faltan modo documental o RNC/Cédula del emisor.", "Abra Datos fiscales documentales y complete los campos requeridos.", true);
            }
            catch (Exception ex)
            {
                return Fallo("Configuración", "Datos fiscales", ex.Message, "Aplique SQL y vuelva a guardar los datos fiscales documentales.", true);
            }
        }

        private DgiiFinalCheckModel EvaluarRncEmisor()
        {
            try
            {
                var config = _configurationService.ObtenerConfiguracionActual();
                // Separators are stripped before the length test, so a value such as "12-34 56" is
                // measured as "123456", six digits, and fails.
                var raw = SoloDigitos(config.RncEmisor);
                // Only a 9-digit or an 11-digit value passes; a null or empty RNC becomes an empty
                // string and fails with length 0.
                var correcto = raw.Length is 9 or 11;

                return correcto
                    ? Ok("Emisor", "RNC/Cédula emisor", $"Identificación fiscal configurada: {Mask(raw)}.", "Sin acción requerida.")
                    : Fallo("Emisor", "RNC/Cédula emisor", "El RNC/Cédula debe tener 9 u 11 dígitos.", "Corrija el RNC emisor en Datos fiscales documentales.", true);
            }
            catch (Exception ex)
            {
                return Fallo("Emisor", "RNC/Cédula emisor", ex.Message, "Revise los datos fiscales documentales.", true);
            }
        }

        private DgiiFinalCheckModel EvaluarModoDocumental()
        {
            try
            {
                var config = _configurationService.ObtenerConfiguracionActual();
                // This check is inverted: a disabled send flag is the passing state, and an
                // enabled flag is reported as critical.
                return !config.EnvioHabilitado
                    ? Ok("Seguridad", "Conexión directa deshabilitada", "SELNOLIA opera en preparación documental física.", "Sin acción requerida.")
                    : Fallo("Seguridad", "Conexión directa deshabilitada", "La configuración indica envío habilitado, pero el módulo documental no debe enviar por internet.", "Guarde Datos fiscales documentales para mantener la conexión directa apagada.", true);
            }
            catch (Exception ex)
            {
                return Fallo("Seguridad", "Conexión directa deshabilitada", ex.Message, "Revise los datos fiscales documentales.", true);
            }
        }

        /// <summary>
        /// Static because it uses only RuntimePathService and never touches the database.
        /// </summary>
        private static DgiiFinalCheckModel EvaluarCarpetasFiscales()
        {
            try
            {
                RuntimePathService.EnsureEnvironment();
                // Directory.CreateDirectory does nothing when the folder already exists, so
                // running the check again is harmless; writability is tested only after all three
                // folders exist.
                Directory.CreateDirectory(RuntimePathService.FiscalUnsignedDirectory);
                Directory.CreateDirectory(RuntimePathService.FiscalSignedDirectory);
                Directory.CreateDirectory(RuntimePathService.FiscalResponsesDirectory);

                RuntimePathService.EnsureWritable(RuntimePathService.FiscalUnsignedDirectory);
                RuntimePathService.EnsureWritable(RuntimePathService.FiscalSignedDirectory);
                RuntimePathService.EnsureWritable(RuntimePathService.FiscalResponsesDirectory);

                return Ok("Archivos", "Carpetas fiscales", "Carpetas de archivo, documentos firmados/sellados y evidencias disponibles.", "Sin acción requerida.");
            }
            catch (Exception ex)
            {
                return Fallo("Archivos", "Carpetas fiscales", ex.Message, "Revise permisos de ProgramData para archivos fiscales.", true);
            }
        }

        /// <summary>
        /// A missing table is critical, but an empty count or a query error is only a warning,
        /// because the critical flag differs between the branches.
        /// </summary>
        private DgiiFinalCheckModel EvaluarSecuenciasFiscales()
        {
            try
            {
                if (!ExisteTabla("Comprobantes"))
                {
                    return Fallo("Secuencias", "Comprobantes", "No existe tabla Comprobantes.", "Aplique SQL o cargue secuencias fiscales.", true);
                }

                // Uses the shared sequence filter, so only active rows outside the excluded
                // prefixes count.
                var total = Contar("Comprobantes", ComprobanteFiscalRealWhere);
                return total > 0
                    ? Ok("Secuencias", "Comprobantes activos", $"Secuencias fiscales activas: {total}.", "Sin acción requerida.")
                    : Fallo("Secuencias", "Comprobantes activos", "No hay secuencias fiscales activas.", "Cargue/active comprobantes fiscales autorizados antes de preparar documentos.", false);
            }
            catch (Exception ex)
            {
                return Fallo("Secuencias", "Comprobantes activos", ex.Message, "Revise tabla Comprobantes.", false);
            }
        }

        /// <summary>
        /// Counts every non-excluded FacturasElectronicas row as prepared; the table's existence
        /// decides critical versus warning as in the sequence check.
        /// </summary>
        private DgiiFinalCheckModel EvaluarDocumentosPreparados()
        {
            try
            {
                if (!ExisteTabla("FacturasElectronicas"))
                {
                    return Fallo("Documentos", "Preparados", "No existe FacturasElectronicas.", "Aplique SQL.", true);
                }

                var total = Contar("FacturasElectronicas", DocumentoFiscalRealWhere);
                return total > 0
                    ? Ok("Documentos", "Preparados", $"Documentos fiscales reales preparados internamente: {total}.", "Sin acción requerida.")
                    : Fallo("Documentos", "Preparados", "Todavía no hay documentos fiscales preparados.", "Seleccione ventas con NCF/e-NCF y presione Preparar o Generar archivo.", false);
            }
            catch (Exception ex)
            {
                return Fallo("Documentos", "Preparados", ex.Message, "Revise FacturasElectronicas.", false);
            }
        }

        private DgiiFinalCheckModel EvaluarDocumentosFirmadosSellados()
        {
            try
            {
                if (!ExisteTabla("FacturasElectronicas"))
                {
                    return Fallo("Documentos", "Firmados/sellados", "No existe FacturasElectronicas.", "Aplique SQL.", true);
                }

                // A document counts as signed or sealed when its state contains Firmado or
                // Entregado, when it has a signed path, or when it has a sign date; a delivered
                // document therefore also counts as signed. The first two conditions repeat the
                // shared document filter.
                var total = Contar("FacturasElectronicas", "ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%' AND ISNULL(NCF, '') NOT LIKE 'Z%' AND (ISNULL(EstadoDGII, '') LIKE '%Firmado%' OR ISNULL(EstadoDGII, '') LIKE '%Entregado%' OR ISNULL(RutaXMLFirmado, '') <> '' OR FechaFirmaXML IS NOT NULL)");

                return total > 0
                    ? Ok("Documentos", "Firmados/sellados", $"Documentos con firma/sello registrado: {total}.", "Sin acción requerida.")
                    : Fallo("Documentos", "Firmados/sellados", "No hay firma/sello físico registrado todavía.", "Use Firmado/sellado cuando el documento esté firmado y sellado físicamente.", false);
            }
            catch (Exception ex)
            {
                return Fallo("Documentos", "Firmados/sellados", ex.Message, "Revise FacturasElectronicas.", false);
            }
        }

        private DgiiFinalCheckModel EvaluarDocumentosEntregados()
        {
            try
            {
                if (!ExisteTabla("FacturasElectronicas"))
                {
                    return Fallo("Entrega", "Entrega física", "No existe FacturasElectronicas.", "Aplique SQL.", true);
                }

                // Delivery counts only rows whose state contains Entregado, after the same archive
                // and Z-prefix exclusions.
                var total = Contar("FacturasElectronicas", "ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%' AND ISNULL(NCF, '') NOT LIKE 'Z%' AND ISNULL(EstadoDGII, '') LIKE '%Entregado%'");
                return total > 0
                    ? Ok("Entrega", "Entrega física", $"Documentos entregados físicamente: {total}.", "Sin acción requerida.")
                    : Fallo("Entrega", "Entrega física", "No hay entregas físicas registradas todavía.", "Marque Entregado luego de imprimir, firmar/sellar y llevar el documento físicamente.", false);
            }
            catch (Exception ex)
            {
                return Fallo("Entrega", "Entrega física", ex.Message, "Revise FacturasElectronicas.", false);
            }
        }

        /// <summary>
        /// Counts every history row with no filter; an empty history is only a warning.
        /// </summary>
        private DgiiFinalCheckModel EvaluarHistorialDocumental()
        {
            try
            {
                if (!ExisteTabla("DgiiEnviosHistorial"))
                {
                    return Fallo("Trazabilidad", "Historial documental", "No existe DgiiEnviosHistorial.", "Aplique actualizaciones SQL.", true);
                }

                // "1 = 1" lets Contar, which always appends a WHERE, count the whole table.
                var total = Contar("DgiiEnviosHistorial", "1 = 1");
                return total > 0
                    ? Ok("Trazabilidad", "Historial documental", $"Eventos documentales registrados: {total}.", "Sin acción requerida.")
                    : Fallo("Trazabilidad", "Historial documental", "Aún no hay eventos documentales registrados.", "Prepare, imprima, firme/selle o entregue un documento para crear trazabilidad.", false);
            }
            catch (Exception ex)
            {
                return Fallo("Trazabilidad", "Historial documental", ex.Message, "Revise permisos de lectura en DgiiEnviosHistorial.", false);
            }
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it; an error from Open
        /// reaches the caller.
        /// </summary>
        private SqlConnection CrearConexionAbierta()
        {
            var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            return connection;
        }

        private bool ExisteTabla(string tabla)
        {
            using var connection = CrearConexionAbierta();
            // Matches on name alone in sys.tables, so a table with this name in any schema counts,
            // while Contar always queries dbo.
            using var command = new SqlCommand("SELECT COUNT(1) FROM sys.tables WHERE name = @Tabla;", connection);
            command.Parameters.AddWithValue("@Tabla", tabla);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        private bool ExisteColumna(string tabla, string columna)
        {
            using var connection = CrearConexionAbierta();
            using var command = new SqlCommand(@"
            SELECT COUNT(1)
            FROM sys.columns c
            INNER JOIN sys.tables t ON c.object_id = t.object_id
            WHERE t.name = @Tabla AND c.name = @Columna;", connection);
            command.Parameters.AddWithValue("@Tabla", tabla);
            command.Parameters.AddWithValue("@Columna", columna);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Only the table name is escaped: any closing bracket is doubled so the name stays inside
        /// the bracketed identifier. The where text is inserted into the SQL as written.
        /// </summary>
        private int Contar(string tabla, string where)
        {
            var safeTable = tabla.Replace("]", "]]", StringComparison.Ordinal);
            using var connection = CrearConexionAbierta();
            using var command = new SqlCommand($"SELECT COUNT(1) FROM dbo.[{safeTable}] WHERE {where};", connection);
            return Convert.ToInt32(command.ExecuteScalar());
        }

        private static void AsegurarTablaSnapshot(SqlConnection connection)
        {
            // Both steps test for existence first, so the batch can run on every export. The index
            // is created only when the table exists and the index name is not yet present.
            using var command = new SqlCommand(@"
            IF OBJECT_ID('dbo.DgiiFinalizacionSnapshots', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiFinalizacionSnapshots
                (
                    SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    EstadoGeneral NVARCHAR(120) NOT NULL,
                    PorcentajeDGII DECIMAL(5,2) NOT NULL,
                    TotalValidaciones INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Advertencias INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_DgiiFinalizacionSnapshots_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.DgiiFinalizacionSnapshots', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F54_DgiiFinalizacionSnapshots_Fecha' AND object_id = OBJECT_ID('dbo.DgiiFinalizacionSnapshots'))
                CREATE INDEX IX_F54_DgiiFinalizacionSnapshots_Fecha ON dbo.DgiiFinalizacionSnapshots(Fecha DESC, PorcentajeDGII DESC);
        ", connection)
            {
                CommandTimeout = 90
            };

            command.ExecuteNonQuery();
        }

        private static string SoloDigitos(string value)
        {
            // Null becomes an empty string, and every character other than 0 to 9 is removed.
            return System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "[^0-9]", string.Empty);
        }

        /// <summary>
        /// Shows only the last four digits; for example an 11-digit value "12345678901" becomes
        /// "*******8901". Four digits or fewer return a fixed "****", so short values are never
        /// shown.
        /// </summary>
        private static string Mask(string value)
        {
            var raw = SoloDigitos(value);
            if (raw.Length <= 4)
            {
                return "****";
            }

            return new string('*', Math.Max(0, raw.Length - 4)) + raw[^4..];
        }

        /// <summary>
        /// A passing check is never critical, so only Fallo results feed the critical and warning
        /// counts.
        /// </summary>
        private static DgiiFinalCheckModel Ok(string area, string validacion, string detalle, string accion = "Sin acción requerida.")
        {
            return new DgiiFinalCheckModel
            {
                Area = area,
                Validacion = validacion,
                Estado = "OK",
                Detalle = detalle,
                AccionRecomendada = accion,
                EstaCorrecto = true,
                EsCritico = false
            };
        }

        /// <summary>
        /// The critical flag decides both the Estado text and which summary count the failure goes
        /// into.
        /// </summary>
        private static DgiiFinalCheckModel Fallo(string area, string validacion, string detalle, string accion, bool critico)
        {
            return new DgiiFinalCheckModel
            {
                Area = area,
                Validacion = validacion,
                Estado = critico ? "CRÍTICO" : "ADVERTENCIA",
                Detalle = detalle,
                AccionRecomendada = accion,
                EstaCorrecto = false,
                EsCritico = critico
            };
        }

        /// <summary>
        /// Always quotes the field and doubles any inner quote, so ab"c becomes "ab""c"; a null
        /// becomes an empty quoted field.
        /// </summary>
        private static string Csv(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }
    }
}
