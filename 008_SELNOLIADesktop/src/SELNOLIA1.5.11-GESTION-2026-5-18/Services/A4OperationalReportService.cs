/*
 * Builds per-module report summaries, each a row count and a money or count total for a date
 * range, from SQL Server and passes them to the PDF exporter. ExportarReporteModulo asks
 * ObtenerResumenModulo for the rows, and that method picks one or two query helpers from the
 * module name. Every helper only composes SQL and hands it to EjecutarResumen, which opens its own
 * connection, binds the two dates and maps the first result row into a ReporteResumenModel. Module
 * names it does not recognise fall through to the general summary of ReporteService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Runtime.InteropServices;

using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;

public sealed class A4OperationalReportService
{
    private readonly DatabaseService _databaseService = new();
    private readonly PdfExportService _pdfExportService = new();

    /// <summary>
    /// The PDF is written by PdfExportService; the returned path is just the one passed in.
    /// </summary>
    public string ExportarReporteModulo(string modulo, DateTime desde, DateTime hasta, string rutaArchivo)
    {
        var resumen = ObtenerResumenModulo(modulo, desde, hasta);
        _pdfExportService.ExportarResumenReportes(resumen, rutaArchivo);
        return rutaArchivo;
    }

    public List<ReporteResumenModel> ObtenerResumenModulo(string modulo, DateTime desde, DateTime hasta)
    {
        // Trimming and invariant lower-casing let " Caja " or "CAJA" match "caja", and accented
        // and unaccented spellings are both listed for nómina and auditoría. Any other text,
        // including an empty string, gets ReporteService's general summary instead of a module
        // row.
        return modulo.Trim().ToLowerInvariant() switch
        {
            "compras" => [
                Resumen("Compras", "Compras", "Total", "Fecha", desde, hasta)],
            "inventario" => [
                ResumenInventario(desde, hasta),
                ResumenKardex(desde, hasta)],
            "caja" => [
                ResumenCaja(desde, hasta)],
            "finanzas" => [
                ResumenCuenta("CxC", "CuentasPorCobrar", "MontoPendiente", desde, hasta),
                ResumenCuenta("CxP", "CuentasPorPagar", "MontoPendiente", desde, hasta)],
            "nomina" or "nómina" => [
                Resumen("Nómina", "Nominas", "TotalNeto", "Fecha", desde, hasta)],
            "dgii" => [
                ResumenDgii(desde, hasta)],
            "seguridad" or "auditoria" or "auditoría" => [
                ResumenAuditoria(desde, hasta)],
            _ => new ReporteService().ObtenerResumenGeneral(desde, hasta)
        };
    }

    /// <summary>
    /// Only the dates are SQL parameters; table and column names are spliced into the text. The
    /// upper bound is "before the day after hasta", so when hasta is day 10 every row stamped
    /// anywhere on day 10 is included.
    /// </summary>
    private ReporteResumenModel Resumen(string modulo, string tabla, string columnaTotal, string columnaFecha, DateTime desde, DateTime hasta)
    {
        var sql = $@"SELECT COUNT(*), ISNULL(SUM({columnaTotal}), 0)
FROM {tabla}
WHERE {columnaFecha} >= @Desde
  AND {columnaFecha} < DATEADD(day, 1, @Hasta);";
        return EjecutarResumen(modulo, sql, desde, hasta);
    }

    private ReporteResumenModel ResumenInventario(DateTime desde, DateTime hasta)
    {
        // Counts every Inventario row and sums Existencia with no date filter; the dates only
        // reach the result's FechaDesde and FechaHasta.
        return EjecutarResumen("Inventario completo", "SELECT COUNT(*), ISNULL(SUM(Existencia), 0) FROM Inventario;", desde, hasta);
    }

    private ReporteResumenModel ResumenKardex(DateTime desde, DateTime hasta)
    {
        // Total is movement volume, with entries and exits both added rather than netted.
        return EjecutarResumen("Kardex", "SELECT COUNT(*), ISNULL(SUM(Entrada + Salida), 0) FROM Kardex WHERE Fecha >= @Desde AND Fecha < DATEADD(day, 1, @Hasta);", desde, hasta);
    }

    private ReporteResumenModel ResumenCaja(DateTime desde, DateTime hasta)
    {
        // Entrada, Venta and Pago add, Salida subtracts, and any other type is counted but adds 0.
        // Example: Venta 100, Salida 30 and one other-type row of 5 give Cantidad 3 and Total 70.
        return EjecutarResumen("Caja", @"SELECT COUNT(*),
       ISNULL(SUM(CASE WHEN TipoMovimiento IN ('Entrada', 'Venta', 'Pago') THEN Monto WHEN TipoMovimiento = 'Salida' THEN -Monto ELSE 0 END), 0)
FROM MovimientosCaja
WHERE Fecha >= @Desde AND Fecha < DATEADD(day, 1, @Hasta);", desde, hasta);
    }

    private ReporteResumenModel ResumenCuenta(string modulo, string tabla, string columnaTotal, DateTime desde, DateTime hasta)
    {
        // No date filter: the sum covers every row whose Estado is not 'Anulada'.
        var sql = $"SELECT COUNT(*), ISNULL(SUM({columnaTotal}), 0) FROM {tabla} WHERE Estado <> 'Anulada';";
        return EjecutarResumen(modulo, sql, desde, hasta);
    }

    private ReporteResumenModel ResumenDgii(DateTime desde, DateTime hasta)
    {
        // Cantidad counts invoices in range that are not archived and whose NCF does not start
        // with Z. Total is how many of those have "Entregado" in EstadoDGII, cast to decimal to
        // fit the field. For example, 10 invoices with 7 delivered give 10 and 7.00.
        return EjecutarResumen("Fiscal documental", @"SELECT COUNT(*),
       CAST(COUNT(CASE WHEN ISNULL(EstadoDGII, '') LIKE '%Entregado%' THEN 1 END) AS decimal(18,2))
FROM FacturasElectronicas
WHERE FechaGeneracion >= @Desde
  AND FechaGeneracion < DATEADD(day, 1, @Hasta)
  AND ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%'
  AND ISNULL(NCF, '') NOT LIKE 'Z%';", desde, hasta);
    }

    private ReporteResumenModel ResumenAuditoria(DateTime desde, DateTime hasta)
    {
        // Total repeats the event count as a decimal.
        return EjecutarResumen("Auditoría", "SELECT COUNT(*), CAST(COUNT(*) AS decimal(18,2)) FROM AuditoriaEventos WHERE Fecha >= @Desde AND Fecha < DATEADD(day, 1, @Hasta);", desde, hasta);
    }

    /// <summary>
    /// Each summary uses a fresh connection and a 60-second timeout. Both dates are cut to midnight
    /// with .Date. The aggregate queries without GROUP BY return exactly one row even on empty
    /// tables, so no matches give 0 and 0.
    /// </summary>
    private ReporteResumenModel EjecutarResumen(string modulo, string sql, DateTime desde, DateTime hasta)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = 60
        };
        command.Parameters.AddWithValue("@Desde", desde.Date);
        command.Parameters.AddWithValue("@Hasta", hasta.Date);

        using var reader = command.ExecuteReader();
        reader.Read();

        return new ReporteResumenModel
        {
            Modulo = modulo,
            Cantidad = Convert.ToInt32(reader.GetValue(0)),
            Total = Convert.ToDecimal(reader.GetValue(1)),
            FechaDesde = desde.Date,
            FechaHasta = hasta.Date
        };
    }
}
