/*
 * Builds a financial period-close report from SQL Server: a summary of totals and counts, and a
 * list of issues to review before closing. Each public method opens its own connection and passes
 * it to private helpers that run one query after another on it. Before any query, the schema of
 * the expired-inventory action tables is checked, and a maintenance exception is thrown if it is
 * outdated. Period filters compare whole days on both ends, and each issue query returns at most
 * 100 rows.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class FinancialClosingService
{
    /// <summary>
    /// Supplies the connection string. Each public call opens and disposes a fresh connection, so
    /// no connection is held between calls.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// The connection is disposed when this method returns, after every query in the summary has
    /// run.
    /// </summary>
    public FinancialClosingSummaryModel ObtenerResumen(DateTime desde, DateTime hasta)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        return ObtenerResumenEnConexion(connection, desde, hasta);
    }

    /// <summary>
    /// The schema check runs here and again inside ObtenerIncidenciasEnConexion, so it runs twice
    /// per summary. The nine values are computed one after another in initializer order on the same
    /// connection.
    /// </summary>
    private static FinancialClosingSummaryModel ObtenerResumenEnConexion(SqlConnection connection, DateTime desde, DateTime hasta)
    {
        AsegurarInventarioVencidoAcciones(connection);
        return new FinancialClosingSummaryModel
        {
            TotalCxC = ObtenerDecimal(connection, @"SELECT ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorCobrar
WHERE Estado NOT IN ('Pagada', 'Anulada');"),

            TotalCxP = ObtenerDecimal(connection, @"SELECT ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorPagar
WHERE Estado NOT IN ('Pagada', 'Anulada');"),

            CobradoHoy = ObtenerDecimal(connection, @"SELECT ISNULL(SUM(Monto), 0)
FROM AbonosCuentasPorCobrar
WHERE CAST(Fecha AS date) BETWEEN @Desde AND @Hasta;", desde, hasta),

            PagadoHoy = ObtenerDecimal(connection, @"SELECT ISNULL(SUM(Monto), 0)
FROM PagosCuentasPorPagar
WHERE CAST(Fecha AS date) BETWEEN @Desde AND @Hasta;", desde, hasta),

            MermasPeriodo = ObtenerDecimal(connection, @"SELECT ISNULL(SUM(CostoEstimado), 0)
FROM InventarioVencidoAcciones
WHERE TipoAccion = 'Merma'
  AND CAST(Fecha AS date) BETWEEN @Desde AND @Hasta;", desde, hasta),

            DevolucionesProveedorPendientes = ObtenerDecimal(connection, @"SELECT ISNULL(SUM(CostoEstimado), 0)
FROM InventarioVencidoAcciones a
WHERE a.TipoAccion = 'Devolución proveedor'
  AND a.Estado = 'Pendiente proveedor'
  AND NOT EXISTS(SELECT 1 FROM dbo.ExpiredInventoryActionEvents e WHERE e.AccionId=a.AccionId);"),

            CuentasCobrarVencidas = ObtenerEntero(connection, @"SELECT COUNT(*)
FROM CuentasPorCobrar
WHERE Estado NOT IN ('Pagada', 'Anulada')
  AND FechaVencimiento < CAST(GETDATE() AS date);"),

            CuentasPagarVencidas = ObtenerEntero(connection, @"SELECT COUNT(*)
FROM CuentasPorPagar
WHERE Estado NOT IN ('Pagada', 'Anulada')
  AND FechaVencimiento < CAST(GETDATE() AS date);"),

            Incidencias = ObtenerIncidenciasEnConexion(connection, desde, hasta).Count
        };
    }

    /// <summary>
    /// Returns the same issue list whose size the summary reports, on a connection of its own.
    /// </summary>
    public List<FinancialClosingIssueModel> ObtenerIncidencias(DateTime desde, DateTime hasta)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        return ObtenerIncidenciasEnConexion(connection, desde, hasta);
    }

    /// <summary>
    /// Runs the six issue queries in sequence on one connection. Each helper disposes its reader
    /// before it returns, so the next command starts with no open reader.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerIncidenciasEnConexion(SqlConnection connection, DateTime desde, DateTime hasta)
    {
        AsegurarInventarioVencidoAcciones(connection);
        var lista = new List<FinancialClosingIssueModel>();
        lista.AddRange(ObtenerCxCVencidas(connection));
        lista.AddRange(ObtenerCxPVencidas(connection));
        lista.AddRange(ObtenerVentasCreditoSinCxC(connection, desde, hasta));
        lista.AddRange(ObtenerComprasCreditoSinCxP(connection, desde, hasta));
        lista.AddRange(ObtenerDevolucionesPendientes(connection));
        lista.AddRange(ObtenerMermas(connection, desde, hasta));

        // Areas sort descending by name, so "Ventas" rows come before "Compras" rows. Within an
        // area, rows sort ascending by Tipo.
        return lista
            .OrderByDescending(x => x.Area)
            .ThenBy(x => x.Tipo)
            .ToList();
    }

    /// <summary>
    /// Lists up to the 100 oldest overdue receivables, oldest due date first. The INNER JOIN drops
    /// any receivable whose ClienteId matches no client.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerCxCVencidas(SqlConnection connection)
    {
        var lista = new List<FinancialClosingIssueModel>();
        const string sql = @"SELECT TOP 100
    cc.CuentaCobrarId,
    ISNULL(c.Nombre, 'Cliente'),
    cc.MontoPendiente,
    cc.Estado,
    cc.FechaVencimiento
FROM CuentasPorCobrar cc
INNER JOIN Clientes c ON c.ClienteId = cc.ClienteId
WHERE cc.Estado NOT IN ('Pagada', 'Anulada')
  AND cc.FechaVencimiento < CAST(GETDATE() AS date)
ORDER BY cc.FechaVencimiento ASC;";

        using var cmd = new SqlCommand(sql, connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // The reader reads columns by position, so the order in the SELECT must stay in step
            // with these ordinals. Detail shows the due date as day/month/year.
            lista.Add(new FinancialClosingIssueModel
            {
                Area = "CxC",
                Tipo = "Cuenta vencida",
                Documento = reader.GetInt64(0).ToString(),
                Entidad = reader.GetString(1),
                Monto = reader.GetDecimal(2),
                Estado = reader.GetString(3),
                Detalle = $"Venció el {reader.GetDateTime(4):dd/MM/yyyy}."
            });
        }

        return lista;
    }

    /// <summary>
    /// Mirrors ObtenerCxCVencidas for payables and suppliers, with the same 100-row cap and
    /// oldest-first order.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerCxPVencidas(SqlConnection connection)
    {
        var lista = new List<FinancialClosingIssueModel>();
        const string sql = @"SELECT TOP 100
    cp.CuentaPagarId,
    ISNULL(p.Nombre, 'Proveedor'),
    cp.MontoPendiente,
    cp.Estado,
    cp.FechaVencimiento
FROM CuentasPorPagar cp
INNER JOIN Proveedores p ON p.ProveedorId = cp.ProveedorId
WHERE cp.Estado NOT IN ('Pagada', 'Anulada')
  AND cp.FechaVencimiento < CAST(GETDATE() AS date)
ORDER BY cp.FechaVencimiento ASC;";

        using var cmd = new SqlCommand(sql, connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new FinancialClosingIssueModel
            {
                Area = "CxP",
                Tipo = "Cuenta vencida",
                Documento = reader.GetInt64(0).ToString(),
                Entidad = reader.GetString(1),
                Monto = reader.GetDecimal(2),
                Estado = reader.GetString(3),
                Detalle = $"Venció el {reader.GetDateTime(4):dd/MM/yyyy}."
            });
        }

        return lista;
    }

    /// <summary>
    /// Finds credit sales in the period that have no receivable. The LEFT JOIN keeps sales without
    /// a match, and "cc.CuentaCobrarId IS NULL" keeps only those. A null TipoVenta becomes '' and
    /// so never matches.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerVentasCreditoSinCxC(SqlConnection connection, DateTime desde, DateTime hasta)
    {
        var lista = new List<FinancialClosingIssueModel>();
        const string sql = @"SELECT TOP 100
    v.VentaId,
    ISNULL(c.Nombre, 'Cliente'),
    v.Total,
    v.Estado
FROM Ventas v
LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
LEFT JOIN CuentasPorCobrar cc ON cc.VentaId = v.VentaId
WHERE v.Estado <> 'Anulada'
  AND ISNULL(v.TipoVenta, '') LIKE '%Credito%'
  AND cc.CuentaCobrarId IS NULL
  AND CAST(v.Fecha AS date) BETWEEN @Desde AND @Hasta
ORDER BY v.VentaId DESC;";

        // The command is disposed at the end of this method, together with its parameters.
        using var cmd = CrearCommandPeriodo(sql, connection, desde, hasta);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new FinancialClosingIssueModel
            {
                Area = "Ventas",
                Tipo = "Venta crédito sin CxC",
                Documento = reader.GetInt64(0).ToString(),
                Entidad = reader.GetString(1),
                Monto = reader.GetDecimal(2),
                Estado = reader.GetString(3),
                Detalle = "Debe generar cuenta por cobrar o revisar el flujo de venta crédito."
            });
        }

        return lista;
    }

    /// <summary>
    /// Same pattern as the sales check, applied to credit purchases with no payable. Newest
    /// CompraId comes first.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerComprasCreditoSinCxP(SqlConnection connection, DateTime desde, DateTime hasta)
    {
        var lista = new List<FinancialClosingIssueModel>();
        const string sql = @"SELECT TOP 100
    co.CompraId,
    ISNULL(p.Nombre, 'Proveedor'),
    co.Total,
    co.Estado
FROM Compras co
LEFT JOIN Proveedores p ON p.ProveedorId = co.ProveedorId
LEFT JOIN CuentasPorPagar cp ON cp.CompraId = co.CompraId
WHERE co.Estado <> 'Anulada'
  AND ISNULL(co.TipoCompra, '') LIKE '%Credito%'
  AND cp.CuentaPagarId IS NULL
  AND CAST(co.Fecha AS date) BETWEEN @Desde AND @Hasta
ORDER BY co.CompraId DESC;";

        using var cmd = CrearCommandPeriodo(sql, connection, desde, hasta);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new FinancialClosingIssueModel
            {
                Area = "Compras",
                Tipo = "Compra crédito sin CxP",
                Documento = reader.GetInt64(0).ToString(),
                Entidad = reader.GetString(1),
                Monto = reader.GetDecimal(2),
                Estado = reader.GetString(3),
                Detalle = "Debe generar cuenta por pagar o revisar el flujo de compra crédito."
            });
        }

        return lista;
    }

    /// <summary>
    /// The id and name columns are chosen at runtime from the first candidate found in the table.
    /// For example, if AccionId exists it is used even when ProductoId also exists.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerDevolucionesPendientes(SqlConnection connection)
    {
        var id = ObtenerPrimeraColumnaExistente(connection, "InventarioVencidoAcciones", "AccionId", "InventarioVencidoAccionId", "ProductoId");
        var nombre = ObtenerPrimeraColumnaExistente(connection, "InventarioVencidoAcciones", "ProductoNombre", "Producto");
        // Column names are bracketed by Identificador before going into the SQL text. The other
        // columns and the NOT EXISTS filter use fixed names that the schema check has already
        // confirmed.
        var sql = $@"SELECT TOP 100
    {Identificador(id)},
    {Identificador(nombre)},
    CostoEstimado,
    Estado,
    Motivo
FROM InventarioVencidoAcciones a
WHERE TipoAccion = 'Devolución proveedor'
  AND Estado = 'Pendiente proveedor'
  AND NOT EXISTS(SELECT 1 FROM dbo.ExpiredInventoryActionEvents e WHERE e.AccionId=a.AccionId)
ORDER BY Fecha DESC;";
        var lista = new List<FinancialClosingIssueModel>();
        using var cmd = new SqlCommand(sql, connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Motivo is read with GetString, so a row whose Motivo is NULL makes the read throw.
            lista.Add(new FinancialClosingIssueModel
            {
                Area = "Inventario",
                Tipo = "Devolución pendiente",
                Documento = reader.GetInt64(0).ToString(),
                Entidad = reader.GetString(1),
                Monto = reader.GetDecimal(2),
                Estado = reader.GetString(3),
                Detalle = reader.GetString(4)
            });
        }

        return lista;
    }

    /// <summary>
    /// Lists up to 100 shrinkage actions in the period, newest first. It picks its id and name
    /// columns the same way as ObtenerDevolucionesPendientes.
    /// </summary>
    private static List<FinancialClosingIssueModel> ObtenerMermas(SqlConnection connection, DateTime desde, DateTime hasta)
    {
        var id = ObtenerPrimeraColumnaExistente(connection, "InventarioVencidoAcciones", "AccionId", "InventarioVencidoAccionId", "ProductoId");
        var nombre = ObtenerPrimeraColumnaExistente(connection, "InventarioVencidoAcciones", "ProductoNombre", "Producto");
        var sql = $@"SELECT TOP 100
    {Identificador(id)},
    {Identificador(nombre)},
    CostoEstimado,
    Estado,
    Motivo
FROM InventarioVencidoAcciones
WHERE TipoAccion = 'Merma'
  AND CAST(Fecha AS date) BETWEEN @Desde AND @Hasta
ORDER BY Fecha DESC;";
        var lista = new List<FinancialClosingIssueModel>();
        using var cmd = CrearCommandPeriodo(sql, connection, desde, hasta);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new FinancialClosingIssueModel
            {
                Area = "Inventario",
                Tipo = "Merma registrada",
                Documento = reader.GetInt64(0).ToString(),
                Entidad = reader.GetString(1),
                Monto = reader.GetDecimal(2),
                Estado = reader.GetString(3),
                Detalle = reader.GetString(4)
            });
        }

        return lista;
    }

    /// <summary>
    /// Both bounds are cut to midnight with .Date, and the SQL casts Fecha to date. BETWEEN is
    /// inclusive, so a range from day D to day D covers every row recorded on D.
    /// </summary>
    private static SqlCommand CrearCommandPeriodo(string sql, SqlConnection connection, DateTime desde, DateTime hasta)
    {
        var cmd = new SqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@Desde", desde.Date);
        cmd.Parameters.AddWithValue("@Hasta", hasta.Date);
        return cmd;
    }

    /// <summary>
    /// ExecuteScalar returns null when there are no rows and DBNull for a NULL value. Both cases
    /// map to 0.
    /// </summary>
    private static decimal ObtenerDecimal(SqlConnection connection, string sql)
    {
        using var cmd = new SqlCommand(sql, connection);
        var value = cmd.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
    }

    private static decimal ObtenerDecimal(SqlConnection connection, string sql, DateTime desde, DateTime hasta)
    {
        using var cmd = CrearCommandPeriodo(sql, connection, desde, hasta);
        var value = cmd.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
    }

    /// <summary>
    /// Used for COUNT(*) queries, which always return one non-null row. The null checks only matter
    /// for other SQL.
    /// </summary>
    private static int ObtenerEntero(SqlConnection connection, string sql)
    {
        using var cmd = new SqlCommand(sql, connection);
        var value = cmd.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Returns 1 only if both tables exist and every listed column is present. OBJECT_ID and
    /// COL_LENGTH return NULL for missing objects, which makes the CASE yield 0.
    /// </summary>
    private static void AsegurarInventarioVencidoAcciones(SqlConnection connection)
    {
        using var command = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID('dbo.InventarioVencidoAcciones','U') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','AccionId') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','ProductoNombre') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','CostoEstimado') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','Estado') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','Motivo') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','TipoAccion') IS NOT NULL
    AND COL_LENGTH('dbo.InventarioVencidoAcciones','Fecha') IS NOT NULL
    AND OBJECT_ID('dbo.ExpiredInventoryActionEvents','U') IS NOT NULL
    AND COL_LENGTH('dbo.ExpiredInventoryActionEvents','AccionId') IS NOT NULL
    THEN 1 ELSE 0 END;", connection);
        var status = Convert.ToInt32(command.ExecuteScalar());
        if (status != 1)
        {
            // The InvalidOperationException carries the message and travels as the inner exception
            // of the maintenance exception.
            throw new DatabaseMaintenanceRequiredException(new InvalidOperationException(
                "El cierre financiero requiere el esquema actualizado de inventario y sus decisiones."));
        }
    }

    /// <summary>
    /// Tries the candidates in the order given and returns the first one for which COL_LENGTH is
    /// not NULL. If none exist, or the table is missing, it throws.
    /// </summary>
    private static string ObtenerPrimeraColumnaExistente(SqlConnection connection, string tabla, params string[] columnas)
    {
        foreach (var columna in columnas)
        {
            // A new parameterized command is created and disposed for each candidate. Table and
            // column names are passed as values, not joined into the SQL.
            using var command = new SqlCommand("SELECT COL_LENGTH(@Tabla, @Columna);", connection);
            command.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            command.Parameters.AddWithValue("@Columna", columna);
            var length = command.ExecuteScalar();
            if (length != null && length != DBNull.Value)
            {
                return columna;
            }
        }

        throw new InvalidOperationException($"La tabla {tabla} no tiene ninguna de las columnas esperadas: {string.Join(", ", columnas)}.");
    }

    /// <summary>
    /// Wraps a name in square brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string Identificador(string value) =>
        "[" + value.Replace("]", "]]", StringComparison.Ordinal) + "]";
}
