/*
 * Builds the management dashboard figures by running aggregate SQL Server queries and shaping the
 * results into model objects for display. Each public method opens its own connection and reads
 * either scalars or row sets. Most queries share one optional @SucursalId parameter: when it is
 * null the query covers all branches, otherwise one branch. ObtenerResumen runs its scalar queries
 * in sequence on one connection and finishes by deriving an overall status from some of the
 * counts. The list methods also compute display values in C#, such as bar sizes, percentages,
 * colours and purchase advice.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class DashboardService
{
    /// <summary>
    /// Supplies the connection string; each public method builds and disposes its own SqlConnection
    /// from it, so no connection is shared between calls.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Fills the summary with one scalar query per property on a single open connection, reading
    /// each result before the next command runs. A null sucursalId covers every branch; a value
    /// limits the branch-aware queries to that branch. AplicarEstadoGerencial must run last because
    /// it reads counts set by the earlier queries.
    /// </summary>
    public DashboardResumenModel ObtenerResumen(int? sucursalId = null)
    {
        var resumen = new DashboardResumenModel();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // "Today" is the calendar day on the database server's clock, because both sides are cast
        // to DATE. Sales with Estado 'Anulada' are left out here and in every later sales query.
        resumen.VentasHoy = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(v.Total), 0)
    FROM Ventas v
    WHERE CAST(v.Fecha AS DATE) = CAST(GETDATE() AS DATE)
      AND v.Estado <> 'Anulada'
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.CantidadVentasHoy = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Ventas v
    WHERE CAST(v.Fecha AS DATE) = CAST(GETDATE() AS DATE)
      AND v.Estado <> 'Anulada'
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.ComprasHoy = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(c.Total), 0)
    FROM Compras c
    WHERE CAST(c.Fecha AS DATE) = CAST(GETDATE() AS DATE)
      AND c.Estado <> 'Anulada'
      AND (@SucursalId IS NULL OR c.SucursalId = @SucursalId);", sucursalId);

        resumen.CantidadComprasHoy = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Compras c
    WHERE CAST(c.Fecha AS DATE) = CAST(GETDATE() AS DATE)
      AND c.Estado <> 'Anulada'
      AND (@SucursalId IS NULL OR c.SucursalId = @SucursalId);", sucursalId);

        // Estimated profit is (line price minus product cost) times quantity. A product with a
        // null cost counts as zero cost, so its whole price counts as profit.
        resumen.UtilidadEstimadaHoy = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM((vd.Precio - ISNULL(p.Costo, 0)) * vd.Cantidad), 0)
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
    WHERE CAST(v.Fecha AS DATE) = CAST(GETDATE() AS DATE)
      AND v.Estado <> 'Anulada'
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        // Net cash for today: 'Entrada', 'Venta' and 'Pago' add the amount, 'Salida' subtracts it,
        // and any other type adds nothing. The branch filter comes from the joined Caja row.
        resumen.CajaActual = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(
        CASE
            WHEN m.TipoMovimiento IN ('Entrada', 'Venta', 'Pago') THEN m.Monto
            WHEN m.TipoMovimiento = 'Salida' THEN -m.Monto
            ELSE 0
        END
    ), 0)
    FROM MovimientosCaja m
    INNER JOIN Caja c ON c.CajaId = m.CajaId
    WHERE CAST(m.Fecha AS DATE) = CAST(GETDATE() AS DATE)
      AND (@SucursalId IS NULL OR c.SucursalId = @SucursalId);", sucursalId);

        resumen.CajasAbiertas = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Caja c
    WHERE c.Estado = 'Abierta'
      AND (@SucursalId IS NULL OR c.SucursalId = @SucursalId);", sucursalId);

        resumen.ExistenciaInventario = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(i.Existencia), 0)
    FROM Inventario i
    WHERE (@SucursalId IS NULL OR i.SucursalId = @SucursalId);", sucursalId);

        // Counts inventory rows, not distinct products, for active products at or below their
        // minimum. A stock equal to the minimum already counts.
        resumen.AlertasInventario = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Inventario i
    INNER JOIN Productos p ON p.ProductoId = i.ProductoId
    WHERE p.Activo = 1
      AND i.Existencia <= i.Minimo
      AND (@SucursalId IS NULL OR i.SucursalId = @SucursalId);", sucursalId);

        // The branch comes from the linked sale through a LEFT JOIN. With a branch given, accounts
        // without a matching sale have a NULL SucursalId and drop out. With no branch, they are
        // included.
        resumen.CuentasPorCobrarPendientes = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(cc.MontoPendiente), 0)
    FROM CuentasPorCobrar cc
    LEFT JOIN Ventas v ON v.VentaId = cc.VentaId
    WHERE cc.Estado NOT IN ('Pagada', 'Anulada')
      AND cc.MontoPendiente > 0
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.CuentasPorPagarPendientes = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(cp.MontoPendiente), 0)
    FROM CuentasPorPagar cp
    LEFT JOIN Compras c ON c.CompraId = cp.CompraId
    WHERE cp.Estado NOT IN ('Pagada', 'Anulada')
      AND cp.MontoPendiente > 0
      AND (@SucursalId IS NULL OR c.SucursalId = @SucursalId);", sucursalId);

        // Overdue means the due date is strictly before today's date. A receivable due today is
        // not counted yet.
        resumen.CuentasPorCobrarVencidas = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM CuentasPorCobrar cc
    LEFT JOIN Ventas v ON v.VentaId = cc.VentaId
    WHERE cc.Estado NOT IN ('Pagada', 'Anulada')
      AND cc.MontoPendiente > 0
      AND cc.FechaVencimiento < CAST(GETDATE() AS DATE)
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.CuentasPorPagarVencidas = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM CuentasPorPagar cp
    LEFT JOIN Compras c ON c.CompraId = cp.CompraId
    WHERE cp.Estado NOT IN ('Pagada', 'Anulada')
      AND cp.MontoPendiente > 0
      AND cp.FechaVencimiento < CAST(GETDATE() AS DATE)
      AND (@SucursalId IS NULL OR c.SucursalId = @SucursalId);", sucursalId);

        // The payroll, alert, licence and receipt-sequence queries below take no branch filter, so
        // they report the same figures whatever sucursalId is.
        resumen.NominasPendientes = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Nominas
    WHERE Estado IN ('Borrador', 'Pendiente', 'Aprobada');");

        // Both the accented and unaccented spellings of the critical level are matched, so either
        // stored form counts.
        resumen.AlertasCriticas = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Alertas
    WHERE Activa = 1
      AND Leida = 0
      AND Nivel IN ('Crítico', 'Critico');");

        resumen.AlertasNoLeidas = ObtenerEntero(connection, @"
    SELECT COUNT(*)
    FROM Alertas
    WHERE Activa = 1
      AND Leida = 0;");

        // Reads only the licence with the highest LicenciaId. An inactive or expired licence gives
        // 0. With no licences the query returns no row and ObtenerEntero turns the null into 0.
        resumen.DiasLicenciaRestantes = ObtenerEntero(connection, @"
    SELECT TOP 1
        CASE
            WHEN Estado <> 'Activa' THEN 0
            WHEN DATEDIFF(day, SYSDATETIME(), FechaExpiracion) < 0 THEN 0
            ELSE DATEDIFF(day, SYSDATETIME(), FechaExpiracion)
        END
    FROM Licencias
    ORDER BY LicenciaId DESC;");

        // Remaining numbers per active sequence include the current one. For example,
        // SecuenciaActual 95 and SecuenciaFinal 100 give 6. Inactive or exhausted sequences add 0.
        resumen.ComprobantesDisponibles = ObtenerEntero(connection, @"
    SELECT ISNULL(SUM(
        CASE
            WHEN Activo = 1 AND SecuenciaActual <= SecuenciaFinal
            THEN SecuenciaFinal - SecuenciaActual + 1
            ELSE 0
        END
    ), 0)
    FROM Comprobantes;");

        // Month windows are half-open: from day 1 of the current month up to, but not including,
        // day 1 of the next month. Times late on the last day are still included.
        resumen.VentasMes = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(v.Total), 0)
    FROM Ventas v
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND v.Fecha < DATEADD(month, 1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        // The previous month runs from day 1 of last month up to, but not including, day 1 of this
        // month, so the two windows never overlap.
        resumen.VentasMesAnterior = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(v.Total), 0)
    FROM Ventas v
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(month, -1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND v.Fecha < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.ProductosVendidosMes = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(vd.Cantidad), 0)
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND v.Fecha < DATEADD(month, 1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.ProductosVendidosMesAnterior = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(vd.Cantidad), 0)
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(month, -1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND v.Fecha < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        // AVG over zero matching sales is NULL, which ISNULL turns into 0 rather than an error.
        resumen.TicketPromedioMes = ObtenerDecimal(connection, @"
    SELECT ISNULL(AVG(CAST(v.Total AS DECIMAL(18, 2))), 0)
    FROM Ventas v
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND v.Fecha < DATEADD(month, 1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.TicketPromedioMesAnterior = ObtenerDecimal(connection, @"
    SELECT ISNULL(AVG(CAST(v.Total AS DECIMAL(18, 2))), 0)
    FROM Ventas v
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(month, -1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND v.Fecha < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        // Margin as a percentage of line revenue. For example, price 10, cost 6 and quantity 5
        // give profit 20; a TotalLinea of 50 gives 40. If total revenue is zero, the NULLIFs make
        // the division NULL and the result 0 instead of a divide-by-zero error.
        resumen.MargenEstimadoMes = ObtenerDecimal(connection, @"
    SELECT ISNULL(
        SUM((vd.Precio - ISNULL(p.Costo, 0)) * vd.Cantidad) * 100 /
        NULLIF(SUM(NULLIF(vd.TotalLinea, 0)), 0),
        0)
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND v.Fecha < DATEADD(month, 1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        resumen.MargenEstimadoMesAnterior = ObtenerDecimal(connection, @"
    SELECT ISNULL(
        SUM((vd.Precio - ISNULL(p.Costo, 0)) * vd.Cantidad) * 100 /
        NULLIF(SUM(NULLIF(vd.TotalLinea, 0)), 0),
        0)
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(month, -1, DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1))
      AND v.Fecha < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        // The current week is today plus the six days before it, seven days in all. The upper
        // bound is the start of tomorrow, so all of today is included.
        resumen.VentasSemanaActual = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(v.Total), 0)
    FROM Ventas v
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(day, -6, CAST(GETDATE() AS DATE))
      AND v.Fecha < DATEADD(day, 1, CAST(GETDATE() AS DATE))
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        // The previous week is the seven days from 13 days ago up to, but not including, the start
        // of the current week's window.
        resumen.VentasSemanaAnterior = ObtenerDecimal(connection, @"
    SELECT ISNULL(SUM(v.Total), 0)
    FROM Ventas v
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(day, -13, CAST(GETDATE() AS DATE))
      AND v.Fecha < DATEADD(day, -6, CAST(GETDATE() AS DATE))
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId);", sucursalId);

        AplicarEstadoGerencial(resumen);

        return resumen;
    }

    /// <summary>
    /// Returns one row per active branch, ordered by name. Each metric is computed per branch
    /// through OUTER APPLY, so a branch with no sales, stock or cash registers still appears, with
    /// zeros.
    /// </summary>
    public List<BranchDashboardModel> ObtenerResumenSucursales()
    {
        var sucursales = new List<BranchDashboardModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // OUTER APPLY with SUM yields NULL when a branch has no matching rows, which is why every
        // column is wrapped in ISNULL.
        using var command = new SqlCommand(@"SELECT
    s.SucursalId,
    s.Nombre,
    ISNULL(vh.VentasHoy, 0) VentasHoy,
    ISNULL(vs.VentasSemana, 0) VentasSemana,
    ISNULL(i.Inventario, 0) Inventario,
    ISNULL(i.AlertasStock, 0) AlertasStock,
    ISNULL(c.CajasAbiertas, 0) CajasAbiertas
FROM Sucursales s
OUTER APPLY (
    SELECT SUM(v.Total) VentasHoy
    FROM Ventas v
    WHERE v.SucursalId = s.SucursalId
      AND v.Estado <> 'Anulada'
      AND CAST(v.Fecha AS DATE) = CAST(GETDATE() AS DATE)
) vh
OUTER APPLY (
    SELECT SUM(v.Total) VentasSemana
    FROM Ventas v
    WHERE v.SucursalId = s.SucursalId
      AND v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(day, -6, CAST(GETDATE() AS DATE))
      AND v.Fecha < DATEADD(day, 1, CAST(GETDATE() AS DATE))
) vs
OUTER APPLY (
    SELECT
        SUM(i.Existencia) Inventario,
        SUM(CASE WHEN p.Activo = 1 AND i.Existencia <= i.Minimo THEN 1 ELSE 0 END) AlertasStock
    FROM Inventario i
    INNER JOIN Productos p ON p.ProductoId = i.ProductoId
    WHERE i.SucursalId = s.SucursalId
) i
OUTER APPLY (
    SELECT COUNT(*) CajasAbiertas
    FROM Caja c
    WHERE c.SucursalId = s.SucursalId
      AND c.Estado = 'Abierta'
) c
WHERE s.Activo = 1
ORDER BY s.Nombre;", connection);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Read first because both the Estado text and EstadoColor are derived from these two
            // counts.
            var alertasStock = reader.GetInt32(5);
            var cajasAbiertas = reader.GetInt32(6);

            // Stock alerts take precedence: any alert gives "Revisar stock" even if registers are
            // open. Otherwise an open register gives "Operando", and neither gives "Estable".
            sucursales.Add(new BranchDashboardModel
            {
                SucursalId = reader.GetInt32(0),
                Sucursal = reader.GetString(1),
                VentasHoy = reader.GetDecimal(2),
                VentasSemana = reader.GetDecimal(3),
                Inventario = reader.GetDecimal(4),
                AlertasStock = alertasStock,
                CajasAbiertas = cajasAbiertas,
                Estado = alertasStock > 0 ? "Revisar stock" : cajasAbiertas > 0 ? "Operando" : "Estable",
                EstadoColor = alertasStock > 0 ? "#F59E0B" : cajasAbiertas > 0 ? "#22C55E" : "#38BDF8"
            });
        }

        return sucursales;
    }

    /// <summary>
    /// Returns up to seven products ranked by quantity sold, best sellers first or, with
    /// soloMasVendidos false, worst sellers first. Ties are broken by name. Only products with at
    /// least one sale in the window can appear.
    /// </summary>
    public List<ProductSalesStatModel> ObtenerProductosVendidos(bool soloMasVendidos = true, int? sucursalId = null, bool soloHoy = false)
    {
        var productos = new List<ProductSalesStatModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // The sort direction and the date lower bound are spliced into the SQL text; each is one
        // of two fixed literals chosen by a bool. The branch is still passed as a parameter.
        var direction = soloMasVendidos ? "DESC" : "ASC";
        // soloHoy starts the window at midnight today. Otherwise it starts 30 days before the
        // current time, including the time of day.
        var query = @"SELECT TOP 7 p.Nombre, SUM(vd.Cantidad) Cantidad, SUM(vd.TotalLinea) Ingreso
FROM VentaDetalles vd
INNER JOIN Ventas v ON v.VentaId = vd.VentaId
INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
WHERE v.Estado <> 'Anulada'
  AND v.Fecha >= " + (soloHoy ? "CAST(GETDATE() AS date)" : "DATEADD(day, -30, GETDATE())") + @"
  AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId)
GROUP BY p.ProductoId, p.Nombre
ORDER BY SUM(vd.Cantidad) " + direction + ", p.Nombre;";

        using var command = CrearComando(connection, query, sucursalId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            productos.Add(new ProductSalesStatModel
            {
                Producto = reader.GetString(0),
                Cantidad = reader.GetDecimal(1),
                Ingreso = reader.GetDecimal(2)
            });
        }

        // The empty-list guard only avoids calling Max on an empty sequence; there are no rows to
        // scale in that case.
        var max = productos.Count == 0 ? 1 : productos.Max(x => x.Cantidad);

        foreach (var producto in productos)
        {
            // Bars are scaled against the largest quantity up to 420 units, with a floor of 12 so
            // small values stay visible. For example, max 50 and quantity 5 give 42, while
            // quantity 1 gives 8.4, which is raised to 12.
            producto.BarWidth = Math.Max(12, (double)(producto.Cantidad / max) * 420);
        }

        return productos;
    }

    /// <summary>
    /// Ranks active products for restocking and attaches advice. The SQL only orders and limits the
    /// rows to seven; the labels and suggested quantities are computed per row in C#.
    /// </summary>
    public List<PurchaseRecommendationModel> ObtenerRecomendacionesCompra(int? sucursalId = null)
    {
        var recomendaciones = new List<PurchaseRecommendationModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // Without a branch, stock is summed across branches and the largest Minimo of any branch
        // is used. Products with no inventory or no recent sales still appear, with zeros.
        using var command = CrearComando(connection, @"WITH Ventas30 AS (
    SELECT vd.ProductoId, SUM(vd.Cantidad) Venta30Dias
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    WHERE v.Estado <> 'Anulada'
      AND v.Fecha >= DATEADD(day, -30, GETDATE())
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId)
    GROUP BY vd.ProductoId
),
Stock AS (
    SELECT ProductoId, SUM(Existencia) StockActual, MAX(Minimo) Minimo
    FROM Inventario
    WHERE (@SucursalId IS NULL OR SucursalId = @SucursalId)
    GROUP BY ProductoId
)
SELECT TOP 7
    p.Nombre,
    ISNULL(s.StockActual, 0) StockActual,
    ISNULL(v.Venta30Dias, 0) Venta30Dias,
    ISNULL(s.Minimo, 0) Minimo
FROM Productos p
LEFT JOIN Stock s ON s.ProductoId = p.ProductoId
LEFT JOIN Ventas30 v ON v.ProductoId = p.ProductoId
WHERE p.Activo = 1
ORDER BY
    CASE
        WHEN ISNULL(v.Venta30Dias, 0) > 0 AND ISNULL(s.StockActual, 0) <= ISNULL(s.Minimo, 0) THEN 0
        WHEN ISNULL(v.Venta30Dias, 0) > ISNULL(s.StockActual, 0) THEN 1
        WHEN ISNULL(v.Venta30Dias, 0) > 0 THEN 2
        ELSE 3
    END,
    ISNULL(v.Venta30Dias, 0) DESC,
    p.Nombre;", sucursalId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var stockActual = reader.GetDecimal(1);
            var venta30Dias = reader.GetDecimal(2);
            var minimo = reader.GetDecimal(3);
            // Worked example: 60 sold in 30 days gives 2 per day. Stock 10 gives 5 days of cover.
            // The 45-day target is 90, so the suggestion is ceil(max(minimum, 90) - 10) = 80.
            var ventaDiaria = venta30Dias / 30m;
            // With no daily sales, cover is set to 0 rather than dividing by zero. Such a product
            // reaches the second branch below only if its minimum exceeds its stock.
            var coberturaDias = ventaDiaria <= 0 ? 0 : stockActual / ventaDiaria;
            var objetivo = ventaDiaria * 45m;
            // The outer Max clamps to zero when stock already exceeds both the minimum and the
            // target, and Ceiling rounds partial units up.
            var compraSugerida = Math.Max(0, Math.Ceiling(Math.Max(minimo, objetivo) - stockActual));

            string recomendacion;
            string badgeColor;
            string motivo;

            // Checked in order, so the first matching rule wins. In the example above, stock 10 is
            // above a minimum of 5, so the product is not urgent; with a suggestion of 80 and 5
            // days of cover, it falls into "Comprar pronto".
            if (venta30Dias > 0 && stockActual <= minimo)
            {
                recomendacion = "Comprar urgente";
                badgeColor = "#EF4444";
                motivo = "Stock en o por debajo del minimo.";
            }
            else if (compraSugerida > 0 && coberturaDias <= 30)
            {
                recomendacion = "Comprar pronto";
                badgeColor = "#F59E0B";
                motivo = "La venta reciente puede agotar el stock antes de 30 dias.";
            }
            else if (venta30Dias > 0 && coberturaDias <= 45)
            {
                recomendacion = "Mantener";
                badgeColor = "#22C55E";
                motivo = "Stock aceptable, pero conviene vigilar la rotacion.";
            }
            else
            {
                recomendacion = "Baja rotacion";
                badgeColor = "#64748B";
                motivo = "Sin ventas recientes suficientes para recomendar compra.";
            }

            recomendaciones.Add(new PurchaseRecommendationModel
            {
                Producto = reader.GetString(0),
                StockActual = stockActual,
                Venta30Dias = venta30Dias,
                CompraSugerida = compraSugerida,
                CoberturaDias = Math.Round(coberturaDias, 1),
                Recomendacion = recomendacion,
                Motivo = motivo,
                BadgeColor = badgeColor
            });
        }

        return recomendaciones;
    }

    /// <summary>
    /// Lists up to six active products that are in stock but sold nothing in the last 30 days,
    /// largest stock first. Sales are searched across all time, so the last sale date can be older
    /// than 30 days or missing.
    /// </summary>
    public List<DormantProductModel> ObtenerProductosDormidos(int? sucursalId = null)
    {
        var productos = new List<DormantProductModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using var command = CrearComando(connection, @"WITH Stock AS (
    SELECT ProductoId, SUM(Existencia) StockActual
    FROM Inventario
    WHERE (@SucursalId IS NULL OR SucursalId = @SucursalId)
    GROUP BY ProductoId
),
VentasProducto AS (
    SELECT
        vd.ProductoId,
        MAX(v.Fecha) UltimaVenta,
        SUM(CASE WHEN v.Fecha >= DATEADD(day, -30, GETDATE()) THEN vd.Cantidad ELSE 0 END) Venta30Dias
    FROM VentaDetalles vd
    INNER JOIN Ventas v ON v.VentaId = vd.VentaId
    WHERE v.Estado <> 'Anulada'
      AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId)
    GROUP BY vd.ProductoId
)
SELECT TOP 6
    p.Nombre,
    ISNULL(s.StockActual, 0) StockActual,
    vp.UltimaVenta,
    ISNULL(vp.Venta30Dias, 0) Venta30Dias
FROM Productos p
LEFT JOIN Stock s ON s.ProductoId = p.ProductoId
LEFT JOIN VentasProducto vp ON vp.ProductoId = p.ProductoId
WHERE p.Activo = 1
  AND ISNULL(s.StockActual, 0) > 0
  AND ISNULL(vp.Venta30Dias, 0) = 0
ORDER BY ISNULL(s.StockActual, 0) DESC, p.Nombre;", sucursalId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // A NULL last sale means the product never appears in a non-cancelled sale, within the
            // chosen branch when one is given.
            var ultimaVenta = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2);
            var ultimaVentaTexto = ultimaVenta.HasValue
                ? ultimaVenta.Value.ToString("dd/MM/yyyy")
                : "Sin ventas";
            // Idle days are counted between local calendar dates. Math.Max keeps a sale dated in
            // the future from showing a negative count.
            var estadoTexto = ultimaVenta.HasValue
                ? $"{Math.Max(0, (DateTime.Today - ultimaVenta.Value.Date).Days)} dias"
                : "Nunca vendido";

            productos.Add(new DormantProductModel
            {
                Producto = reader.GetString(0),
                StockActual = reader.GetDecimal(1),
                UltimaVentaTexto = ultimaVentaTexto,
                EstadoTexto = estadoTexto
            });
        }

        return productos;
    }

    /// <summary>
    /// Always returns exactly 30 points, ending today. Days with no sales are filled with 0 so the
    /// chart has no gaps.
    /// </summary>
    public List<SalesTrendPointModel> ObtenerTendenciaVentas30Dias(int? sucursalId = null)
    {
        var ventasPorDia = new Dictionary<DateTime, decimal>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // The SQL window starts 29 days before today's date, matching the 30 local days built
        // below. Grouping by DATE gives at most one row per day.
        using (var command = CrearComando(connection, @"SELECT CAST(v.Fecha AS DATE) Dia, ISNULL(SUM(v.Total), 0) Total
FROM Ventas v
WHERE v.Estado <> 'Anulada'
  AND v.Fecha >= DATEADD(day, -29, CAST(GETDATE() AS DATE))
  AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId)
GROUP BY CAST(v.Fecha AS DATE)
ORDER BY Dia;", sucursalId))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Keys are stored as dates only, so the later lookups by midnight DateTime values
                // match.
                ventasPorDia[reader.GetDateTime(0).Date] = reader.GetDecimal(1);
            }
        }

        var trend = new List<SalesTrendPointModel>();
        var start = DateTime.Today.AddDays(-29);

        for (var i = 0; i < 30; i++)
        {
            var dia = start.AddDays(i);
            // A missed lookup leaves total at decimal's default of 0.
            ventasPorDia.TryGetValue(dia, out var total);
            trend.Add(new SalesTrendPointModel
            {
                Dia = dia.ToString("dd"),
                Total = total
            });
        }

        // The divisor is at least 1, so a month with no sales gives bars of height 0 before the
        // floor is applied, not a divide-by-zero.
        var maxTotal = trend.Count == 0 ? 1 : Math.Max(1, trend.Max(x => x.Total));

        foreach (var punto in trend)
        {
            // Heights scale to 120 against the busiest day, with a minimum of 8. For example, a
            // day at half the maximum gets 60.
            punto.BarHeight = Math.Max(8, (double)(punto.Total / maxTotal) * 120);
        }

        return trend;
    }

    /// <summary>
    /// Returns the top five categories by quantity sold in the last 30 days. Products without a
    /// category are grouped under 'Sin categoria'.
    /// </summary>
    public List<CategoryRotationModel> ObtenerRotacionCategorias(int? sucursalId = null)
    {
        var categorias = new List<CategoryRotationModel>();
        var colores = new[] { "#38BDF8", "#22C55E", "#F59E0B", "#A855F7", "#EF4444" };

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using var command = CrearComando(connection, @"SELECT TOP 5
    ISNULL(c.Nombre, 'Sin categoria') Categoria,
    SUM(vd.Cantidad) Cantidad
FROM VentaDetalles vd
INNER JOIN Ventas v ON v.VentaId = vd.VentaId
INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
LEFT JOIN Categorias c ON c.CategoriaId = p.CategoriaId
WHERE v.Estado <> 'Anulada'
  AND v.Fecha >= DATEADD(day, -30, GETDATE())
  AND (@SucursalId IS NULL OR v.SucursalId = @SucursalId)
GROUP BY ISNULL(c.Nombre, 'Sin categoria')
ORDER BY SUM(vd.Cantidad) DESC;", sucursalId);

        using var reader = command.ExecuteReader();
        var index = 0;

        while (reader.Read())
        {
            categorias.Add(new CategoryRotationModel
            {
                Categoria = reader.GetString(0),
                Cantidad = reader.GetDecimal(1),
                Color = colores[index % colores.Length]
            });
            index++;
        }

        // Percentages are shares of the top five only, not of all sales. For example, quantities
        // 30 and 20 give 60.0 and 40.0.
        var total = categorias.Sum(x => x.Cantidad);

        foreach (var categoria in categorias)
        {
            categoria.Porcentaje = total <= 0 ? 0 : Math.Round((double)(categoria.Cantidad / total) * 100, 1);
        }

        return categorias;
    }

    /// <summary>
    /// Returns up to eight active unread alerts across all branches: critical first, then
    /// 'Advertencia', then all others, newest first within each level.
    /// </summary>
    public List<DashboardExecutiveAlertModel> ObtenerAlertasEjecutivas()
    {
        var alertas = new List<DashboardExecutiveAlertModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using var command = new SqlCommand(@"SELECT TOP 8
    Nivel,
    TipoAlerta,
    Titulo,
    Mensaje,
    FechaCreacion
FROM Alertas
WHERE Activa = 1
  AND Leida = 0
ORDER BY
    CASE
        WHEN Nivel IN ('Crítico', 'Critico') THEN 0
        WHEN Nivel = 'Advertencia' THEN 1
        ELSE 2
    END,
    FechaCreacion DESC;", connection);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            alertas.Add(new DashboardExecutiveAlertModel
            {
                Nivel = reader.GetString(0),
                TipoAlerta = reader.GetString(1),
                Titulo = reader.GetString(2),
                Mensaje = reader.GetString(3),
                FechaCreacion = reader.GetDateTime(4)
            });
        }

        return alertas;
    }

    /// <summary>
    /// Status precedence: any critical alert or overdue receivable or payable gives "Critico".
    /// Otherwise, stock alerts or no open register at all give "Revisar". Only when neither applies
    /// is it "Estable".
    /// </summary>
    private static void AplicarEstadoGerencial(DashboardResumenModel resumen)
    {
        if (resumen.AlertasCriticas > 0 || resumen.CuentasPorCobrarVencidas > 0 || resumen.CuentasPorPagarVencidas > 0)
        {
            resumen.EstadoGerencial = "Critico";
            resumen.EstadoGerencialColor = "#EF4444";
            return;
        }

        if (resumen.AlertasInventario > 0 || resumen.CajasAbiertas == 0)
        {
            resumen.EstadoGerencial = "Revisar";
            resumen.EstadoGerencialColor = "#F59E0B";
            return;
        }

        resumen.EstadoGerencial = "Estable";
        resumen.EstadoGerencialColor = "#22C55E";
    }

    /// <summary>
    /// Runs a single-value query and returns 0 when there is no row (null) or when the value is SQL
    /// NULL. Otherwise it converts numeric results of any SQL type to decimal.
    /// </summary>
    private decimal ObtenerDecimal(SqlConnection connection, string query, int? sucursalId = null)
    {
        using var command = CrearComando(connection, query, sucursalId);
        var result = command.ExecuteScalar();

        return result == null || result == DBNull.Value
            ? 0
            : Convert.ToDecimal(result);
    }

    /// <summary>
    /// Same null and DBNull handling as ObtenerDecimal, converting the first column of the first
    /// row to int.
    /// </summary>
    private int ObtenerEntero(SqlConnection connection, string query, int? sucursalId = null)
    {
        using var command = CrearComando(connection, query, sucursalId);
        var result = command.ExecuteScalar();

        return result == null || result == DBNull.Value
            ? 0
            : Convert.ToInt32(result);
    }

    private static SqlCommand CrearComando(SqlConnection connection, string query, int? sucursalId)
    {
        var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@SucursalId", sucursalId.HasValue ? sucursalId.Value : DBNull.Value);
        return command;
    }
}
