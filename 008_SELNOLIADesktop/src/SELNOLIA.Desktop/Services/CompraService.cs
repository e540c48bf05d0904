/*
 * Records supplier purchases and lists them in pages filtered by text. GuardarCompra opens a
 * connection and hands it to GuardarCompraEnConexion, which runs one transaction. In it, that
 * method writes the purchase header, the detail lines, inventory, kardex and lot rows, then either
 * a payable (credit) or a payment plus a cash-drawer movement, and finally an audit event. The
 * private helpers all take the caller's connection and transaction, so everything commits together
 * or rolls back together. Row locks taken while reading stock, products and the cash drawer last
 * until that commit or rollback.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class CompraService
{
    /// <summary>
    /// Resolves the connection string on each use; the _connectionString property calls this
    /// delegate every time it is read.
    /// </summary>
    private readonly Func<string> _connection;
    private readonly string? _auditDirectory;
    private string _connectionString => _connection();

    public CompraService() : this(null) { }
    public CompraService(string? connectionString, string? auditDirectory = null)
    {
        _connection = DatabaseService.BindConnection(connectionString);
        _auditDirectory = auditDirectory;
    }

    /// <summary>
    /// Returns one page of purchases, newest CompraId first, where the text matches the provider
    /// name, the state, or a product code, barcode or name on any of its lines.
    /// </summary>
    public List<CompraModel> ObtenerCompras(string filtro = "", int pagina = 1, int tamanoPagina = 500)
    {
        var lista = new List<CompraModel>();
        // Keeps the page and page size in range, e.g. page 0 becomes 1, size 20 becomes 50 and
        // 5000 becomes 1000; page 3 of size 100 skips 200 rows.
        pagina = Math.Max(1, pagina);
        tamanoPagina = Math.Clamp(tamanoPagina, 50, 1_000);
        int omitir = (pagina - 1) * tamanoPagina;
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        const string sql = """
            SELECT
                c.CompraId,
                c.ProveedorId,
                p.Nombre,
                c.UsuarioId,
                c.SucursalId,
                c.Fecha,
                c.Subtotal,
                c.Impuesto,
                c.Total,
                c.Estado
            FROM Compras c
            INNER JOIN Proveedores p ON p.ProveedorId = c.ProveedorId
            WHERE p.Nombre LIKE @Filtro
               OR c.Estado LIKE @Filtro
               OR EXISTS (SELECT 1 FROM CompraDetalles d INNER JOIN Productos a ON a.ProductoId=d.ProductoId
                          WHERE d.CompraId=c.CompraId AND (a.Codigo LIKE @Filtro OR ISNULL(a.CodigoBarra,'') LIKE @Filtro OR a.Nombre LIKE @Filtro))
            ORDER BY c.CompraId DESC
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
        """;
        using var command = new SqlCommand(sql, connection);
        // Wraps the filter in % for a contains-match; an empty filter becomes "%%", which matches
        // any row with a non-null provider name or state.
        command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");
        command.Parameters.AddWithValue("@Offset", omitir);
        command.Parameters.AddWithValue("@PageSize", tamanoPagina);
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // The column ordinals must stay in step with the SELECT list order above.
            lista.Add(new CompraModel
            {
                CompraId = reader.GetInt64(0),
                ProveedorId = reader.GetInt32(1),
                Proveedor = reader.GetString(2),
                UsuarioId = reader.GetInt32(3),
                SucursalId = reader.GetInt32(4),
                Fecha = reader.GetDateTime(5),
                Subtotal = reader.GetDecimal(6),
                Impuesto = reader.GetDecimal(7),
                Total = reader.GetDecimal(8),
                Estado = reader.GetString(9)
            });
        }
        return lista;
    }
    /// <summary>
    /// Saves a purchase on a new connection. Returns true on success; every failure surfaces as an
    /// exception after rollback, never as false.
    /// </summary>
    public bool GuardarCompra(
    int proveedorId,
    int usuarioId,
    int sucursalId,
    List<CompraItemModel> items,
        string tipoCompra = "Contado",
    string metodoPago = "Efectivo",
        DateTime? fechaVencimientoCredito = null)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        return GuardarCompraEnConexion(connection, proveedorId, usuarioId, sucursalId, items, tipoCompra, metodoPago, fechaVencimientoCredito);
    }


    /// <summary>
    /// Validates the input before opening a transaction, so bad input never starts one. Then,
    /// inside a single transaction, it writes every row the purchase produces.
    /// </summary>
    private bool GuardarCompraEnConexion(
    SqlConnection connection,
    int proveedorId,
    int usuarioId,
    int sucursalId,
    List<CompraItemModel> items,
    string tipoCompra,
    string metodoPago,
    DateTime? fechaVencimientoCredito)
    {
            // Rejects an empty or null list, zero or negative quantities, and negative cost or
            // tax.
            if (items == null || items.Count == 0) throw new Exception("La compra no tiene productos.");
            if (items.Any(x => x.Cantidad <= 0 || x.Costo < 0 || x.Impuesto < 0))
                throw new ArgumentException("La compra contiene cantidades o importes inválidos.");
            // Anything other than a credit spelling is treated as "Contado"; a blank payment
            // method defaults to "Efectivo".
            tipoCompra = NormalizarTipoCompra(tipoCompra);
            metodoPago = string.IsNullOrWhiteSpace(metodoPago) ? "Efectivo" : metodoPago.Trim();
        using var transaction = connection.BeginTransaction();
        long compraId = 0;

        try
        {
                // The purchase may only be recorded for the logged-in user and branch held by
                // SessionService; a mismatch aborts before any write.
                if (usuarioId <= 0 || usuarioId != SessionService.UsuarioId || sucursalId != SessionService.SucursalId)
                    throw new UnauthorizedAccessException("La compra debe pertenecer al usuario y sucursal de la sesion actual.");
                // Runs inside the transaction before any insert, so an exception from it rolls
                // back with nothing written.
                ReturnWorkflowService.Require(connection, transaction, "Compras", "Crear");
                // Reads the database server's current date; lot validation uses it as the
                // reference date instead of the client clock.
                var business = (DateTime)new SqlCommand("SELECT CAST(SYSDATETIME() AS date)", connection, transaction).ExecuteScalar()!;
            // Tax is summed as a per-line amount, not a rate. E.g. lines (2 × 10, tax 3) and (1 ×
            // 5, tax 0.75) give subtotal 25, tax 3.75 and total 28.75.
            var subtotal = items.Sum(x => x.Cantidad * x.Costo);
            var impuesto = items.Sum(x => x.Impuesto);
            var total = subtotal + impuesto;

            const string sqlCompra = """
                INSERT INTO Compras
                (
                    ProveedorId,
                    UsuarioId,
                    SucursalId,
                    Fecha,
                    Subtotal,
                    Impuesto,
                    Total,
                    Estado,
                    TipoCompra,
                    MetodoPago,
                    FechaVencimientoCredito
                )
                OUTPUT INSERTED.CompraId
                VALUES
                (
                    @ProveedorId,
                    @UsuarioId,
                    @SucursalId,
                    GETDATE(),
                    @Subtotal,
                    @Impuesto,
                    @Total,
                    'Registrada',
                    @TipoCompra,
                    @MetodoPago,
                    @FechaVencimientoCredito
                );
            """;

            using (var comandoCompra = new SqlCommand(sqlCompra, connection, transaction))
            {
                comandoCompra.Parameters.AddWithValue("@ProveedorId", proveedorId);
                comandoCompra.Parameters.AddWithValue("@UsuarioId", usuarioId);
                comandoCompra.Parameters.AddWithValue("@SucursalId", sucursalId);
                comandoCompra.Parameters.AddWithValue("@Subtotal", subtotal);
                comandoCompra.Parameters.AddWithValue("@Impuesto", impuesto);
                comandoCompra.Parameters.AddWithValue("@Total", total);
                    comandoCompra.Parameters.AddWithValue("@TipoCompra", tipoCompra);
                    comandoCompra.Parameters.AddWithValue("@MetodoPago", metodoPago);
                    // The credit due date is stored date-only and defaults to today plus 30 days;
                    // cash purchases store NULL.
                    comandoCompra.Parameters.AddWithValue("@FechaVencimientoCredito",
                        tipoCompra == "Credito" ? (fechaVencimientoCredito ?? DateTime.Today.AddDays(30)).Date : DBNull.Value);

                // OUTPUT INSERTED.CompraId returns the new key, which links the detail, payment,
                // payable and audit rows.
                compraId = Convert.ToInt64(comandoCompra.ExecuteScalar());

                foreach (var item in items)
                {
                        bool manejaLote, manejaVencimiento;
                        // HOLDLOCK keeps the product row locked until commit, so its lot flags and
                        // active state cannot change while this purchase uses them.
                        using (var productCommand = new SqlCommand(
                            "SELECT ManejaLote,ManejaVencimiento,Activo FROM dbo.Productos WITH (HOLDLOCK) WHERE ProductoId=@Id", connection, transaction))
                        {
                            productCommand.Parameters.AddWithValue("@Id", item.ProductoId);
                            using var product = productCommand.ExecuteReader();
                            // A missing or inactive product aborts the whole purchase, including
                            // lines already written.
                            if (!product.Read() || !product.GetBoolean(2))
                                throw new InvalidOperationException("El producto no existe o esta inactivo.");
                            manejaLote = product.GetBoolean(0);
                            manejaVencimiento = product.GetBoolean(1);
                        }
                        // Checks that the lot number and expiry date match what the product's
                        // flags require, against the server date.
                        InventoryLotRules.ValidateReceipt(manejaLote, manejaVencimiento,
                            item.NumeroLote, item.FechaVencimiento, business);
                    const string sqlDetalle = """
                        INSERT INTO CompraDetalles
                        (
                            CompraId,
                            ProductoId,
                            Cantidad,
                            Costo,
                            Impuesto,
                            TotalLinea
                        )
                        VALUES
                        (
                            @CompraId,
                            @ProductoId,
                            @Cantidad,
                            @Costo,
                            @Impuesto,
                            @TotalLinea
                        );
                    """;

                    using var comandoDetalle = new SqlCommand(sqlDetalle, connection, transaction);
                    comandoDetalle.Parameters.AddWithValue("@CompraId", compraId);
                    comandoDetalle.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                    comandoDetalle.Parameters.AddWithValue("@Cantidad", item.Cantidad);
                    comandoDetalle.Parameters.AddWithValue("@Costo", item.Costo);
                    comandoDetalle.Parameters.AddWithValue("@Impuesto", item.Impuesto);
                    // The line total is stored as the item provides it; it is not recomputed from
                    // quantity, cost and tax here.
                    comandoDetalle.Parameters.AddWithValue("@TotalLinea", item.TotalLinea);
                    comandoDetalle.ExecuteNonQuery();

                    // Read before the update and under an update lock, so the kardex "before"
                    // value matches the stock this transaction then changes.
                    var existenciaAnterior = ObtenerExistenciaInventario(connection, transaction, item.ProductoId, sucursalId);

                    const string sqlExisteInventario = """
                        SELECT COUNT(*)
                        FROM Inventario
                        WHERE ProductoId = @ProductoId
                          AND SucursalId = @SucursalId;
                    """;

                    using var comandoExisteInventario = new SqlCommand(sqlExisteInventario, connection, transaction);
                    comandoExisteInventario.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                    comandoExisteInventario.Parameters.AddWithValue("@SucursalId", sucursalId);

                    var existe = Convert.ToInt32(comandoExisteInventario.ExecuteScalar()) > 0;

                    // Updates the existing stock row, or creates one with zero minimum and maximum
                    // the first time the product enters this branch.
                    if (existe)
                    {
                        const string sqlActualizarInventario = """
                            UPDATE Inventario
                            SET Existencia = Existencia + @Cantidad
                            WHERE ProductoId = @ProductoId
                              AND SucursalId = @SucursalId;
                        """;

                        using var comandoActualizarInventario = new SqlCommand(
                            sqlActualizarInventario,
                            connection,
                            transaction);

                        comandoActualizarInventario.Parameters.AddWithValue("@Cantidad", item.Cantidad);
                        comandoActualizarInventario.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                        comandoActualizarInventario.Parameters.AddWithValue("@SucursalId", sucursalId);

                        comandoActualizarInventario.ExecuteNonQuery();
                    }
                    else
                    {
                        const string sqlInsertarInventario = """
                            INSERT INTO Inventario
                            (
                                ProductoId,
                                SucursalId,
                                Existencia,
                                Minimo,
                                Maximo
                            )
                            VALUES
                            (
                                @ProductoId,
                                @SucursalId,
                                @Cantidad,
                                0,
                                0
                            );
                        """;

                        using var comandoInsertarInventario = new SqlCommand(
                            sqlInsertarInventario,
                            connection,
                            transaction);

                        comandoInsertarInventario.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                        comandoInsertarInventario.Parameters.AddWithValue("@SucursalId", sucursalId);
                        comandoInsertarInventario.Parameters.AddWithValue("@Cantidad", item.Cantidad);

                        comandoInsertarInventario.ExecuteNonQuery();
                    }

                    // E.g. 8 units on hand plus a purchase of 5 gives 13; with no inventory row
                    // the previous stock counts as 0.
                    var existenciaNueva = existenciaAnterior + item.Cantidad;

                    // Logs the receipt as an "Entrada" movement with the quantity as input and
                    // zero output.
                    RegistrarKardex(
                        connection,
                        transaction,
                        item.ProductoId,
                        "Entrada",
                        $"Compra #{compraId}",
                        item.Cantidad,
                        0,
                        existenciaAnterior,
                        existenciaNueva,
                        usuarioId);
                        // Each qualifying line inserts a new active lot row; an existing lot with
                        // the same number is not merged.
                        if (InventoryLotRules.RequiresLot(manejaLote, manejaVencimiento))
                        {
                            const string sqlLote = """
                                INSERT INTO Lotes
                                (
                                    ProductoId,
                                    SucursalId,
                                    NumeroLote,
                                    FechaVencimiento,
                                    Cantidad,
                                    Activo
                                )
                                VALUES
                                (
                                    @ProductoId,
                                    @SucursalId,
                                    @NumeroLote,
                                    @FechaVencimiento,
                                    @Cantidad,
                                    1
                                );
                            """;

                            using var comandoLote = new SqlCommand(sqlLote, connection, transaction);
                            comandoLote.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                            comandoLote.Parameters.AddWithValue("@SucursalId", sucursalId);
                            comandoLote.Parameters.AddWithValue("@NumeroLote", item.NumeroLote);
                            // A missing expiry date is sent as DBNull so the column receives NULL.
                            comandoLote.Parameters.AddWithValue("@FechaVencimiento",
                                item.FechaVencimiento is null ? DBNull.Value : item.FechaVencimiento.Value);
                            comandoLote.Parameters.AddWithValue("@Cantidad", item.Cantidad);

                            comandoLote.ExecuteNonQuery();
                    }
                }

                    // Credit purchases leave the full total as pending with the supplier. Cash
                    // purchases record a payment and a cash-out, which requires an open cash
                    // drawer or the purchase rolls back.
                    if (tipoCompra == "Credito")
                        RegistrarCuentaPorPagar(connection, transaction, proveedorId, compraId, total,
                            fechaVencimientoCredito ?? DateTime.Today.AddDays(30));
                    else
                    {
                        int metodoPagoId = ObtenerMetodoPagoId(connection, transaction, metodoPago);
                        RegistrarPagoCompra(connection, transaction, compraId, metodoPagoId, total, $"Compra #{compraId} - {metodoPago}");
                        RegistrarMovimientoCaja(connection, transaction, usuarioId, sucursalId, "Salida", $"Compra #{compraId} - {metodoPago}", total, compraId.ToString());
                    }
                    // The audit event is written with the same transaction, so it exists only if
                    // the purchase commits.
                    AuditOutbox.Persist(connection, new PendingAuditEvent(
                        Guid.NewGuid(), usuarioId, "Compras", "Registrar", $"Compra #{compraId} registrada", compraId.ToString(),
                        Environment.MachineName, DateTime.UtcNow), transaction);
                transaction.Commit();
                return true;
            }
        }
        catch
        {
            // Undoes every row written so far, then rethrows the original exception to the caller.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Accepts "Crédito" or "Credito" in any casing and returns "Credito"; every other value,
    /// including null, becomes "Contado".
    /// </summary>
    private static string NormalizarTipoCompra(string tipoCompra)
        => string.Equals(tipoCompra, "Crédito", StringComparison.OrdinalIgnoreCase)
           || string.Equals(tipoCompra, "Credito", StringComparison.OrdinalIgnoreCase)
            ? "Credito"
            : "Contado";

    /// <summary>
    /// Looks up a payment method by name and creates it as active if absent, so an unknown name
    /// adds a new row inside the purchase transaction.
    /// </summary>
    private static int ObtenerMetodoPagoId(SqlConnection connection, SqlTransaction transaction, string metodoPago)
    {
        metodoPago = string.IsNullOrWhiteSpace(metodoPago) ? "Efectivo" : metodoPago.Trim();
        using var buscar = new SqlCommand("SELECT MetodoPagoId\nFROM MetodosPago\nWHERE Nombre = @Nombre;", connection, transaction);
        buscar.Parameters.AddWithValue("@Nombre", metodoPago);
        object? resultado = buscar.ExecuteScalar();
        // A found id is returned directly; otherwise the insert's OUTPUT clause supplies the new
        // id.
        if (resultado != null && resultado != DBNull.Value)
            return Convert.ToInt32(resultado);

        using var insertar = new SqlCommand("INSERT INTO MetodosPago (Nombre, Activo)\nOUTPUT INSERTED.MetodoPagoId\nVALUES (@Nombre, 1);", connection, transaction);
        insertar.Parameters.AddWithValue("@Nombre", metodoPago);
        return Convert.ToInt32(insertar.ExecuteScalar());
    }

    /// <summary>
    /// VentaId is left NULL because this payment belongs to a purchase, not a sale.
    /// </summary>
    private static void RegistrarPagoCompra(SqlConnection connection, SqlTransaction transaction, long compraId, int metodoPagoId, decimal monto, string referencia)
    {
        using var cmd = new SqlCommand(
            "INSERT INTO Pagos\n    (MetodoPagoId, VentaId, CompraId, Monto, Fecha, Referencia)\nVALUES\n    (@MetodoPagoId, NULL, @CompraId, @Monto, SYSDATETIME(), @Referencia);",
            connection, transaction);
        cmd.Parameters.AddWithValue("@MetodoPagoId", metodoPagoId);
        cmd.Parameters.AddWithValue("@CompraId", compraId);
        cmd.Parameters.AddWithValue("@Monto", monto);
        cmd.Parameters.AddWithValue("@Referencia", referencia);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws when the user has no open cash drawer in the branch, which rolls back the whole
    /// purchase.
    /// </summary>
    private static void RegistrarMovimientoCaja(SqlConnection connection, SqlTransaction transaction, int usuarioId, int sucursalId, string tipo, string concepto, decimal monto, string referencia)
    {
        long? cajaId = ObtenerCajaAbiertaId(connection, transaction, usuarioId, sucursalId);
        if (cajaId is null)
            throw new InvalidOperationException("No hay caja abierta para registrar el movimiento de caja de la compra.");

        using var cmd = new SqlCommand(
            "INSERT INTO MovimientosCaja\n    (CajaId, TipoMovimiento, Monto, Concepto, Referencia, Fecha)\nVALUES\n    (@CajaId, @TipoMovimiento, @Monto, @Concepto, @Referencia, SYSDATETIME());",
            connection, transaction);
        cmd.Parameters.AddWithValue("@CajaId", cajaId.Value);
        cmd.Parameters.AddWithValue("@TipoMovimiento", tipo);
        cmd.Parameters.AddWithValue("@Monto", monto);
        cmd.Parameters.AddWithValue("@Concepto", concepto);
        cmd.Parameters.AddWithValue("@Referencia", referencia);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Picks the most recent open drawer for the user and branch; UPDLOCK and HOLDLOCK keep it
    /// locked until the transaction ends. Returns null when there is none.
    /// </summary>
    private static long? ObtenerCajaAbiertaId(SqlConnection connection, SqlTransaction transaction, int usuarioId, int sucursalId)
    {
        using var cmd = new SqlCommand(
            "SELECT TOP 1 CajaId\nFROM Caja WITH (UPDLOCK, HOLDLOCK)\nWHERE UsuarioId = @UsuarioId\n  AND SucursalId = @SucursalId\n  AND Estado = 'Abierta'\nORDER BY CajaId DESC;",
            connection, transaction);
        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
        cmd.Parameters.AddWithValue("@SucursalId", sucursalId);
        var resultado = cmd.ExecuteScalar();
        return resultado is null || resultado == DBNull.Value ? null : Convert.ToInt64(resultado);
    }

    /// <summary>
    /// Both the original and pending amounts start at the purchase total, with state "Pendiente"
    /// and a date-only due date.
    /// </summary>
    private static void RegistrarCuentaPorPagar(SqlConnection connection, SqlTransaction transaction, int proveedorId, long compraId, decimal monto, DateTime fechaVencimiento)
    {
        using var cmd = new SqlCommand(
            "INSERT INTO CuentasPorPagar\n    (ProveedorId, CompraId, MontoOriginal, MontoPendiente, FechaVencimiento, Estado)\nVALUES\n    (@ProveedorId, @CompraId, @MontoOriginal, @MontoPendiente, @FechaVencimiento, 'Pendiente');",
            connection, transaction);
        cmd.Parameters.AddWithValue("@ProveedorId", proveedorId);
        cmd.Parameters.AddWithValue("@CompraId", compraId);
        cmd.Parameters.AddWithValue("@MontoOriginal", monto);
        cmd.Parameters.AddWithValue("@MontoPendiente", monto);
        cmd.Parameters.AddWithValue("@FechaVencimiento", fechaVencimiento.Date);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the current stock for the product and branch, or 0 when no row exists. The update
    /// lock makes a concurrent purchase of the same product and branch wait for commit.
    /// </summary>
    private decimal ObtenerExistenciaInventario(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId)
    {
        const string sql = """
            SELECT ISNULL(Existencia, 0)
            FROM Inventario
            WITH (UPDLOCK, HOLDLOCK)
            WHERE ProductoId = @ProductoId
              AND SucursalId = @SucursalId;
        """;

        using var cmd = new SqlCommand(sql, connection, transaction);
        cmd.Parameters.AddWithValue("@ProductoId", productoId);
        cmd.Parameters.AddWithValue("@SucursalId", sucursalId);

        var result = cmd.ExecuteScalar();

        return result == null || result == DBNull.Value
            ? 0
            : Convert.ToDecimal(result);
    }

    /// <summary>
    /// Writes one stock-movement row with the before and after quantities the caller computed. The
    /// date comes from the database server.
    /// </summary>
    private void RegistrarKardex(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        string tipoMovimiento,
        string referencia,
        decimal entrada,
        decimal salida,
        decimal existenciaAnterior,
        decimal existenciaNueva,
        int usuarioId)
    {
        const string sql = """
            INSERT INTO Kardex
            (
                ProductoId,
                TipoMovimiento,
                Referencia,
                Entrada,
                Salida,
                ExistenciaAnterior,
                ExistenciaNueva,
                UsuarioId,
                Fecha
            )
            VALUES
            (
                @ProductoId,
                @TipoMovimiento,
                @Referencia,
                @Entrada,
                @Salida,
                @ExistenciaAnterior,
                @ExistenciaNueva,
                @UsuarioId,
                GETDATE()
            );
        """;

        using var cmd = new SqlCommand(sql, connection, transaction);
        cmd.Parameters.AddWithValue("@ProductoId", productoId);
        cmd.Parameters.AddWithValue("@TipoMovimiento", tipoMovimiento);
        cmd.Parameters.AddWithValue("@Referencia", referencia);
        cmd.Parameters.AddWithValue("@Entrada", entrada);
        cmd.Parameters.AddWithValue("@Salida", salida);
        cmd.Parameters.AddWithValue("@ExistenciaAnterior", existenciaAnterior);
        cmd.Parameters.AddWithValue("@ExistenciaNueva", existenciaNueva);
        cmd.Parameters.AddWithValue("@UsuarioId", usuarioId);

        cmd.ExecuteNonQuery();
    }

}
