/*
 * Seeds a SQL Server database with a single minimal test purchase, done inside one transaction.
 * PrepararCompraMinimaDePrueba first checks that the purchase tables exist. It stops early if any
 * purchase is already recorded. Otherwise it picks the first active user and reuses or creates a
 * test supplier, a branch (and a company when needed) and a test product. It then writes the
 * purchase header, one detail line and the stock entry, plus movement, kardex and audit rows when
 * those tables exist. Every helper gets the same connection and transaction, so any exception
 * rolls back all of these writes together.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public class FinalTestDataPreparationService
{
    /// <summary>
    /// Used only to get the connection string; each call to PrepararCompraMinimaDePrueba opens its
    /// own connection from it.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Returns a Spanish status message for the caller to show. It throws InvalidOperationException
    /// when the purchase tables are missing or there is no active user. Any other database error is
    /// rethrown after rollback, so a failed run leaves no partial test data.
    /// </summary>
    public string PrepararCompraMinimaDePrueba()
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // Every command below is built with this transaction. SqlClient refuses to run a command
        // on a connection with a pending local transaction unless the command carries that
        // transaction.
        using var transaction = connection.BeginTransaction();

        try
        {
            // Only these two tables are mandatory. Inventory movement, kardex and audit tables are
            // checked later and skipped when absent.
            if (!TablaExiste(connection, transaction, "Compras") ||
                !TablaExiste(connection, transaction, "CompraDetalles"))
            {
                throw new InvalidOperationException(
                    "La estructura de compras no está disponible. Ejecute las actualizaciones SQL antes de preparar datos de prueba.");
            }

            // Contar returns 0 when the table is missing, but the check above already guarantees
            // it exists here.
            var comprasExistentes = Contar(connection, transaction, "Compras");

            // This guard makes the method repeatable: once any purchase exists (test or real), a
            // second run creates nothing. For example, 3 existing purchases produce the message
            // with "3".
            if (comprasExistentes > 0)
            {
                // Nothing was written yet. Committing just ends the transaction before the early
                // return.
                transaction.Commit();
                return $"No se creó compra de prueba porque ya existen compras registradas: {comprasExistentes:N0}.";
            }

            // ObtenerPrimerId orders ascending, so this is the lowest UsuarioId with Activo = 1.
            // It is 0 when the table is missing or no user is active.
            var usuarioId = ObtenerPrimerId(connection, transaction, "Usuarios", "UsuarioId", "Activo = 1");

            if (usuarioId <= 0)
            {
                throw new InvalidOperationException("No hay un usuario activo para registrar la compra de prueba.");
            }

            // These three calls may insert rows. Because they share the transaction, a failure in
            // any later step also removes those rows.
            var proveedorId = AsegurarProveedorPrueba(connection, transaction);
            var sucursalId = AsegurarSucursalPrueba(connection, transaction);
            var productoId = AsegurarProductoPrueba(connection, transaction);

            // With these values, subtotal = 10 × 100 = 1000 and total = 1000 + 0 = 1000.
            var cantidad = 10m;
            var costo = 100m;
            var impuesto = 0m;
            var subtotal = cantidad * costo;
            var total = subtotal + impuesto;

            long compraId;

            // OUTPUT INSERTED.CompraId makes ExecuteScalar return the identity value generated by
            // this insert. Estado, TipoCompra and MetodoPago are fixed for a cash purchase with no
            // credit due date.
            using (var command = new SqlCommand(
                """
                INSERT INTO dbo.Compras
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
                    SYSDATETIME(),
                    @Subtotal,
                    @Impuesto,
                    @Total,
                    'Registrada',
                    'Contado',
                    'Efectivo',
                    NULL
                );
                """,
                connection,
                transaction))
            {
                command.Parameters.AddWithValue("@ProveedorId", proveedorId);
                command.Parameters.AddWithValue("@UsuarioId", usuarioId);
                command.Parameters.AddWithValue("@SucursalId", sucursalId);
                command.Parameters.AddWithValue("@Subtotal", subtotal);
                command.Parameters.AddWithValue("@Impuesto", impuesto);
                command.Parameters.AddWithValue("@Total", total);

                // The id is kept as long because it is reused in the detail row, the stock
                // references and the audit description.
                compraId = Convert.ToInt64(command.ExecuteScalar());
            }

            // The purchase has exactly one line, for the test product, carrying the whole quantity
            // and cost.
            using (var command = new SqlCommand(
                """
                INSERT INTO dbo.CompraDetalles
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
                """,
                connection,
                transaction))
            {
                command.Parameters.AddWithValue("@CompraId", compraId);
                command.Parameters.AddWithValue("@ProductoId", productoId);
                command.Parameters.AddWithValue("@Cantidad", cantidad);
                command.Parameters.AddWithValue("@Costo", costo);
                command.Parameters.AddWithValue("@Impuesto", impuesto);
                // Since there is a single line, its TotalLinea equals the header subtotal (1000
                // here).
                command.Parameters.AddWithValue("@TotalLinea", subtotal);

                command.ExecuteNonQuery();
            }

            // Runs after the purchase insert because the movement and kardex references are built
            // from compraId.
            AsegurarEntradaInventario(
                connection,
                transaction,
                productoId,
                sucursalId,
                cantidad,
                costo,
                usuarioId,
                compraId);

            // Audit comes last, after all data rows are written, and still inside the same
            // transaction.
            RegistrarAuditoria(connection, transaction, usuarioId, compraId);

            transaction.Commit();

            // The product code in the message matches the code used by AsegurarProductoPrueba. The
            // format 0.## prints 10m as "10".
            return $"Compra mínima de prueba creada correctamente. Compra #{compraId}. Producto de prueba: SELNOLIA-PRUEBA-COMPRA. Cantidad: {cantidad:0.##}.";
        }
        catch
        {
            // Rollback undoes every insert and update made so far. A bare throw rethrows the
            // original exception with its stack trace intact.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Finds the supplier by its fixed name so repeated runs reuse one row. Only when that lookup
    /// returns 0 does it insert a supplier with placeholder contact data and return the new
    /// ProveedorId from OUTPUT INSERTED.
    /// </summary>
    private int AsegurarProveedorPrueba(SqlConnection connection, SqlTransaction transaction)
    {
        var proveedorExistente = ObtenerPrimerId(
            connection,
            transaction,
            "Proveedores",
            "ProveedorId",
            "Nombre = N'Proveedor Prueba SELNOLIA'");

        if (proveedorExistente > 0)
        {
            return proveedorExistente;
        }

        using var command = new SqlCommand(
            """
            INSERT INTO dbo.Proveedores
            (
                Nombre,
                RNC,
                Telefono,
                Correo,
                Direccion,
                Activo,
                FechaCreacion
            )
            OUTPUT INSERTED.ProveedorId
            VALUES
            (
                N'Proveedor Prueba SELNOLIA',
                N'000000000',
                N'000-000-0000',
                N'pruebas@compania-demo.example',
                N'Dato mínimo creado para pruebas finales SELNOLIA',
                1,
                SYSDATETIME()
            );
            """,
            connection,
            transaction);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Reuses the lowest-id active branch, which need not be a test branch. Only when none is
    /// active does it create "Sucursal Prueba SELNOLIA". That branch needs an EmpresaId, so the
    /// first active company is looked up or created first.
    /// </summary>
    private int AsegurarSucursalPrueba(SqlConnection connection, SqlTransaction transaction)
    {
        var sucursalExistente = ObtenerPrimerId(
            connection,
            transaction,
            "Sucursales",
            "SucursalId",
            "Activo = 1");

        if (sucursalExistente > 0)
        {
            return sucursalExistente;
        }

        var empresaId = ObtenerPrimerId(
            connection,
            transaction,
            "Empresas",
            "EmpresaId",
            "Activo = 1");

        // A result of 0 means the Empresas table has no active row or does not exist. In the
        // second case the insert below fails, and the whole transaction rolls back.
        if (empresaId <= 0)
        {
            // Creates a placeholder company with currency DOP and ImpuestoPorDefecto 18. Its
            // generated id feeds the branch insert below.
            using var empresaCommand = new SqlCommand(
                """
                INSERT INTO dbo.Empresas
                (
                    Nombre,
                    RNC,
                    Direccion,
                    Telefono,
                    Correo,
                    LogoPath,
                    Moneda,
                    ImpuestoPorDefecto,
                    Activo,
                    FechaCreacion
                )
                OUTPUT INSERTED.EmpresaId
                VALUES
                (
                    N'Compañía Demo - Empresa Prueba',
                    N'000000000',
                    N'Dirección prueba SELNOLIA',
                    N'000-000-0000',
                    N'pruebas@compania-demo.example',
                    NULL,
                    N'DOP',
                    18,
                    1,
                    SYSDATETIME()
                );
                """,
                connection,
                transaction);

            empresaId = Convert.ToInt32(empresaCommand.ExecuteScalar());
        }

        using var command = new SqlCommand(
            """
            INSERT INTO dbo.Sucursales
            (
                EmpresaId,
                Nombre,
                Direccion,
                Telefono,
                Activo,
                FechaCreacion
            )
            OUTPUT INSERTED.SucursalId
            VALUES
            (
                @EmpresaId,
                N'Sucursal Prueba SELNOLIA',
                N'Dirección prueba SELNOLIA',
                N'000-000-0000',
                1,
                SYSDATETIME()
            );
            """,
            connection,
            transaction);

        // empresaId is always positive at this point, whether it came from the lookup or from the
        // insert above.
        command.Parameters.AddWithValue("@EmpresaId", empresaId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Looks up the product by its code so repeated runs share one product. A new product is
    /// created with cost 100 (the same as the purchase cost), price 150 and no category, brand or
    /// unit. Lot and expiry tracking are off.
    /// </summary>
    private int AsegurarProductoPrueba(SqlConnection connection, SqlTransaction transaction)
    {
        var productoExistente = ObtenerPrimerId(
            connection,
            transaction,
            "Productos",
            "ProductoId",
            "Codigo = N'SELNOLIA-PRUEBA-COMPRA'");

        if (productoExistente > 0)
        {
            return productoExistente;
        }

        using var command = new SqlCommand(
            """
            INSERT INTO dbo.Productos
            (
                Codigo,
                Nombre,
                Descripcion,
                CategoriaId,
                MarcaId,
                UnidadMedidaId,
                Costo,
                Precio,
                ITBIS,
                ManejaLote,
                ManejaVencimiento,
                Activo,
                FechaCreacion
            )
            OUTPUT INSERTED.ProductoId
            VALUES
            (
                N'SELNOLIA-PRUEBA-COMPRA',
                N'Producto Prueba Compra SELNOLIA',
                N'Producto técnico creado para validar flujo mínimo de compras.',
                NULL,
                NULL,
                NULL,
                100,
                150,
                18,
                0,
                0,
                1,
                SYSDATETIME()
            );
            """,
            connection,
            transaction);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Adds the purchased quantity to the stock row for this product and branch. It updates the row
    /// if one exists, or inserts a new one. Then it writes a movement row and a kardex row when
    /// those tables exist. Both use the reference "COMPRA-PRUEBA-{compraId}", for example
    /// "COMPRA-PRUEBA-1".
    /// </summary>
    private void AsegurarEntradaInventario(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId,
        decimal cantidad,
        decimal costo,
        int usuarioId,
        long compraId)
    {
        // These defaults stand for "no inventory row yet". An InventarioId of 0 selects the insert
        // branch below.
        decimal existenciaAnterior = 0;
        var inventarioId = 0;

        using (var command = new SqlCommand(
                   """
                   SELECT TOP 1 InventarioId, Existencia
                   FROM dbo.Inventario
                   WHERE ProductoId = @ProductoId
                     AND SucursalId = @SucursalId;
                   """,
                   connection,
                   transaction))
        {
            command.Parameters.AddWithValue("@ProductoId", productoId);
            command.Parameters.AddWithValue("@SucursalId", sucursalId);

            // The reader is disposed when this block ends. That matters because a connection
            // without multiple active result sets allows only one open reader, and the following
            // commands would fail while it stayed open.
            using var reader = command.ExecuteReader();

            if (reader.Read())
            {
                inventarioId = reader.GetInt32(0);
                existenciaAnterior = reader.GetDecimal(1);
            }
        }

        // Example: an existing row with Existencia 5 becomes 15. With no row, 0 + 10 gives 10.
        var existenciaNueva = existenciaAnterior + cantidad;

        // InventarioId from a row read above is treated as positive. 0 means no row was found.
        if (inventarioId > 0)
        {
            using var updateCommand = new SqlCommand(
                """
                UPDATE dbo.Inventario
                SET Existencia = @ExistenciaNueva
                WHERE InventarioId = @InventarioId;
                """,
                connection,
                transaction);

            updateCommand.Parameters.AddWithValue("@ExistenciaNueva", existenciaNueva);
            updateCommand.Parameters.AddWithValue("@InventarioId", inventarioId);
            updateCommand.ExecuteNonQuery();
        }
        else
        {
            // A new stock row gets Minimo 1 and Maximo 1000, with the purchased quantity as its
            // stock.
            using var insertCommand = new SqlCommand(
                """
                INSERT INTO dbo.Inventario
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
                    @Existencia,
                    1,
                    1000
                );
                """,
                connection,
                transaction);

            insertCommand.Parameters.AddWithValue("@ProductoId", productoId);
            insertCommand.Parameters.AddWithValue("@SucursalId", sucursalId);
            insertCommand.Parameters.AddWithValue("@Existencia", existenciaNueva);
            insertCommand.ExecuteNonQuery();
        }

        // Optional table. Without it, no movement is recorded and no error is raised.
        if (TablaExiste(connection, transaction, "MovimientosInventario"))
        {
            // Records the entry at unit cost 100 and stamps it with the user who registers the
            // purchase.
            using var movimientoCommand = new SqlCommand(
                """
                INSERT INTO dbo.MovimientosInventario
                (
                    ProductoId,
                    SucursalId,
                    TipoMovimiento,
                    Cantidad,
                    CostoUnitario,
                    Referencia,
                    Fecha,
                    UsuarioId
                )
                VALUES
                (
                    @ProductoId,
                    @SucursalId,
                    N'Compra prueba final',
                    @Cantidad,
                    @CostoUnitario,
                    @Referencia,
                    SYSDATETIME(),
                    @UsuarioId
                );
                """,
                connection,
                transaction);

            movimientoCommand.Parameters.AddWithValue("@ProductoId", productoId);
            movimientoCommand.Parameters.AddWithValue("@SucursalId", sucursalId);
            movimientoCommand.Parameters.AddWithValue("@Cantidad", cantidad);
            movimientoCommand.Parameters.AddWithValue("@CostoUnitario", costo);
            movimientoCommand.Parameters.AddWithValue("@Referencia", $"COMPRA-PRUEBA-{compraId}");
            movimientoCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
            movimientoCommand.ExecuteNonQuery();
        }

        // Optional table, checked the same way as the movement table.
        if (TablaExiste(connection, transaction, "Kardex"))
        {
            // Kardex keeps the before and after balances. For a fresh stock row that is
            // ExistenciaAnterior 0, Entrada 10, ExistenciaNueva 10, and Salida is always 0 here.
            using var kardexCommand = new SqlCommand(
                """
                INSERT INTO dbo.Kardex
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
                    N'Compra prueba final',
                    @Referencia,
                    @Entrada,
                    0,
                    @ExistenciaAnterior,
                    @ExistenciaNueva,
                    @UsuarioId,
                    GETDATE()
                );
                """,
                connection,
                transaction);

            kardexCommand.Parameters.AddWithValue("@ProductoId", productoId);
            kardexCommand.Parameters.AddWithValue("@Referencia", $"COMPRA-PRUEBA-{compraId}");
            kardexCommand.Parameters.AddWithValue("@Entrada", cantidad);
            kardexCommand.Parameters.AddWithValue("@ExistenciaAnterior", existenciaAnterior);
            kardexCommand.Parameters.AddWithValue("@ExistenciaNueva", existenciaNueva);
            kardexCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
            kardexCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes one audit event tied to the purchase. It returns silently when AuditoriaEventos does
    /// not exist.
    /// </summary>
    private void RegistrarAuditoria(SqlConnection connection, SqlTransaction transaction, int usuarioId, long compraId)
    {
        if (!TablaExiste(connection, transaction, "AuditoriaEventos"))
        {
            return;
        }

        using var command = new SqlCommand(
            """
            INSERT INTO dbo.AuditoriaEventos
            (
                UsuarioId,
                Modulo,
                Accion,
                Descripcion,
                TablaAfectada,
                RegistroId,
                IP,
                Fecha
            )
            VALUES
            (
                @UsuarioId,
                N'Pruebas finales',
                N'Preparar compra mínima',
                @Descripcion,
                N'Compras',
                @RegistroId,
                NULL,
                SYSDATETIME()
            );
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        command.Parameters.AddWithValue("@Descripcion", $"Se creó compra mínima de prueba para validación comercial. Compra #{compraId}.");
        // RegistroId is sent as text, so compraId 7 is stored as "7".
        command.Parameters.AddWithValue("@RegistroId", compraId.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the smallest id in the dbo table that matches the filter. It returns 0 when the
    /// table does not exist, no row matches or the value is NULL. Callers treat any value above 0
    /// as found.
    /// </summary>
    private int ObtenerPrimerId(
        SqlConnection connection,
        SqlTransaction transaction,
        string tabla,
        string columnaId,
        string where)
    {
        // Checking first means a missing table yields 0 instead of an SQL error, which would abort
        // and roll back the whole preparation.
        if (!TablaExiste(connection, transaction, tabla))
        {
            return 0;
        }

        // Only the table name has closing brackets doubled. columnaId and where go into the SQL
        // text unchanged, and every caller here passes constant strings.
        using var command = new SqlCommand(
            $"""
            SELECT TOP 1 [{columnaId}]
            FROM dbo.[{tabla.Replace("]", "]]")}]
            WHERE {where}
            ORDER BY [{columnaId}];
            """,
            connection,
            transaction);

        var valor = command.ExecuteScalar();

        // ExecuteScalar gives null when no row matches and DBNull when the column value is NULL.
        // Both map to 0.
        return valor is null or DBNull ? 0 : Convert.ToInt32(valor);
    }

    /// <summary>
    /// Counts the rows of a dbo table. It returns 0 when the table does not exist rather than
    /// failing.
    /// </summary>
    private int Contar(SqlConnection connection, SqlTransaction transaction, string tabla)
    {
        if (!TablaExiste(connection, transaction, tabla))
        {
            return 0;
        }

        using var command = new SqlCommand(
            $"SELECT COUNT(1) FROM dbo.[{tabla.Replace("]", "]]")}];",
            connection,
            transaction);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Looks only in the dbo schema, so a table of the same name under another schema counts as
    /// missing. The name is passed as a parameter, and the query runs inside the caller's
    /// transaction like every other command.
    /// </summary>
    private bool TablaExiste(SqlConnection connection, SqlTransaction transaction, string tabla)
    {
        using var command = new SqlCommand(
            """
            SELECT COUNT(1)
            FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_SCHEMA = 'dbo'
              AND TABLE_NAME = @Tabla;
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("@Tabla", tabla);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }
}
