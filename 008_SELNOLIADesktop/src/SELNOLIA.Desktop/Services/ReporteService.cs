/*
 * Builds report data from SQL Server tables. ObtenerResumenGeneral opens one connection and runs a
 * fixed sequence of aggregate queries, turning each into a ReporteResumenModel. Each model holds a
 * decimal total, an int count and the requested range, and the list keeps the order of the Add
 * calls. ObtenerResumenVentas and ObtenerInventarioBajo open their own connections and return rows
 * as column-name dictionaries inside a DataTableData. Where a date range filters rows, both ends
 * are whole calendar days: the time of day is dropped and rows run up to, but not including, the
 * day after the end date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class ReporteService
{
    /// <summary>
    /// Each ReporteService gets its own DatabaseService, used here only for the connection string.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    public List<ReporteResumenModel> ObtenerResumenGeneral(
        DateTime fechaDesde,
        DateTime fechaHasta)
    {
        // Ends with 17 entries, one per Add below, in this order.
        var resumenes = new List<ReporteResumenModel>();
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        // Shared by every helper. Each helper disposes its reader before returning, so the next
        // command can run on the same connection.
        connection.Open();
        // Excludes rows whose Estado is 'Anulada'. A range from day D1 to D3 covers D1 at 00:00 up
        // to just before D4 at 00:00, whatever times were passed.
        resumenes.Add(ObtenerIndicador(connection, "Ventas", @"SELECT ISNULL(SUM(Total), 0), COUNT(*)
FROM Ventas
WHERE Estado <> 'Anulada'
  AND Fecha >= @FechaDesde
  AND Fecha < DATEADD(day, 1, @FechaHasta);", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerResumen(connection, "Compras", "Compras", "Total", "Fecha", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerResumenCaja(connection, fechaDesde, fechaHasta));
        resumenes.Add(ObtenerResumenInventario(connection, fechaDesde, fechaHasta));
        // Total sums line quantities of non-voided sales in the range, and Cantidad counts
        // distinct products sold.
        resumenes.Add(ObtenerIndicador(connection, "Unidades vendidas", @"SELECT ISNULL(SUM(vd.Cantidad), 0), COUNT(DISTINCT vd.ProductoId)
FROM VentaDetalles vd
INNER JOIN Ventas v ON v.VentaId = vd.VentaId
WHERE v.Estado <> 'Anulada'
  AND v.Fecha >= @FechaDesde
  AND v.Fecha < DATEADD(day, 1, @FechaHasta);", fechaDesde, fechaHasta));
        // Reflects stock at query time, regardless of the range. Total sums the stock of active
        // products at or below their minimum, and Cantidad counts those rows.
        resumenes.Add(ObtenerIndicador(connection, "Inventario bajo", @"SELECT ISNULL(SUM(i.Existencia), 0), COUNT(*)
FROM Inventario i
INNER JOIN Productos p ON p.ProductoId = i.ProductoId
WHERE p.Activo = 1 AND i.Existencia <= i.Minimo;", fechaDesde, fechaHasta));
        // Includes lots already expired as well as those expiring within 30 days of today's server
        // date, provided they are active and have stock.
        resumenes.Add(ObtenerIndicador(connection, "Lotes por vencer", @"SELECT ISNULL(SUM(l.Cantidad), 0), COUNT(*)
FROM Lotes l
WHERE l.Activo = 1 AND l.Cantidad > 0
  AND l.FechaVencimiento <= DATEADD(day, 30, CAST(GETDATE() AS date));", fechaDesde, fechaHasta));
        // Both columns are the active-client count. The CAST makes the first one decimal so
        // GetDecimal can read it.
        resumenes.Add(ObtenerIndicador(connection, "Clientes activos", "SELECT CAST(COUNT(*) AS decimal(18,2)), COUNT(*) FROM Clientes WHERE Activo = 1;", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerIndicador(connection, "Cuentas por cobrar", @"SELECT ISNULL(SUM(MontoPendiente), 0), COUNT(*)
FROM CuentasPorCobrar
WHERE MontoPendiente > 0
  AND Estado <> 'Anulada';", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerIndicador(connection, "Cuentas por pagar", @"SELECT ISNULL(SUM(MontoPendiente), 0), COUNT(*)
FROM CuentasPorPagar
WHERE MontoPendiente > 0
  AND Estado <> 'Anulada';", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerIndicador(connection, "Ventas a crédito", @"SELECT ISNULL(SUM(Total), 0), COUNT(*)
FROM Ventas
WHERE Estado <> 'Anulada'
  AND TipoVenta = 'Credito'
  AND Fecha >= @FechaDesde
  AND Fecha < DATEADD(day, 1, @FechaHasta);", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerIndicador(connection, "Ventas con NCF", @"SELECT ISNULL(SUM(Total), 0), COUNT(*)
FROM Ventas
WHERE Estado <> 'Anulada'
  AND NumeroComprobante IS NOT NULL
  AND Fecha >= @FechaDesde
  AND Fecha < DATEADD(day, 1, @FechaHasta);", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerIndicador(connection, "Ventas anuladas", @"SELECT ISNULL(SUM(Total), 0), COUNT(*)
FROM Ventas
WHERE Estado = 'Anulada'
  AND Fecha >= @FechaDesde
  AND Fecha < DATEADD(day, 1, @FechaHasta);", fechaDesde, fechaHasta));
        // Overdue means a due date strictly before today's server date. Amounts due today are not
        // counted.
        resumenes.Add(ObtenerIndicador(connection, "CxC vencidas", @"SELECT ISNULL(SUM(MontoPendiente), 0), COUNT(*)
FROM CuentasPorCobrar
WHERE MontoPendiente > 0
  AND Estado <> 'Anulada'
  AND FechaVencimiento < CAST(GETDATE() AS date);", fechaDesde, fechaHasta));
        resumenes.Add(ObtenerIndicador(connection, "CxP vencidas", @"SELECT ISNULL(SUM(MontoPendiente), 0), COUNT(*)
FROM CuentasPorPagar
WHERE MontoPendiente > 0
  AND Estado <> 'Anulada'
  AND FechaVencimiento < CAST(GETDATE() AS date);", fechaDesde, fechaHasta));
        // Totals net pay over the three listed states.
        resumenes.Add(ObtenerIndicador(connection, "Nóminas pendientes", @"SELECT ISNULL(SUM(TotalNeto), 0), COUNT(*)
FROM Nominas
WHERE Estado IN ('Borrador', 'Pendiente', 'Aprobada');", fechaDesde, fechaHasta));
        // For each active, unexpired row, counts the numbers left as SecuenciaFinal −
        // SecuenciaActual + 1, or 0 once the sequence is exhausted. For example, current 95 and
        // final 100 gives 6, and current 101 gives 0.
        resumenes.Add(ObtenerIndicador(connection, "NCF disponibles", @"SELECT
    CAST(ISNULL(SUM(CASE WHEN SecuenciaActual <= SecuenciaFinal THEN SecuenciaFinal - SecuenciaActual + 1 ELSE 0 END), 0) AS decimal(18,2)),
    COUNT(*)
FROM Comprobantes
WHERE Activo = 1
  AND (FechaVencimiento IS NULL OR FechaVencimiento >= CAST(GETDATE() AS date));", fechaDesde, fechaHasta));
        return resumenes;
    }

    /// <summary>
    /// Reads only the first row. An aggregate without GROUP BY returns exactly one row, and ISNULL
    /// turns an empty SUM into 0 rather than DBNull.
    /// </summary>
    private static ReporteResumenModel ObtenerIndicador(
        SqlConnection connection,
        string modulo,
        string query,
        DateTime fechaDesde,
        DateTime fechaHasta)
    {
        using var command = new SqlCommand(query, connection);
        // .Date drops the time so the range covers whole days.
        command.Parameters.AddWithValue("@FechaDesde", fechaDesde.Date);
        command.Parameters.AddWithValue("@FechaHasta", fechaHasta.Date);
        using var reader = command.ExecuteReader();
        reader.Read();
        return new ReporteResumenModel
        {
            Modulo = modulo,
            Total = reader.GetDecimal(0),
            Cantidad = reader.GetInt32(1),
            FechaDesde = fechaDesde,
            FechaHasta = fechaHasta
        };
    }

    /// <summary>
    /// Runs the range aggregate for whichever table, total column and date column the caller names.
    /// The names become part of the SQL text, while the dates are passed as parameters.
    /// </summary>
    private ReporteResumenModel ObtenerResumen(
        SqlConnection connection,
        string modulo,
        string tabla,
        string columnaTotal,
        string columnaFecha,
        DateTime fechaDesde,
        DateTime fechaHasta)
    {
        using var command = new SqlCommand(
            $@"
            SELECT ISNULL(SUM({columnaTotal}), 0), COUNT(*)
            FROM {tabla}
            WHERE {columnaFecha} >= @FechaDesde
              AND {columnaFecha} < DATEADD(DAY, 1, @FechaHasta);
        ",
            connection);

        command.Parameters.AddWithValue("@FechaDesde", fechaDesde.Date);
        command.Parameters.AddWithValue("@FechaHasta", fechaHasta.Date);

        using var reader = command.ExecuteReader();
        reader.Read();

        return new ReporteResumenModel
        {
            Modulo = modulo,
            Total = reader.GetDecimal(0),
            Cantidad = reader.GetInt32(1),
            FechaDesde = fechaDesde,
            FechaHasta = fechaHasta
        };
    }

    
    private ReporteResumenModel ObtenerResumenCaja(
        SqlConnection connection,
        DateTime fechaDesde,
        DateTime fechaHasta)
    {
        // Signed cash total: 'Entrada', 'Venta' and 'Pago' add, 'Salida' subtracts, and other
        // types add 0 but are still counted. For example, Entrada 100, Salida 30 and one other
        // type of 5 give Total 70 and Cantidad 3.
        using var command = new SqlCommand(
            @"
            SELECT
                ISNULL(SUM(
                    CASE
                        WHEN TipoMovimiento IN ('Entrada', 'Venta', 'Pago') THEN Monto
                        WHEN TipoMovimiento = 'Salida' THEN -Monto
                        ELSE 0
                    END
                ), 0),
                COUNT(*)
            FROM MovimientosCaja
            WHERE Fecha >= @FechaDesde
              AND Fecha < DATEADD(DAY, 1, @FechaHasta);
        ",
            connection);

        command.Parameters.AddWithValue("@FechaDesde", fechaDesde.Date);
        command.Parameters.AddWithValue("@FechaHasta", fechaHasta.Date);

        using var reader = command.ExecuteReader();
        reader.Read();

        return new ReporteResumenModel
        {
            Modulo = "Caja",
            Total = reader.GetDecimal(0),
            Cantidad = reader.GetInt32(1),
            FechaDesde = fechaDesde,
            FechaHasta = fechaHasta
        };
    }

    private ReporteResumenModel ObtenerResumenInventario(
        SqlConnection connection,
        DateTime fechaDesde,
        DateTime fechaHasta)
    {
        // Sums stock across the whole table. The range is only copied onto the model.
        using var command = new SqlCommand(
            @"
            SELECT ISNULL(SUM(Existencia), 0), COUNT(*)
            FROM Inventario;
        ",
            connection);

        using var reader = command.ExecuteReader();
        reader.Read();

        return new ReporteResumenModel
        {
            Modulo = "Inventario",
            Total = reader.GetDecimal(0),
            Cantidad = reader.GetInt32(1),
            FechaDesde = fechaDesde,
            FechaHasta = fechaHasta
        };
    }

    public DataTableData ObtenerResumenVentas(
        DateTime desde,
        DateTime hasta)
    {
        var filas = new List<Dictionary<string, object>>();

        using var connection =
            new SqlConnection(_databaseService.ObtenerConnectionString());

        connection.Open();

        // One row per calendar day with at least one non-voided sale. Days without sales produce
        // no row.
        using var command = new SqlCommand(@"
            SELECT 
                CAST(Fecha AS DATE) AS Fecha,
                COUNT(*) AS CantidadVentas,
                ISNULL(SUM(Total), 0) AS TotalVentas
            FROM Ventas
            WHERE Fecha >= @Desde
              AND Fecha < DATEADD(DAY, 1, @Hasta)
              AND Estado <> 'Anulada'
            GROUP BY CAST(Fecha AS DATE)
            ORDER BY Fecha;
        ",
        connection);

        command.Parameters.AddWithValue("@Desde", desde.Date);
        command.Parameters.AddWithValue("@Hasta", hasta.Date);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Keys match the SELECT aliases. Fecha is a date with its time at midnight.
            filas.Add(new Dictionary<string, object>
            {
                ["Fecha"] = reader.GetDateTime(0),
                ["CantidadVentas"] = reader.GetInt32(1),
                ["TotalVentas"] = reader.GetDecimal(2)
            });
        }

        return new DataTableData(
            "Resumen de Ventas",
            filas);
    }

    public DataTableData ObtenerInventarioBajo()
    {
        var filas = new List<Dictionary<string, object>>();

        using var connection =
            new SqlConnection(_databaseService.ObtenerConnectionString());

        connection.Open();

        // Lists active products at or below their minimum, with equality included, ordered by
        // name.
        using var command = new SqlCommand(@"
            SELECT 
                p.Codigo,
                p.Nombre,
                i.Existencia,
                i.Minimo
            FROM Inventario i
            INNER JOIN Productos p ON p.ProductoId = i.ProductoId
            WHERE i.Existencia <= i.Minimo
              AND p.Activo = 1
            ORDER BY p.Nombre;
        ",
        connection);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            filas.Add(new Dictionary<string, object>
            {
                ["Codigo"] = reader.GetString(0),
                ["Nombre"] = reader.GetString(1),
                ["Existencia"] = reader.GetDecimal(2),
                ["Minimo"] = reader.GetDecimal(3)
            });
        }

        return new DataTableData(
            "Inventario Bajo",
            filas);
    }
}
