/*
 * Runs a fixed sequence of twelve readiness checks for the offline fiscal document workflow and
 * turns their outcomes into a summary that can be exported as CSV evidence. Each check is a
 * parameterless function that returns an evidence sentence on success or throws. EjecutarPaso
 * converts either outcome into a step record, so one failing check never stops the later ones.
 * Most checks open their own SQL connection, and the document checks each query the same best
 * candidate invoice again. ExportarEvidencia writes the CSV and then tries to record a snapshot
 * row in the database.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class DgiiGuidedTestService
{
    /// <summary>
    /// Each instance of this service creates its own helper services; none are shared or injected.
    /// </summary>
    private readonly DatabaseService _databaseService = new();
    private readonly DgiiFiscalConfigurationService _configurationService = new();
    private readonly DgiiFinalizationService _finalizationService = new();

    /// <summary>
    /// Steps run immediately, in the listed order, while the list initializer is evaluated. The
    /// critico flag only decides whether a failure is reported as CRÍTICO or PENDIENTE; it never
    /// skips later steps.
    /// </summary>
    public DgiiGuidedTestSummaryModel Ejecutar()
    {
        var pasos = new List<DgiiGuidedTestStepModel>
        {
            EjecutarPaso("Preparación", "Conexión SQL Server", critico: true, ValidarConexionSql, "Configure la conexión SQL Server antes de preparar documentos fiscales."),
            EjecutarPaso("Preparación", "Tablas fiscales documentales", critico: true, ValidarTablasFiscales, "Aplique las actualizaciones SQL fiscales/documentales."),
            EjecutarPaso("Preparación", "Evaluación documental", critico: true, ValidarCentroDocumental, "Ejecute la evaluación documental y corrija validaciones críticas."),
            EjecutarPaso("Configuración", "Modo documental y RNC emisor", critico: true, ValidarModoYRnc, "Complete modo documental y RNC/Cédula emisor."),
            EjecutarPaso("Configuración", "Conexión directa apagada", critico: true, ValidarConexionDirectaApagada, "Guarde Datos fiscales documentales para mantener la conexión directa deshabilitada."),
            EjecutarPaso("Secuencias", "Comprobantes activos", critico: false, ValidarSecuencias, "Cargue o active secuencias NCF autorizadas."),
            EjecutarPaso("Documentos", "Factura fiscal candidata", critico: false, ValidarFacturaCandidata, "Prepare una venta con NCF/e-NCF para usarla como evidencia."),
            EjecutarPaso("Documentos", "Archivo fiscal generado", critico: false, ValidarArchivoGenerado, "Use Generar archivo para crear el documento fiscal local."),
            EjecutarPaso("Documentos", "Firma/sello registrado", critico: false, ValidarFirmaSelloRegistrado, "Use Firmado/sellado cuando el documento esté firmado y sellado físicamente."),
            EjecutarPaso("Impresión", "Carpetas fiscales y reportes", critico: true, ValidarCarpetasEvidencia, "Revise permisos de ProgramData para guardar archivos fiscales, PDF y reportes."),
            EjecutarPaso("Entrega", "Entrega física registrada", critico: false, ValidarEntregaFisica, "Use Entregado luego de llevar el documento físicamente."),
            EjecutarPaso("Trazabilidad", "Historial documental", critico: false, ValidarHistorialDocumental, "Prepare, imprima, firme/selle o entregue un documento para crear historial.")
        };

        // Orden is assigned after every step has run, numbering from 1 by list position, so the
        // folder check gets 10.
        for (var i = 0; i < pasos.Count; i++)
        {
            pasos[i].Orden = i + 1;
        }

        return CrearResumen(pasos);
    }

    /// <summary>
    /// Writes one quoted CSV row per step into the reports directory and returns the full file
    /// path. The file name embeds the local date and time down to seconds.
    /// </summary>
    public string ExportarEvidencia(DgiiGuidedTestSummaryModel resumen)
    {
        var carpeta = RuntimePathService.EnsureReportsDirectory();
        var nombre = $"SELNOLIA_Fiscal_Guia_Documental_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        var ruta = Path.Combine(carpeta, nombre);

        var csv = new StringBuilder();
        // The header order must match the values joined below. Orden and Critico are written
        // unquoted, while every text field goes through Csv.
        csv.AppendLine("Orden,Etapa,Prueba,Estado,Evidencia,AccionRecomendada,Critico");

        foreach (var paso in resumen.Pasos)
        {
            csv.AppendLine(string.Join(",",
                paso.Orden,
                Csv(paso.Etapa),
                Csv(paso.Prueba),
                Csv(paso.Estado),
                Csv(paso.Evidencia),
                Csv(paso.AccionRecomendada),
                paso.Critico ? "Si" : "No"));
        }

        File.WriteAllText(ruta, csv.ToString(), Encoding.UTF8);
        // The snapshot is recorded only after the file exists, so its row can store this path. A
        // snapshot failure never changes the returned path.
        GuardarSnapshot(resumen, ruta);
        return ruta;
    }

    /// <summary>
    /// Any exception from the check, including SQL, IO or XML errors, is caught and its message
    /// becomes the evidence. The recommended action appears only on failure; success always gets
    /// the fixed no-action text.
    /// </summary>
    private DgiiGuidedTestStepModel EjecutarPaso(string etapa, string prueba, bool critico, Func<string> validacion, string accionRecomendada)
    {
        try
        {
            var evidencia = validacion();
            return new DgiiGuidedTestStepModel
            {
                Etapa = etapa,
                Prueba = prueba,
                Estado = "OK",
                Evidencia = evidencia,
                AccionRecomendada = "Sin acción requerida.",
                Aprobado = true,
                Critico = critico
            };
        }
        catch (Exception ex)
        {
            return new DgiiGuidedTestStepModel
            {
                Etapa = etapa,
                Prueba = prueba,
                Estado = critico ? "CRÍTICO" : "PENDIENTE",
                Evidencia = ex.Message,
                AccionRecomendada = accionRecomendada,
                Aprobado = false,
                Critico = critico
            };
        }
    }

    /// <summary>
    /// Every step falls into exactly one bucket (approved, critical failure or non-critical
    /// failure), so the three counts add up to Total. Example: 9 approved of 12 gives 75.00, and 2
    /// of 3 gives 66.67 after rounding to two decimals.
    /// </summary>
    private static DgiiGuidedTestSummaryModel CrearResumen(List<DgiiGuidedTestStepModel> pasos)
    {
        var aprobadas = pasos.Count(x => x.Aprobado);
        var criticas = pasos.Count(x => !x.Aprobado && x.Critico);
        var pendientes = pasos.Count(x => !x.Aprobado && !x.Critico);
        var porcentaje = pasos.Count == 0 ? 0 : Math.Round((decimal)aprobadas / pasos.Count * 100m, 2);

        // A single critical failure makes the overall state incomplete regardless of pending
        // steps. SiguienteAccion takes the first failed step in list order, which can be a
        // non-critical step such as the sequences check even when a later critical step like the
        // folders check also failed.
        return new DgiiGuidedTestSummaryModel
        {
            Total = pasos.Count,
            Aprobadas = aprobadas,
            Pendientes = pendientes,
            Criticas = criticas,
            PorcentajeListo = porcentaje,
            EstadoGeneral = criticas > 0
                ? "Guía documental incompleta"
                : pendientes > 0
                    ? "Lista con pendientes documentales"
                    : "Guía documental aprobada",
            SiguienteAccion = pasos.FirstOrDefault(x => !x.Aprobado)?.AccionRecomendada ?? "Exporte evidencia y continúe con impresión, firma/sello y entrega física según corresponda.",
            Pasos = pasos
        };
    }

    /// <summary>
    /// Passes simply by opening the connection; an unreachable server or a bad connection string
    /// throws from Open.
    /// </summary>
    private string ValidarConexionSql()
    {
        using var connection = CrearConexionAbierta();
        return $"Conectado a {connection.Database} en {connection.DataSource}.";
    }

    private string ValidarTablasFiscales()
    {
        using var connection = CrearConexionAbierta();
        var tablas = new[]
        {
            "FacturasElectronicas",
            "DgiiFiscalConfiguracion",
            "DgiiFiscalLogs",
            "DgiiEnviosHistorial",
            "Comprobantes",
            "SecuenciasFiscales",
            "AuditoriaEventos",
            "DgiiFinalizacionSnapshots"
        };

        // Every table is checked instead of stopping at the first gap, so the message lists all
        // missing names at once.
        var faltantes = tablas.Where(x => !TablaExiste(connection, x)).ToList();
        if (faltantes.Count > 0)
            throw new InvalidOperationException("Faltan tablas: " + string.Join(" | ", faltantes));

        return "Tablas fiscales/documentales disponibles.";
    }

    /// <summary>
    /// Passes as long as the finalization evaluation reports no critical validations; its
    /// non-critical findings still count as OK here.
    /// </summary>
    private string ValidarCentroDocumental()
    {
        var resumen = _finalizationService.Evaluar();
        if (resumen.Criticas > 0)
            throw new InvalidOperationException($"Evaluación documental tiene {resumen.Criticas} validación(es) crítica(s). Siguiente acción: {resumen.SiguienteAccion}");

        return $"Evaluación documental: {resumen.PorcentajeDGII:0.##}% lista. Estado: {resumen.EstadoGeneral}.";
    }

    private string ValidarModoYRnc()
    {
        var configuracion = _configurationService.ObtenerConfiguracionActual();
        // Separators are dropped before the length test, so 101-23456-7 counts as 9 digits and
        // passes. Only the masked form appears in the evidence.
        var rnc = new string(configuracion.RncEmisor.Where(char.IsDigit).ToArray());

        if (rnc.Length is not 9 and not 11)
            throw new InvalidOperationException("El RNC/Cédula emisor debe tener 9 u 11 dígitos.");

        if (string.IsNullOrWhiteSpace(configuracion.Ambiente))
            throw new InvalidOperationException("El modo documental está vacío.");

        return $"Modo: {configuracion.Ambiente}. RNC/Cédula: {Mask(rnc)}.";
    }

    private string ValidarConexionDirectaApagada()
    {
        var configuracion = _configurationService.ObtenerConfiguracionActual();
        // Fails when sending is enabled in the configuration; because this step is critical, that
        // alone makes the overall state incomplete.
        if (configuracion.EnvioHabilitado)
            throw new InvalidOperationException("La configuración indica envío habilitado. El Centro Fiscal documental debe permanecer sin conexión directa.");

        return "Conexión directa deshabilitada. SELNOLIA prepara documentos para entrega física.";
    }

    private string ValidarSecuencias()
    {
        using var connection = CrearConexionAbierta();
        if (!TablaExiste(connection, "Comprobantes"))
            throw new InvalidOperationException("No existe tabla Comprobantes.");

        // Counts active rows while excluding types beginning with E2E and series beginning with Z.
        // ISNULL keeps rows with NULL in those columns in the count, because NULL NOT LIKE would
        // otherwise filter them out.
        using var cmd = new SqlCommand(@"
            SELECT COUNT(1)
            FROM dbo.Comprobantes
            WHERE Activo = 1
              AND ISNULL(TipoComprobante, '') NOT LIKE 'E2E%'
              AND ISNULL(Serie, '') NOT LIKE 'Z%';", connection);

        var activos = Convert.ToInt32(cmd.ExecuteScalar());
        if (activos <= 0)
            throw new InvalidOperationException("No hay secuencias fiscales activas.");

        return $"Secuencias fiscales activas: {activos}.";
    }

    private string ValidarFacturaCandidata()
    {
        // The invoice steps each call ObtenerFacturaCandidata on their own, so every one runs a
        // separate query. They see the same row unless the data changes between them.
        var factura = ObtenerFacturaCandidata();
        if (string.IsNullOrWhiteSpace(factura.Ncf))
            throw new InvalidOperationException("La factura candidata no tiene NCF/e-NCF.");

        return $"Documento fiscal #{factura.FacturaElectronicaId}. e-NCF/NCF: {factura.Ncf}. Estado: {factura.EstadoDgii}.";
    }

    private string ValidarArchivoGenerado()
    {
        var factura = ObtenerFacturaCandidata();
        // Checks go from cheapest to most expensive: stored path, file existence, a size above 20
        // bytes, then a full XML parse.
        if (string.IsNullOrWhiteSpace(factura.RutaXml))
            throw new InvalidOperationException($"Documento #{factura.FacturaElectronicaId} no tiene archivo fiscal generado.");

        if (!File.Exists(factura.RutaXml))
            throw new FileNotFoundException("No existe el archivo fiscal generado.", factura.RutaXml);

        var info = new FileInfo(factura.RutaXml);
        if (info.Length <= 20)
            throw new InvalidOperationException("El archivo fiscal generado parece vacío o incompleto.");

        // The parsed document is discarded because only a load failure matters; an XmlException
        // reaches EjecutarPaso like any other error.
        _ = System.Xml.Linq.XDocument.Load(factura.RutaXml);

        return $"Archivo fiscal válido para lectura. Archivo: {factura.RutaXml}. Tamaño: {info.Length:N0} bytes.";
    }

    private string ValidarFirmaSelloRegistrado()
    {
        var factura = ObtenerFacturaCandidata();
        // Either marker counts: a state containing Firmado in any letter case, or a non-blank
        // signed-file path. That signed file is not opened here.
        var firmado = factura.EstadoDgii.Contains("Firmado", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(factura.RutaXmlFirmado);

        if (!firmado)
            throw new InvalidOperationException($"Documento #{factura.FacturaElectronicaId} todavía no tiene firma/sello registrado.");

        return $"Documento #{factura.FacturaElectronicaId} tiene firma/sello registrado.";
    }

    /// <summary>
    /// Needs no database. The step passes unless one of these RuntimePathService calls throws, and
    /// it covers the three fiscal folders plus the reports folder.
    /// </summary>
    private static string ValidarCarpetasEvidencia()
    {
        RuntimePathService.EnsureEnvironment();
        RuntimePathService.EnsureWritable(RuntimePathService.FiscalUnsignedDirectory);
        RuntimePathService.EnsureWritable(RuntimePathService.FiscalSignedDirectory);
        RuntimePathService.EnsureWritable(RuntimePathService.FiscalResponsesDirectory);
        RuntimePathService.EnsureWritable(RuntimePathService.ReportsDirectory);

        return "Carpetas Fiscal y Reports disponibles para archivo, PDF y evidencia.";
    }

    private string ValidarEntregaFisica()
    {
        var factura = ObtenerFacturaCandidata();
        // Case-insensitive substring test, so any state containing Entregado passes.
        if (!factura.EstadoDgii.Contains("Entregado", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Documento #{factura.FacturaElectronicaId} no está marcado como entregado físicamente.");

        return $"Documento #{factura.FacturaElectronicaId} marcado como entregado físicamente.";
    }

    private string ValidarHistorialDocumental()
    {
        using var connection = CrearConexionAbierta();
        if (!TablaExiste(connection, "DgiiEnviosHistorial"))
            throw new InvalidOperationException("No existe DgiiEnviosHistorial.");

        // Takes the latest event by Fecha. ISNULL on the text columns lets GetString read them
        // without null checks, while Fecha is read as stored.
        using var cmd = new SqlCommand(@"
            SELECT TOP 1
                ISNULL(Evento, ''),
                ISNULL(Estado, ''),
                ISNULL(CodigoRespuesta, ''),
                ISNULL(TrackId, ''),
                Fecha
            FROM dbo.DgiiEnviosHistorial
            ORDER BY Fecha DESC;", connection);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("No hay eventos documentales registrados.");

        var evento = reader.GetString(0);
        var estado = reader.GetString(1);
        var codigo = reader.GetString(2);
        var referencia = reader.GetString(3);
        var fecha = reader.GetDateTime(4);

        return $"Último evento: {evento}. Estado: {estado}. Código: {codigo}. Referencia: {Short(referencia)}. Fecha: {fecha:dd/MM/yyyy HH:mm}.";
    }

    /// <summary>
    /// Picks a single invoice, skipping states that start with Archivado and NCFs that start with
    /// Z. Sorting favours rows whose state mentions Entregado, then Firmado, then rows with a file
    /// path, then the highest id. Example: signed invoice 10 without a file beats unsigned invoice
    /// 50 with one.
    /// </summary>
    private FiscalCandidate ObtenerFacturaCandidata()
    {
        using var connection = CrearConexionAbierta();
        if (!TablaExiste(connection, "FacturasElectronicas"))
            throw new InvalidOperationException("No existe tabla FacturasElectronicas.");

        using var cmd = new SqlCommand(@"
            SELECT TOP 1
                FacturaElectronicaId,
                ISNULL(NCF, ''),
                ISNULL(RutaXML, ''),
                ISNULL(RutaXMLFirmado, ''),
                ISNULL(EstadoDGII, ''),
                ISNULL(TrackIdDGII, ''),
                ISNULL(CodigoRespuestaDGII, '')
            FROM dbo.FacturasElectronicas
            WHERE ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%'
              AND ISNULL(NCF, '') NOT LIKE 'Z%'
            ORDER BY
                CASE WHEN ISNULL(EstadoDGII, '') LIKE '%Entregado%' THEN 0 ELSE 1 END,
                CASE WHEN ISNULL(EstadoDGII, '') LIKE '%Firmado%' THEN 0 ELSE 1 END,
                CASE WHEN ISNULL(RutaXML, '') <> '' THEN 0 ELSE 1 END,
                FacturaElectronicaId DESC;", connection);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("No hay documentos fiscales registrados para la guía documental.");

        // Every string column is ISNULL-wrapped, so these properties hold empty strings rather
        // than null; the id is read as a 64-bit value.
        return new FiscalCandidate
        {
            FacturaElectronicaId = reader.GetInt64(0),
            Ncf = reader.GetString(1),
            RutaXml = reader.GetString(2),
            RutaXmlFirmado = reader.GetString(3),
            EstadoDgii = reader.GetString(4),
            TrackId = reader.GetString(5),
            CodigoRespuesta = reader.GetString(6)
        };
    }

    /// <summary>
    /// Table creation and the insert share one connection, and any exception is swallowed, so
    /// export succeeds even without database access. Fecha comes from the server clock through
    /// SYSDATETIME, not from the local time used in the file name.
    /// </summary>
    private void GuardarSnapshot(DgiiGuidedTestSummaryModel resumen, string rutaReporte)
    {
        try
        {
            using var connection = CrearConexionAbierta();
            AsegurarTablaSnapshot(connection);

            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.DgiiPruebaGuiadaSnapshots
                (
                    EstadoGeneral,
                    PorcentajeListo,
                    TotalPasos,
                    Aprobadas,
                    Pendientes,
                    Criticas,
                    RutaReporte,
                    Equipo,
                    Fecha
                )
                VALUES
                (
                    @EstadoGeneral,
                    @PorcentajeListo,
                    @TotalPasos,
                    @Aprobadas,
                    @Pendientes,
                    @Criticas,
                    @RutaReporte,
                    @Equipo,
                    SYSDATETIME()
                );", connection);

            cmd.Parameters.AddWithValue("@EstadoGeneral", resumen.EstadoGeneral);
            cmd.Parameters.AddWithValue("@PorcentajeListo", resumen.PorcentajeListo);
            cmd.Parameters.AddWithValue("@TotalPasos", resumen.Total);
            cmd.Parameters.AddWithValue("@Aprobadas", resumen.Aprobadas);
            cmd.Parameters.AddWithValue("@Pendientes", resumen.Pendientes);
            cmd.Parameters.AddWithValue("@Criticas", resumen.Criticas);
            cmd.Parameters.AddWithValue("@RutaReporte", rutaReporte);
            cmd.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            cmd.ExecuteNonQuery();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns an already open connection that the caller must dispose; every caller in this class
    /// wraps it in using.
    /// </summary>
    private SqlConnection CrearConexionAbierta()
    {
        var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Looks only in the dbo schema and only at user tables (type U), so a view with the same name
    /// reports false.
    /// </summary>
    private static bool TablaExiste(SqlConnection connection, string tabla)
    {
        using var cmd = new SqlCommand(@"
            SELECT COUNT(1)
            FROM sys.objects
            WHERE object_id = OBJECT_ID(@TablaCompleta)
              AND type = 'U';", connection);
        cmd.Parameters.AddWithValue("@TablaCompleta", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Idempotent: the table and its date index are created only when absent, so running it before
    /// every insert repeats no work. The command is allowed 90 seconds.
    /// </summary>
    private static void AsegurarTablaSnapshot(SqlConnection connection)
    {
        using var cmd = new SqlCommand(@"
            IF OBJECT_ID('dbo.DgiiPruebaGuiadaSnapshots', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiPruebaGuiadaSnapshots
                (
                    SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    EstadoGeneral NVARCHAR(140) NOT NULL,
                    PorcentajeListo DECIMAL(5,2) NOT NULL,
                    TotalPasos INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Pendientes INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_DgiiPruebaGuiadaSnapshots_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.DgiiPruebaGuiadaSnapshots', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F55_DgiiPruebaGuiadaSnapshots_Fecha' AND object_id = OBJECT_ID('dbo.DgiiPruebaGuiadaSnapshots'))
                CREATE INDEX IX_F55_DgiiPruebaGuiadaSnapshots_Fecha ON dbo.DgiiPruebaGuiadaSnapshots(Fecha DESC, PorcentajeListo DESC);
        ", connection);
        cmd.CommandTimeout = 90;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps only digits and shows the last four, so 101234567 becomes *****4567. Four or fewer
    /// digits become **** so none are revealed.
    /// </summary>
    private static string Mask(string? value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length <= 4) return "****";
        return new string('*', Math.Max(0, digits.Length - 4)) + digits[^4..];
    }

    /// <summary>
    /// Values up to 12 characters pass unchanged; longer ones keep 6 leading and 4 trailing
    /// characters, so ABCDEFGHIJKLMNOP becomes ABCDEF...MNOP. Blank input gives N/D.
    /// </summary>
    private static string Short(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "N/D";
        return value.Length <= 12 ? value : value[..6] + "..." + value[^4..];
    }

    /// <summary>
    /// Always quotes the field and doubles inner quotes, so commas, quotes and line breaks in
    /// evidence stay inside one cell: he said "hi" becomes "he said ""hi""".
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Holds one invoice row read by ObtenerFacturaCandidata; all strings default to empty.
    /// </summary>
    private sealed class FiscalCandidate
    {
        public long FacturaElectronicaId { get; set; }
        public string Ncf { get; set; } = string.Empty;
        public string RutaXml { get; set; } = string.Empty;
        public string RutaXmlFirmado { get; set; } = string.Empty;
        public string EstadoDgii { get; set; } = string.Empty;
        public string TrackId { get; set; } = string.Empty;
        public string CodigoRespuesta { get; set; } = string.Empty;
    }
}
