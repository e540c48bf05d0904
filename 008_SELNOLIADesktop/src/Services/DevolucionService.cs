/*
 * Reads and records product returns against sales and purchases in a SQL Server database. The
 * query methods each open their own connection and map result rows into DevolucionModel or
 * DevolucionDetalleModel lists for display and for choosing quantities. RegistrarDevolucionCompra
 * checks the caller's lines, then uses one transaction to insert the return header and its lines,
 * lower stock with a Kardex entry per line, and either reduce the purchase's payable balance or
 * record cash coming into an open register. The static helpers all take the caller's connection
 * and transaction, so their work commits or rolls back together with the calling flow. Calling
 * RegistrarDevolucionVenta always throws.
 */
using Microsoft.Data.SqlClient;
using System.Data;

using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class DevolucionService
{
    /// <summary>
    /// Supplies the connection string; every public method opens and disposes its own connection
    /// rather than sharing one.
    /// </summary>
    private readonly DatabaseService _databaseService = new();
    /// <summary>
    /// Used only after a purchase return has committed, so the audit entry is not part of the
    /// return's transaction.
    /// </summary>
    private readonly AuditoriaService _auditoriaService = new(null, null);

    /// <summary>
    /// Set only after a successful commit in RegistrarDevolucionCompra; a failed registration
    /// leaves the previous value in place.
    /// </summary>
    public long UltimaDevolucionId { get; private set; }

    /// <summary>
    /// All filtering runs in SQL and results come back newest first. Estado is derived per row:
    /// 'Compensada' when a resolution linked to the return has a compensation, otherwise
    /// 'Registrada' if the Devoluciones table has no Estado column, otherwise the stored Estado,
    /// with 'Registrada' when it is NULL. ClienteProveedor takes the sale's customer name, then the
    /// purchase's supplier name, then a fixed placeholder.
    /// </summary>
    public List<DevolucionModel> ObtenerDevoluciones(
        string filtro = "",
        string tipo = "Todas",
        DateTime? desde = null,
        DateTime? hasta = null)
    {
        List<DevolucionModel> devoluciones = [];

        using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
        connection.Open();

        using SqlCommand command = new(@"SELECT
    d.DevolucionId,
    d.VentaId,
    d.CompraId,
    d.UsuarioId,
    d.TipoDevolucion,
    ISNULL(d.Motivo, ''),
    d.Total,
    d.Fecha,
    COALESCE(c.Nombre, p.Nombre, 'Sin cliente/proveedor') AS ClienteProveedor,
    CASE
        WHEN EXISTS(SELECT 1 FROM ReturnResolutions rz JOIN ReturnCompensations cp ON cp.RequestId=rz.RequestId WHERE rz.ReturnId=d.DevolucionId) THEN 'Compensada'
        WHEN COL_LENGTH('dbo.Devoluciones', 'Estado') IS NULL THEN 'Registrada'
        ELSE ISNULL(d.Estado, 'Registrada')
    END AS Estado
FROM Devoluciones d
LEFT JOIN Ventas v ON v.VentaId = d.VentaId
LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
LEFT JOIN Compras co ON co.CompraId = d.CompraId
LEFT JOIN Proveedores p ON p.ProveedorId = co.ProveedorId
WHERE
    (@Tipo = 'Todas' OR d.TipoDevolucion = @Tipo)
    AND (@Desde IS NULL OR d.Fecha >= @Desde)
    AND (@Hasta IS NULL OR d.Fecha < DATEADD(DAY, 1, @Hasta))
    AND
    (
        @Filtro = ''
        OR CAST(d.DevolucionId AS NVARCHAR(30)) LIKE @FiltroLike
        OR CAST(ISNULL(d.VentaId, d.CompraId) AS NVARCHAR(30)) LIKE @FiltroLike
        OR ISNULL(d.Motivo, '') LIKE @FiltroLike
        OR COALESCE(c.Nombre, p.Nombre, '') LIKE @FiltroLike
        OR d.TipoDevolucion LIKE @FiltroLike
    )
ORDER BY d.DevolucionId DESC;", connection);

        // The trimmed text feeds both parameters; an empty value makes the @Filtro = '' branch
        // true, so the text clause matches every row.
        string filtroLimpio = filtro.Trim();
        // The pattern match is exact and case-sensitive, so "venta" or any other value becomes
        // "Todas" and the type filter is switched off.
        string tipoFiltro = tipo is "Venta" or "Compra" ? tipo : "Todas";
        command.Parameters.AddWithValue("@Filtro", filtroLimpio);
        // Wrapping in % gives a contains match; for example "12" matches return ids 12, 112 and
        // 1203 as well as reasons or names containing "12".
        command.Parameters.AddWithValue("@FiltroLike", $"%{filtroLimpio}%");
        command.Parameters.AddWithValue("@Tipo", tipoFiltro);
        // Both dates are cut to midnight. With hasta at 15:30 on some day, the query keeps rows
        // before midnight of the following day, so the whole hasta day is included; a null bound
        // removes that side of the range.
        command.Parameters.AddWithValue("@Desde", desde.HasValue ? desde.Value.Date : DBNull.Value);
        command.Parameters.AddWithValue("@Hasta", hasta.HasValue ? hasta.Value.Date : DBNull.Value);

        using SqlDataReader reader = command.ExecuteReader();
        // Columns are read by position, so the SELECT order must match these ordinals. Motivo is
        // wrapped in ISNULL in the query, so GetString there cannot meet a NULL.
        while (reader.Read())
        {
            devoluciones.Add(new DevolucionModel
            {
                DevolucionId = reader.GetInt64(0),
                VentaId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                CompraId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                UsuarioId = reader.GetInt32(3),
                TipoDevolucion = reader.GetString(4),
                Motivo = reader.GetString(5),
                Total = reader.GetDecimal(6),
                Fecha = reader.GetDateTime(7),
                ClienteProveedor = reader.GetString(8),
                Estado = reader.GetString(9)
            });
        }

        return devoluciones;
    }

    /// <summary>
    /// Lists every line of a sale with how much of it earlier returns already took. Only returns
    /// that are not 'Anulada' and have no compensation linked through ReturnResolutions count
    /// toward CantidadDevueltaAnterior. Discount and tax are stored per line, so the query divides
    /// them by the sold quantity; for example Cantidad 4 with Descuento 10 gives 2.5 per unit, and
    /// a zero quantity gives 0 instead of a division error.
    /// </summary>
    public List<DevolucionDetalleModel> ObtenerLineasDisponiblesVenta(long ventaId)
    {
        List<DevolucionDetalleModel> lineas = [];

        using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
        connection.Open();

        using SqlCommand command = new(@"SELECT
    vd.VentaDetalleId,
    vd.ProductoId,
    ISNULL(p.Nombre, CONCAT('Producto #', vd.ProductoId)) AS Producto,
    vd.Cantidad,
    ISNULL(dev.CantidadDevuelta, 0) AS CantidadDevueltaAnterior,
    vd.Precio,
    CASE WHEN vd.Cantidad = 0 THEN 0 ELSE vd.Descuento / vd.Cantidad END AS DescuentoUnitario,
    CASE WHEN vd.Cantidad = 0 THEN 0 ELSE vd.Impuesto / vd.Cantidad END AS ImpuestoUnitario
FROM VentaDetalles vd
LEFT JOIN Productos p ON p.ProductoId = vd.ProductoId
OUTER APPLY
(
    SELECT SUM(dd.Cantidad) AS CantidadDevuelta
    FROM DevolucionDetalles dd
    INNER JOIN Devoluciones d ON d.DevolucionId = dd.DevolucionId
    WHERE d.VentaId = vd.VentaId
      AND dd.VentaDetalleId = vd.VentaDetalleId
      AND ISNULL(d.Estado, 'Registrada') <> 'Anulada'
      AND NOT EXISTS(SELECT 1 FROM ReturnResolutions rz JOIN ReturnCompensations cp ON cp.RequestId=rz.RequestId WHERE rz.ReturnId=d.DevolucionId)
) dev
WHERE vd.VentaId = @VentaId
ORDER BY vd.VentaDetalleId;", connection);

        command.Parameters.AddWithValue("@VentaId", ventaId);

        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Only VentaDetalleId is filled here; CompraDetalleId keeps the model's default, which
            // InsertarDetalle does not read.
            lineas.Add(new DevolucionDetalleModel
            {
                VentaDetalleId = reader.GetInt64(0),
                ProductoId = reader.GetInt32(1),
                Producto = reader.GetString(2),
                CantidadVendida = reader.GetDecimal(3),
                CantidadDevueltaAnterior = reader.GetDecimal(4),
                PrecioUnitario = reader.GetDecimal(5),
                DescuentoUnitario = reader.GetDecimal(6),
                ImpuestoUnitario = reader.GetDecimal(7)
            });
        }

        return lineas;
    }

    /// <summary>
    /// Reads the stored lines of one return. The stored Descuento and Impuesto are line totals, so
    /// they are divided back into per-unit values, reversing the multiplication done in
    /// InsertarDetalle and InsertarDetalleCompra; for example Impuesto 6 over 3 units gives 2.
    /// </summary>
    public List<DevolucionDetalleModel> ObtenerDetalleDevolucion(long devolucionId)
    {
        List<DevolucionDetalleModel> lineas = [];

        using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
        connection.Open();

        using SqlCommand command = new(@"SELECT
    DevolucionDetalleId,
    DevolucionId,
    ISNULL(VentaDetalleId, 0),
    ProductoId,
    ISNULL(ProductoNombre, CONCAT('Producto #', ProductoId)) AS Producto,
    Cantidad,
    PrecioUnitario,
    Descuento,
    Impuesto,
    Total
FROM DevolucionDetalles
WHERE DevolucionId = @DevolucionId
ORDER BY DevolucionDetalleId;", connection);

        command.Parameters.AddWithValue("@DevolucionId", devolucionId);

        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The returned quantity is used as both CantidadVendida and CantidadDevuelta, and
            // guards the divisions below; a zero quantity yields zero per-unit amounts.
            decimal cantidad = reader.GetDecimal(5);

            // Purchase lines have a NULL VentaDetalleId, which the query turns into 0;
            // CompraDetalleId is always set to null here even for purchase returns.
            lineas.Add(new DevolucionDetalleModel
            {
                DevolucionDetalleId = reader.GetInt64(0),
                DevolucionId = reader.GetInt64(1),
                VentaDetalleId = reader.GetInt64(2),
                CompraDetalleId = null,
                ProductoId = reader.GetInt32(3),
                Producto = reader.GetString(4),
                CantidadVendida = cantidad,
                CantidadDevuelta = cantidad,
                PrecioUnitario = reader.GetDecimal(6),
                DescuentoUnitario = cantidad == 0 ? 0 : reader.GetDecimal(7) / cantidad,
                ImpuestoUnitario = cantidad == 0 ? 0 : reader.GetDecimal(8) / cantidad
            });
        }

        return lineas;
    }

    /// <summary>
    /// Lists every line of a purchase with the quantity already returned and the current stock at
    /// the purchase's own branch. Unlike the sale query, earlier returns count unless 'Anulada',
    /// with no check for compensations. The line cost is used as the unit price and there is no
    /// discount column. A missing Inventario row reports 0 stock.
    /// </summary>
    public List<DevolucionDetalleModel> ObtenerLineasDisponiblesCompra(long compraId)
    {
        List<DevolucionDetalleModel> lineas = [];

        using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
        connection.Open();

        using SqlCommand command = new(@"SELECT
    cd.CompraDetalleId,
    cd.ProductoId,
    ISNULL(p.Nombre, CONCAT('Producto #', cd.ProductoId)) AS Producto,
    cd.Cantidad,
    ISNULL(dev.CantidadDevuelta, 0) AS CantidadDevueltaAnterior,
    cd.Costo,
    CASE WHEN cd.Cantidad = 0 THEN 0 ELSE cd.Impuesto / cd.Cantidad END AS ImpuestoUnitario,
    ISNULL(i.Existencia, 0) AS ExistenciaActual
FROM CompraDetalles cd
INNER JOIN Compras c ON c.CompraId = cd.CompraId
LEFT JOIN Productos p ON p.ProductoId = cd.ProductoId
LEFT JOIN Inventario i ON i.ProductoId = cd.ProductoId AND i.SucursalId = c.SucursalId
OUTER APPLY
(
    SELECT SUM(dd.Cantidad) AS CantidadDevuelta
    FROM DevolucionDetalles dd
    INNER JOIN Devoluciones d ON d.DevolucionId = dd.DevolucionId
    WHERE d.CompraId = cd.CompraId
      AND dd.CompraDetalleId = cd.CompraDetalleId
      AND ISNULL(d.Estado, 'Registrada') <> 'Anulada'
) dev
WHERE cd.CompraId = @CompraId
ORDER BY cd.CompraDetalleId;", connection);

        command.Parameters.AddWithValue("@CompraId", compraId);

        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // DescuentoUnitario is left at the model default here, and InsertarDetalleCompra
            // stores a fixed 0 discount regardless.
            lineas.Add(new DevolucionDetalleModel
            {
                CompraDetalleId = reader.GetInt64(0),
                ProductoId = reader.GetInt32(1),
                Producto = reader.GetString(2),
                CantidadVendida = reader.GetDecimal(3),
                CantidadDevueltaAnterior = reader.GetDecimal(4),
                PrecioUnitario = reader.GetDecimal(5),
                ImpuestoUnitario = reader.GetDecimal(6),
                CantidadDisponibleInventario = reader.GetDecimal(7)
            });
        }

        return lineas;
    }

    /// <summary>
    /// Validation against the caller's line data happens before any connection is opened;
    /// everything after BeginTransaction either commits as a unit or is rolled back. The order
    /// inside the transaction is: read the purchase, insert the header to obtain its id, then per
    /// line insert the detail and lower stock, then settle money by credit or cash.
    /// </summary>
    public long RegistrarDevolucionCompra(
        long compraId,
        int usuarioId,
        int sucursalId,
        string motivo,
        List<DevolucionDetalleModel> lineas)
    {
        // A blank or whitespace-only reason is rejected; the stored reason is the trimmed text.
        if (string.IsNullOrWhiteSpace(motivo))
        {
            throw new ArgumentException("Debe indicar el motivo de la devolución.");
        }

        // Lines with zero or negative quantities are dropped rather than rejected, so only
        // positive quantities are recorded.
        List<DevolucionDetalleModel> lineasAplicadas = lineas.Where(x => x.CantidadDevuelta > 0).ToList();

        if (lineasAplicadas.Count == 0)
        {
            throw new ArgumentException("Debe indicar al menos una cantidad a devolver.");
        }

        foreach (DevolucionDetalleModel linea in lineasAplicadas)
        {
            // CantidadDisponible comes from the model built when the lines were loaded; it is not
            // re-read inside the transaction, though stock itself is re-checked per line under a
            // lock.
            if (linea.CantidadDevuelta > linea.CantidadDisponible)
            {
                throw new ArgumentException($"La cantidad devuelta de {linea.Producto} supera la cantidad disponible para devolución.");
            }
        }

        using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
        connection.Open();
        using SqlTransaction transaction = connection.BeginTransaction();

        try
        {
            // A missing purchase throws here, inside the try, so the empty transaction is rolled
            // back.
            CompraResumen compra = ObtenerCompraResumen(connection, transaction, compraId);

            // The comparison ignores case, so "ANULADA" also blocks the return.
            if (compra.Estado.Equals("Anulada", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("No puede devolver una compra anulada.");
            }

            // Checked after the quantity filter because lines with positive quantities can still
            // add up to zero, for example when the cost is 0.
            decimal total = lineasAplicadas.Sum(x => x.TotalLinea);

            if (total <= 0)
            {
                throw new ArgumentException("El total de la devolución debe ser mayor que cero.");
            }

            // The header goes first because its generated id is needed by every detail row, the
            // Kardex reference and the cash movement reference.
            long devolucionId = InsertarDevolucionCompra(connection, transaction, compraId, usuarioId, motivo.Trim(), total);

            foreach (DevolucionDetalleModel linea in lineasAplicadas)
            {
                InsertarDetalleCompra(connection, transaction, devolucionId, linea);
                // Stock for each line is read with a lock and lowered right after its detail
                // insert; a shortage on any line throws and rolls back the header and every
                // earlier line.
                RestarInventarioPorDevolucionCompra(connection, transaction, linea, sucursalId, usuarioId, devolucionId);
            }

            // The purchase type comparison ignores case. Credit purchases only lower the payable
            // balance; every other type needs an open register for this user and branch, and the
            // absence of one aborts the whole return.
            if (compra.TipoCompra.Equals("Credito", StringComparison.OrdinalIgnoreCase))
            {
                AplicarCreditoCuentaPorPagar(connection, transaction, compraId, total);
            }
            else
            {
                RegistrarEntradaCajaPorDevolucionCompra(connection, transaction, usuarioId, sucursalId, compraId, devolucionId, total);
            }

            // The database work is committed before the id is stored and before the audit and POS
            // event calls, so those calls are not covered by the transaction.
            transaction.Commit();
            UltimaDevolucionId = devolucionId;
            _auditoriaService.Registrar(usuarioId, "Compras", "Devolver", $"Devolución #{devolucionId} registrada para compra #{compraId} por {FormatoMoneda(total)}.", devolucionId.ToString());
            // Sends the return to a POS event log with its type code, a title, the total and a
            // text holding the purchase id and trimmed reason.
            new SmartVideoPosService().RegisterPosEvent("DEVOLUCION_COMPRA", $"Devolución compra #{devolucionId}", total, $"Compra #{compraId}. Motivo: {motivo.Trim()}.");

            return devolucionId;
        }
        catch
        {
            // Undoes every insert and update made so far; the bare throw rethrows the original
            // exception with its stack trace.
            transaction.Rollback();
            throw;
        }
    }

    public long RegistrarDevolucionVenta(
        long ventaId,
        int usuarioId,
        int sucursalId,
        string motivo,
        List<DevolucionDetalleModel> lineas)
    {
        // Every call throws regardless of arguments; the message directs sale returns to a request
        // prepared in Ventas and confirmed from Caja.
        throw new InvalidOperationException("La devolucion directa fue retirada. Prepare una solicitud en Ventas y confirmela desde Caja.");
    }

    /// <summary>
    /// Inserts a sale return header with CompraId NULL, state 'Registrada' and the server's current
    /// time; OUTPUT INSERTED returns the new identity as the scalar result.
    /// </summary>
    private static long InsertarDevolucion(
        SqlConnection connection,
        SqlTransaction transaction,
        long ventaId,
        int usuarioId,
        string motivo,
        decimal total)
    {
        using SqlCommand command = new(@"INSERT INTO Devoluciones
    (VentaId, CompraId, UsuarioId, TipoDevolucion, Motivo, Total, Fecha, Estado)
OUTPUT INSERTED.DevolucionId
VALUES
    (@VentaId, NULL, @UsuarioId, 'Venta', @Motivo, @Total, SYSDATETIME(), 'Registrada');", connection, transaction);

        command.Parameters.AddWithValue("@VentaId", ventaId);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        command.Parameters.AddWithValue("@Motivo", motivo);
        command.Parameters.AddWithValue("@Total", total);

        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Mirror of InsertarDevolucion for purchases: VentaId is NULL, the type is 'Compra' and the
    /// new id comes back through OUTPUT INSERTED.
    /// </summary>
    private static long InsertarDevolucionCompra(
        SqlConnection connection,
        SqlTransaction transaction,
        long compraId,
        int usuarioId,
        string motivo,
        decimal total)
    {
        using SqlCommand command = new(@"INSERT INTO Devoluciones
    (VentaId, CompraId, UsuarioId, TipoDevolucion, Motivo, Total, Fecha, Estado)
OUTPUT INSERTED.DevolucionId
VALUES
    (NULL, @CompraId, @UsuarioId, 'Compra', @Motivo, @Total, SYSDATETIME(), 'Registrada');", connection, transaction);

        command.Parameters.AddWithValue("@CompraId", compraId);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        command.Parameters.AddWithValue("@Motivo", motivo);
        command.Parameters.AddWithValue("@Total", total);

        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Stores one sale return line. Discount and tax are saved as line totals, per-unit amount
    /// times returned quantity; for example 2.5 discount per unit with 2 returned stores 5.
    /// CompraDetalleId is not listed, so it is left to the table's default.
    /// </summary>
    private static void InsertarDetalle(
        SqlConnection connection,
        SqlTransaction transaction,
        long devolucionId,
        DevolucionDetalleModel linea)
    {
        using SqlCommand command = new(@"INSERT INTO DevolucionDetalles
    (DevolucionId, VentaDetalleId, ProductoId, ProductoNombre, Cantidad, PrecioUnitario, Descuento, Impuesto, Total)
VALUES
    (@DevolucionId, @VentaDetalleId, @ProductoId, @ProductoNombre, @Cantidad, @PrecioUnitario, @Descuento, @Impuesto, @Total);", connection, transaction);

        command.Parameters.AddWithValue("@DevolucionId", devolucionId);
        command.Parameters.AddWithValue("@VentaDetalleId", linea.VentaDetalleId);
        command.Parameters.AddWithValue("@ProductoId", linea.ProductoId);
        command.Parameters.AddWithValue("@ProductoNombre", linea.Producto);
        command.Parameters.AddWithValue("@Cantidad", linea.CantidadDevuelta);
        command.Parameters.AddWithValue("@PrecioUnitario", linea.PrecioUnitario);
        command.Parameters.AddWithValue("@Descuento", linea.DescuentoUnitario * linea.CantidadDevuelta);
        command.Parameters.AddWithValue("@Impuesto", linea.ImpuestoUnitario * linea.CantidadDevuelta);
        command.Parameters.AddWithValue("@Total", linea.TotalLinea);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores one purchase return line with VentaDetalleId NULL and a fixed zero discount; tax is
    /// saved as the per-unit tax times the returned quantity.
    /// </summary>
    private static void InsertarDetalleCompra(
        SqlConnection connection,
        SqlTransaction transaction,
        long devolucionId,
        DevolucionDetalleModel linea)
    {
        using SqlCommand command = new(@"INSERT INTO DevolucionDetalles
    (DevolucionId, VentaDetalleId, CompraDetalleId, ProductoId, ProductoNombre, Cantidad, PrecioUnitario, Descuento, Impuesto, Total)
VALUES
    (@DevolucionId, NULL, @CompraDetalleId, @ProductoId, @ProductoNombre, @Cantidad, @PrecioUnitario, 0, @Impuesto, @Total);", connection, transaction);

        command.Parameters.AddWithValue("@DevolucionId", devolucionId);
        // A null CompraDetalleId is written as 0 rather than NULL.
        command.Parameters.AddWithValue("@CompraDetalleId", linea.CompraDetalleId.GetValueOrDefault());
        command.Parameters.AddWithValue("@ProductoId", linea.ProductoId);
        command.Parameters.AddWithValue("@ProductoNombre", linea.Producto);
        command.Parameters.AddWithValue("@Cantidad", linea.CantidadDevuelta);
        command.Parameters.AddWithValue("@PrecioUnitario", linea.PrecioUnitario);
        command.Parameters.AddWithValue("@Impuesto", linea.ImpuestoUnitario * linea.CantidadDevuelta);
        command.Parameters.AddWithValue("@Total", linea.TotalLinea);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds returned units back to stock for one product at a branch, creating the Inventario row
    /// with Minimo and Maximo 0 when none exists, then writes a Kardex 'Entrada'. The Kardex
    /// reference uses the return id, not the sale id.
    /// </summary>
    private static void RestaurarInventario(
        SqlConnection connection,
        SqlTransaction transaction,
        DevolucionDetalleModel linea,
        int sucursalId,
        int usuarioId,
        long devolucionId)
    {
        // Read before the update because the Kardex row needs the prior stock; ObtenerExistencia's
        // lock keeps it unchanged until the transaction ends. A missing row reads as 0, which
        // matches the row about to be inserted.
        decimal existenciaAnterior = ObtenerExistencia(connection, transaction, linea.ProductoId, sucursalId);

        using SqlCommand updateCommand = new(@"IF EXISTS (SELECT 1 FROM Inventario WHERE ProductoId = @ProductoId AND SucursalId = @SucursalId)
BEGIN
    UPDATE Inventario
    SET Existencia = Existencia + @Cantidad
    WHERE ProductoId = @ProductoId AND SucursalId = @SucursalId;
END
ELSE
BEGIN
    INSERT INTO Inventario (ProductoId, SucursalId, Existencia, Minimo, Maximo)
    VALUES (@ProductoId, @SucursalId, @Cantidad, 0, 0);
END;", connection, transaction);

        updateCommand.Parameters.AddWithValue("@ProductoId", linea.ProductoId);
        updateCommand.Parameters.AddWithValue("@SucursalId", sucursalId);
        updateCommand.Parameters.AddWithValue("@Cantidad", linea.CantidadDevuelta);
        updateCommand.ExecuteNonQuery();

        // Computed in C# instead of being re-read; for example 7 in stock plus 3 returned gives
        // 10.
        decimal existenciaNueva = existenciaAnterior + linea.CantidadDevuelta;

        using SqlCommand kardexCommand = new(@"INSERT INTO Kardex
    (ProductoId, TipoMovimiento, Referencia, Entrada, Salida, ExistenciaAnterior, ExistenciaNueva, UsuarioId, Fecha)
VALUES
    (@ProductoId, 'Entrada', @Referencia, @Entrada, 0, @Anterior, @Nueva, @UsuarioId, SYSDATETIME());", connection, transaction);

        kardexCommand.Parameters.AddWithValue("@ProductoId", linea.ProductoId);
        kardexCommand.Parameters.AddWithValue("@Referencia", $"Devolución venta #{devolucionId}");
        kardexCommand.Parameters.AddWithValue("@Entrada", linea.CantidadDevuelta);
        kardexCommand.Parameters.AddWithValue("@Anterior", existenciaAnterior);
        kardexCommand.Parameters.AddWithValue("@Nueva", existenciaNueva);
        kardexCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
        kardexCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes units sent back to the supplier from stock at the given branch and writes a Kardex
    /// 'Salida' for the return. The sucursalId passed in is used, not the purchase's own branch.
    /// </summary>
    private static void RestarInventarioPorDevolucionCompra(
        SqlConnection connection,
        SqlTransaction transaction,
        DevolucionDetalleModel linea,
        int sucursalId,
        int usuarioId,
        long devolucionId)
    {
        decimal existenciaAnterior = ObtenerExistencia(connection, transaction, linea.ProductoId, sucursalId);

        // A missing Inventario row reads as 0, so a product with no row always fails here; for
        // example 5 in stock with 6 to return throws and rolls back the whole return.
        if (existenciaAnterior < linea.CantidadDevuelta)
        {
            throw new InvalidOperationException($"No hay existencia suficiente para devolver {linea.Producto} al proveedor.");
        }

        using SqlCommand updateCommand = new(@"UPDATE Inventario
SET Existencia = Existencia - @Cantidad
WHERE ProductoId = @ProductoId
  AND SucursalId = @SucursalId;", connection, transaction);

        updateCommand.Parameters.AddWithValue("@ProductoId", linea.ProductoId);
        updateCommand.Parameters.AddWithValue("@SucursalId", sucursalId);
        updateCommand.Parameters.AddWithValue("@Cantidad", linea.CantidadDevuelta);
        updateCommand.ExecuteNonQuery();

        // Computed rather than re-read; for example 5 in stock minus 3 returned gives 2.
        decimal existenciaNueva = existenciaAnterior - linea.CantidadDevuelta;

        using SqlCommand kardexCommand = new(@"INSERT INTO Kardex
    (ProductoId, TipoMovimiento, Referencia, Entrada, Salida, ExistenciaAnterior, ExistenciaNueva, UsuarioId, Fecha)
VALUES
    (@ProductoId, 'Salida', @Referencia, 0, @Salida, @Anterior, @Nueva, @UsuarioId, SYSDATETIME());", connection, transaction);

        kardexCommand.Parameters.AddWithValue("@ProductoId", linea.ProductoId);
        kardexCommand.Parameters.AddWithValue("@Referencia", $"Devolución compra #{devolucionId}");
        kardexCommand.Parameters.AddWithValue("@Salida", linea.CantidadDevuelta);
        kardexCommand.Parameters.AddWithValue("@Anterior", existenciaAnterior);
        kardexCommand.Parameters.AddWithValue("@Nueva", existenciaNueva);
        kardexCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
        kardexCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Puts returned units back into the lots a sale line drew from, only when the
    /// VentaDetalleLotes table exists. Lots are filled in LoteId order up to what each supplied,
    /// and each touched lot is set active. For example, lots (3, qty 2) and (8, qty 5) with 4
    /// returned give 2 to lot 3 and 2 to lot 8; anything above the total recorded for the line is
    /// not placed in any lot.
    /// </summary>
    private static void RestaurarLotesSiAplica(
        SqlConnection connection,
        SqlTransaction transaction,
        DevolucionDetalleModel linea)
    {
        using SqlCommand exists = new(@"SELECT COUNT(1) FROM sys.objects WHERE object_id = OBJECT_ID('dbo.VentaDetalleLotes') AND type = 'U';", connection, transaction);

        // The sys.objects lookup counts user tables with that name, so 0 means the table is absent
        // and lots are skipped.
        if (Convert.ToInt32(exists.ExecuteScalar()) == 0)
        {
            return;
        }

        // Rows are gathered into a list first; the reader is disposed at the end of the block
        // before any UPDATE runs on the same connection.
        List<(int LoteId, decimal Cantidad)> usados = [];

        using (SqlCommand selectCommand = new(@"SELECT LoteId, Cantidad
FROM VentaDetalleLotes
WHERE VentaDetalleId = @VentaDetalleId
ORDER BY LoteId;", connection, transaction))
        {
            selectCommand.Parameters.AddWithValue("@VentaDetalleId", linea.VentaDetalleId);

            using SqlDataReader reader = selectCommand.ExecuteReader();

            while (reader.Read())
            {
                usados.Add((reader.GetInt32(0), reader.GetDecimal(1)));
            }
        }

        decimal pendiente = linea.CantidadDevuelta;

        foreach ((int loteId, decimal cantidadLote) in usados)
        {
            // Stops once the returned quantity is fully placed, leaving later lots untouched.
            if (pendiente <= 0)
            {
                break;
            }

            // Never gives a lot more than it supplied to this sale line.
            decimal devolver = Math.Min(pendiente, cantidadLote);

            using SqlCommand updateLote = new(@"UPDATE Lotes
SET Cantidad = Cantidad + @Cantidad,
    Activo = 1
WHERE LoteId = @LoteId;", connection, transaction);

            updateLote.Parameters.AddWithValue("@Cantidad", devolver);
            updateLote.Parameters.AddWithValue("@LoteId", loteId);
            updateLote.ExecuteNonQuery();

            pendiente -= devolver;
        }
    }

    /// <summary>
    /// Records money leaving the register for a sale return. It picks the newest open register for
    /// this user and branch, locked until the transaction ends, and throws when none is open. The
    /// concept text holds the sale id and the reference holds the return id.
    /// </summary>
    private static void RegistrarSalidaCaja(
        SqlConnection connection,
        SqlTransaction transaction,
        int usuarioId,
        int sucursalId,
        long ventaId,
        long devolucionId,
        decimal total)
    {
        using SqlCommand cajaCommand = new(@"SELECT TOP 1 CajaId
FROM Caja WITH (UPDLOCK, HOLDLOCK)
WHERE UsuarioId = @UsuarioId
  AND SucursalId = @SucursalId
  AND Estado = 'Abierta'
ORDER BY CajaId DESC;", connection, transaction);

        cajaCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
        cajaCommand.Parameters.AddWithValue("@SucursalId", sucursalId);

        object? cajaIdResult = cajaCommand.ExecuteScalar();

        // ExecuteScalar gives null when no row matches, and DBNull is checked as well.
        if (cajaIdResult is null || cajaIdResult == DBNull.Value)
        {
            throw new InvalidOperationException("No hay caja abierta para registrar la salida de dinero por devolución.");
        }

        using SqlCommand movimientoCommand = new(@"INSERT INTO MovimientosCaja
    (CajaId, TipoMovimiento, Monto, Concepto, Referencia, Fecha)
VALUES
    (@CajaId, 'Salida', @Monto, @Concepto, @Referencia, SYSDATETIME());", connection, transaction);

        movimientoCommand.Parameters.AddWithValue("@CajaId", Convert.ToInt64(cajaIdResult));
        movimientoCommand.Parameters.AddWithValue("@Monto", total);
        movimientoCommand.Parameters.AddWithValue("@Concepto", $"Devolución venta #{ventaId}");
        movimientoCommand.Parameters.AddWithValue("@Referencia", devolucionId.ToString());
        movimientoCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Lowers the receivable of a sale by the return total, never below 0. Both SET expressions
    /// read the balance as it was before the update; for example 100 pending with 30 returned
    /// leaves 70, and 120 returned leaves 0 with state 'Pagada'. Without a matching non-'Anulada'
    /// row nothing changes.
    /// </summary>
    private static void AplicarCreditoCuentaPorCobrar(
        SqlConnection connection,
        SqlTransaction transaction,
        long ventaId,
        decimal total)
    {
        using SqlCommand command = new(@"UPDATE CuentasPorCobrar
SET MontoPendiente = CASE WHEN MontoPendiente - @Total < 0 THEN 0 ELSE MontoPendiente - @Total END,
    Estado = CASE WHEN MontoPendiente - @Total <= 0 THEN 'Pagada' ELSE Estado END
WHERE VentaId = @VentaId
  AND Estado <> 'Anulada';", connection, transaction);

        command.Parameters.AddWithValue("@Total", total);
        command.Parameters.AddWithValue("@VentaId", ventaId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same arithmetic as AplicarCreditoCuentaPorCobrar applied to the purchase's payable; for
    /// example 50 pending with 50 returned leaves 0 and marks it 'Pagada'.
    /// </summary>
    private static void AplicarCreditoCuentaPorPagar(
        SqlConnection connection,
        SqlTransaction transaction,
        long compraId,
        decimal total)
    {
        using SqlCommand command = new(@"UPDATE CuentasPorPagar
SET MontoPendiente = CASE WHEN MontoPendiente - @Total < 0 THEN 0 ELSE MontoPendiente - @Total END,
    Estado = CASE WHEN MontoPendiente - @Total <= 0 THEN 'Pagada' ELSE Estado END
WHERE CompraId = @CompraId
  AND Estado <> 'Anulada';", connection, transaction);

        command.Parameters.AddWithValue("@Total", total);
        command.Parameters.AddWithValue("@CompraId", compraId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records money entering the newest open register of this user and branch for a purchase
    /// return, locking that register row until the transaction ends and throwing when none is open.
    /// </summary>
    private static void RegistrarEntradaCajaPorDevolucionCompra(
        SqlConnection connection,
        SqlTransaction transaction,
        int usuarioId,
        int sucursalId,
        long compraId,
        long devolucionId,
        decimal total)
    {
        using SqlCommand cajaCommand = new(@"SELECT TOP 1 CajaId
FROM Caja WITH (UPDLOCK, HOLDLOCK)
WHERE UsuarioId = @UsuarioId
  AND SucursalId = @SucursalId
  AND Estado = 'Abierta'
ORDER BY CajaId DESC;", connection, transaction);

        cajaCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
        cajaCommand.Parameters.AddWithValue("@SucursalId", sucursalId);

        object? cajaIdResult = cajaCommand.ExecuteScalar();

        if (cajaIdResult is null || cajaIdResult == DBNull.Value)
        {
            throw new InvalidOperationException("No hay caja abierta para registrar la entrada de dinero por devolución de compra.");
        }

        using SqlCommand movimientoCommand = new(@"INSERT INTO MovimientosCaja
    (CajaId, TipoMovimiento, Monto, Concepto, Referencia, Fecha)
VALUES
    (@CajaId, 'Entrada', @Monto, @Concepto, @Referencia, SYSDATETIME());", connection, transaction);

        movimientoCommand.Parameters.AddWithValue("@CajaId", Convert.ToInt64(cajaIdResult));
        movimientoCommand.Parameters.AddWithValue("@Monto", total);
        movimientoCommand.Parameters.AddWithValue("@Concepto", $"Devolución compra #{compraId}");
        movimientoCommand.Parameters.AddWithValue("@Referencia", devolucionId.ToString());
        movimientoCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs inside the caller's transaction. It finds the newest electronic invoice for the sale
    /// whose DGII state does not start with 'Archivado' and adds a credit note for the total with a
    /// NULL NCF and the return id prefixed to the reason.
    /// </summary>
    internal static void CrearNotaCreditoFiscalSiAplica(
        SqlConnection connection,
        SqlTransaction transaction,
        long ventaId,
        long devolucionId,
        decimal total,
        string motivo)
    {
        using SqlCommand facturaCommand = new(@"SELECT TOP 1 FacturaElectronicaId
FROM FacturasElectronicas
WHERE VentaId = @VentaId
  AND ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%'
ORDER BY FacturaElectronicaId DESC;", connection, transaction);

        facturaCommand.Parameters.AddWithValue("@VentaId", ventaId);

        object? facturaIdResult = facturaCommand.ExecuteScalar();

        // A sale without a matching invoice gets no credit note, and no error is raised.
        if (facturaIdResult is null || facturaIdResult == DBNull.Value)
        {
            return;
        }

        using SqlCommand notaCommand = new(@"INSERT INTO NotasCredito
    (FacturaElectronicaId, NCF, Monto, Motivo, Fecha)
VALUES
    (@FacturaElectronicaId, NULL, @Monto, @Motivo, SYSDATETIME());", connection, transaction);

        notaCommand.Parameters.AddWithValue("@FacturaElectronicaId", Convert.ToInt64(facturaIdResult));
        notaCommand.Parameters.AddWithValue("@Monto", total);
        notaCommand.Parameters.AddWithValue("@Motivo", $"Devolución #{devolucionId}: {motivo}");
        notaCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads a sale's state and type, with a NULL type treated as 'Contado'; a missing sale throws,
    /// which rolls back the caller's transaction when called inside its try.
    /// </summary>
    private static VentaResumen ObtenerVentaResumen(
        SqlConnection connection,
        SqlTransaction transaction,
        long ventaId)
    {
        using SqlCommand command = new(@"SELECT Estado, ISNULL(TipoVenta, 'Contado')
FROM Ventas
WHERE VentaId = @VentaId;", connection, transaction);

        command.Parameters.AddWithValue("@VentaId", ventaId);

        using SqlDataReader reader = command.ExecuteReader();

        if (!reader.Read())
        {
            throw new InvalidOperationException("La venta seleccionada no existe.");
        }

        return new VentaResumen(reader.GetString(0), reader.GetString(1));
    }

    /// <summary>
    /// Purchase counterpart of ObtenerVentaResumen; a NULL TipoCompra becomes 'Contado', which
    /// sends the return down the cash path.
    /// </summary>
    private static CompraResumen ObtenerCompraResumen(
        SqlConnection connection,
        SqlTransaction transaction,
        long compraId)
    {
        using SqlCommand command = new(@"SELECT Estado, ISNULL(TipoCompra, 'Contado')
FROM Compras
WHERE CompraId = @CompraId;", connection, transaction);

        command.Parameters.AddWithValue("@CompraId", compraId);

        using SqlDataReader reader = command.ExecuteReader();

        if (!reader.Read())
        {
            throw new InvalidOperationException("La compra seleccionada no existe.");
        }

        return new CompraResumen(reader.GetString(0), reader.GetString(1));
    }

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the stock row locked until the transaction ends, so another
    /// transaction cannot change it between this read and the caller's update.
    /// </summary>
    private static decimal ObtenerExistencia(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId)
    {
        using SqlCommand command = new(@"SELECT ISNULL(Existencia, 0)
FROM Inventario WITH (UPDLOCK, HOLDLOCK)
WHERE ProductoId = @ProductoId
  AND SucursalId = @SucursalId;", connection, transaction);

        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);

        object? result = command.ExecuteScalar();

        // Both a missing row and a NULL value are reported as 0 stock.
        return result is null || result == DBNull.Value ? 0 : Convert.ToDecimal(result);
    }

    private static string FormatoMoneda(decimal valor)
    {
        // A new RegionalProfileService is created on every call; the formatted text is only used
        // in the audit message.
        return new RegionalProfileService().FormatearMoneda(valor);
    }

    /// <summary>
    /// Small carriers for the state and type read by ObtenerVentaResumen and ObtenerCompraResumen.
    /// </summary>
    private sealed record VentaResumen(string Estado, string TipoVenta);
    private sealed record CompraResumen(string Estado, string TipoCompra);
}
