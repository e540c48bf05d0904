/*
 * Manages presale orders ("preventas") as they move from the seller to the cash desk, using SQL
 * Server tables for headers, detail lines, employees and sale commissions. A seller calls
 * EnviarACaja to store a presale in state 'EnviadaCaja'. The cash desk lists pending ones with
 * ObtenerPendientesCaja, claims one with ObtenerParaCobro (state 'EnCobro'), and either hands it
 * back with LiberarCobro or closes it with CompletarCobro (state 'Facturada', linked to a sale,
 * commission recorded). Each public method opens its own connection, and the multi-step writes run
 * inside one transaction that is rolled back on any exception.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using SELNOLIA.Desktop.Models; 
namespace SELNOLIA.Desktop.Services; 

public sealed class PreventaService
{
    /// <summary>
    /// Only the connection string is taken from this service; no connection is kept between calls.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Set only after EnviarACaja commits, so it never points at a presale that was rolled back.
    /// </summary>
    public long UltimaPreventaId { get; private set; }

    /// <summary>
    /// Builds "PV-" plus the current local date and time to the second, plus a random suffix from
    /// 100 to 998. Uniqueness is not guaranteed here; GenerarNumeroUnico checks it against the
    /// table.
    /// </summary>
    public string GenerarNumeroPreventa()
    {
        return $"PV-{DateTime.Now:yyyyMMdd-HHmmss}-{Random.Shared.Next(100, 999)}";
    }

    public List<PreventaCajaModel> ObtenerPendientesCaja(int sucursalId)
    {
        // Both COALESCE chains end in a literal, so Cliente and Vendedor are never NULL and
        // GetString is safe. A sucursalId of 0 or less returns every branch. For sucursalId 3,
        // rows with SucursalId 3 or NULL are returned, oldest send time first.
        const string sql = """
SELECT
    p.PreventaId,
    p.NumeroPreventa,
    COALESCE(c.Nombre, NULLIF(p.ClienteNombre, ''), 'Consumidor final') AS Cliente,
    COALESCE(u.Nombre, u.UsuarioLogin, CONCAT('Usuario #', p.VendedorUsuarioId)) AS Vendedor,
    ISNULL(p.FechaEnvioCaja, p.FechaCreacion) AS FechaEnvioCaja,
    p.Total,
    p.Estado
FROM Preventas p
LEFT JOIN Clientes c ON c.ClienteId = p.ClienteId
LEFT JOIN Usuarios u ON u.UsuarioId = p.VendedorUsuarioId
WHERE p.Estado IN ('EnviadaCaja', 'EnCobro')
  AND (@SucursalId <= 0 OR ISNULL(p.SucursalId, @SucursalId) = @SucursalId)
ORDER BY ISNULL(p.FechaEnvioCaja, p.FechaCreacion);
""";

        var result = new List<PreventaCajaModel>();
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new PreventaCajaModel
            {
                PreventaId = reader.GetInt64(0),
                NumeroPreventa = reader.GetString(1),
                Cliente = reader.GetString(2),
                Vendedor = reader.GetString(3),
                FechaEnvioCaja = reader.GetDateTime(4),
                Total = reader.GetDecimal(5),
                Estado = reader.GetString(6)
            });
        }

        return result;
    }

    /// <summary>
    /// Claims a presale for the cash desk and returns its header and lines. The UPDLOCK, ROWLOCK
    /// read holds the row until commit, so two cashiers claiming the same presale take turns rather
    /// than both reading it at once. A presale already 'EnCobro' can be reopened.
    /// </summary>
    public (long PreventaId, int? ClienteId, string ClienteNombre, int VendedorUsuarioId, List<VentaItemModel> Items) ObtenerParaCobro(long preventaId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var transaction = connection.BeginTransaction();
        try
        {
            const string preventaSql = """
SELECT PreventaId, ClienteId, ISNULL(ClienteNombre, ''), VendedorUsuarioId, Estado
FROM Preventas WITH (UPDLOCK, ROWLOCK)
WHERE PreventaId = @PreventaId;
""";
            long id;
            int? clienteId;
            string clienteNombre;
            int vendedorId;
            string estado;
            using (var command = new SqlCommand(preventaSql, connection, transaction))
            {
                command.Parameters.AddWithValue("@PreventaId", preventaId);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) throw new InvalidOperationException("La preventa seleccionada no existe.");
                id = reader.GetInt64(0);
                // ClienteId may be NULL for walk-in customers, whereas ClienteNombre was already
                // turned into '' by ISNULL in the query.
                clienteId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
                clienteNombre = reader.GetString(2);
                vendedorId = reader.GetInt32(3);
                estado = reader.GetString(4);
            }
            // Any state other than the two pending ones, such as 'Facturada', stops the claim
            // before anything is written.
            if (estado is not ("EnviadaCaja" or "EnCobro")) throw new InvalidOperationException("La preventa ya no está disponible para cobro.");

            const string detalleSql = """
SELECT
    ProductoId,
    ProductoNombre,
    Cantidad,
    PrecioUnitario,
    Descuento,
    Impuesto
FROM PreventaDetalles
WHERE PreventaId = @PreventaId
ORDER BY PreventaDetalleId;
""";
            var items = new List<VentaItemModel>();
            using (var command = new SqlCommand(detalleSql, connection, transaction))
            {
                command.Parameters.AddWithValue("@PreventaId", preventaId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    items.Add(new VentaItemModel
                    {
                        ProductoId = reader.GetInt32(0),
                        Producto = reader.GetString(1),
                        Cantidad = reader.GetDecimal(2),
                        Precio = reader.GetDecimal(3),
                        Descuento = reader.GetDecimal(4),
                        Impuesto = reader.GetDecimal(5)
                    });
                }
            }
            // Throwing here rolls back the transaction and releases the row lock without marking
            // the presale as being charged.
            if (items.Count == 0) throw new InvalidOperationException("La preventa no tiene detalle de productos.");

            const string claimSql = """
UPDATE Preventas
SET Estado = 'EnCobro',
    CajaUsuarioId = @CajaUsuarioId,
    ActualizadoPorUsuarioId = @CajaUsuarioId
WHERE PreventaId = @PreventaId
  AND Estado IN ('EnviadaCaja', 'EnCobro');
""";
            using (var command = new SqlCommand(claimSql, connection, transaction))
            {
                command.Parameters.AddWithValue("@PreventaId", preventaId);
                // The claiming cashier comes from the current session, not from a parameter.
                command.Parameters.AddWithValue("@CajaUsuarioId", SessionService.UsuarioId);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return (id, clienteId, clienteNombre, vendedorId, items);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Marks the presale as invoiced against an already created sale and records the seller's
    /// commission in the same transaction. Both happen or neither does.
    /// </summary>
    public void CompletarCobro(long preventaId, long ventaId, int cajeroUsuarioId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var transaction = connection.BeginTransaction();
        try
        {
            const string sql = """
UPDATE Preventas
SET Estado = 'Facturada',
    VentaId = @VentaId,
    CajaUsuarioId = @CajeroUsuarioId,
    FechaCobro = SYSDATETIME(),
    ActualizadoPorUsuarioId = @CajeroUsuarioId
WHERE PreventaId = @PreventaId
  AND Estado IN ('EnviadaCaja', 'EnCobro');
""";
            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@PreventaId", preventaId);
            command.Parameters.AddWithValue("@VentaId", ventaId);
            command.Parameters.AddWithValue("@CajeroUsuarioId", cajeroUsuarioId);
            // Zero rows means the presale is no longer pending, for example because it was already
            // invoiced. The exception then rolls back, so no commission is written.
            var updated = command.ExecuteNonQuery();
            if (updated == 0)
                throw new InvalidOperationException("La preventa no pudo cerrarse porque ya no está pendiente.");

            RegistrarComisionSiAplica(connection, transaction, preventaId, ventaId, cajeroUsuarioId);

            transaction.Commit();
            // Audit is written only after the commit, so a failed close leaves no audit entry.
            new AuditoriaService(null, null).Registrar("Preventa", "Facturar", $"Preventa #{preventaId} convertida en venta #{ventaId}.", preventaId.ToString());
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Read-only check, without locking, that a presale exists, is pending and has at least one
    /// line.
    /// </summary>
    public void ValidarPreparadaParaCobro(long preventaId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        // The LEFT JOIN keeps a presale with no lines as one row counting 0. Filtering on one
        // PreventaId gives a single group, so at most one row comes back.
        const string sql = """
SELECT
    p.Estado,
    COUNT(d.PreventaDetalleId) AS Lineas
FROM Preventas p
LEFT JOIN PreventaDetalles d ON d.PreventaId = p.PreventaId
WHERE p.PreventaId = @PreventaId
GROUP BY p.Estado;
""";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@PreventaId", preventaId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("La preventa seleccionada ya no existe.");

        var estado = reader.GetString(0);
        var lineas = reader.GetInt32(1);

        if (estado is not ("EnviadaCaja" or "EnCobro"))
            throw new InvalidOperationException("La preventa ya no está disponible para cobrar.");

        if (lineas == 0)
            throw new InvalidOperationException("La preventa no tiene productos para cobrar.");
    }

    /// <summary>
    /// Returns a claimed presale to the queue, but only if it is 'EnCobro' and unowned or owned by
    /// this cashier. Otherwise nothing changes, and no error is raised.
    /// </summary>
    public void LiberarCobro(long preventaId, int cajeroUsuarioId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        const string sql = """
UPDATE Preventas
SET Estado = 'EnviadaCaja',
    CajaUsuarioId = NULL,
    ActualizadoPorUsuarioId = @UsuarioId
WHERE PreventaId = @PreventaId
  AND Estado = 'EnCobro'
  AND (CajaUsuarioId IS NULL OR CajaUsuarioId = @UsuarioId);
""";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@PreventaId", preventaId);
        command.Parameters.AddWithValue("@UsuarioId", cajeroUsuarioId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Validates the lines, then inserts the header and every line in one transaction and returns
    /// the new PreventaId. A sucursalId of 0 or less is stored as branch 1, and blank client name
    /// or notes are stored as NULL.
    /// </summary>
    public long EnviarACaja(int? clienteId, string clienteNombre, int vendedorUsuarioId, int sucursalId, IReadOnlyCollection<VentaItemModel> items, string observaciones = "")
    {
        if (vendedorUsuarioId <= 0) throw new ArgumentException("No existe un usuario vendedor válido en la sesión.");
        if (items.Count == 0) throw new ArgumentException("La preventa no tiene productos.");
        // Quantity must be positive; price, discount and tax may be zero but not negative.
        if (items.Any(x => x.ProductoId <= 0 || x.Cantidad <= 0 || x.Precio < 0 || x.Descuento < 0 || x.Impuesto < 0))
            throw new ArgumentException("La preventa contiene productos, cantidades o importes inválidos.");

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var transaction = connection.BeginTransaction();
        try
        {
            var numero = GenerarNumeroUnico(connection, transaction);
            var empleadoId = ObtenerEmpleadoIdPorUsuario(connection, transaction, vendedorUsuarioId);
            // Subtotal is quantity times price before discounts. For two lines (2 x 10) and (1 x
            // 5), it is 25. Discount and tax are per-line amounts simply added up, while Total
            // sums each line's TotalLinea.
            var subtotal = items.Sum(x => x.Cantidad * x.Precio);
            var descuento = items.Sum(x => x.Descuento);
            var impuesto = items.Sum(x => x.Impuesto);
            var total = items.Sum(x => x.TotalLinea);

            const string insertSql = """
INSERT INTO Preventas
    (NumeroPreventa, ClienteId, ClienteNombre, VendedorUsuarioId, VendedorEmpleadoId,
     SucursalId, Estado, Subtotal, Descuento, Impuesto, Total, Observaciones,
     FechaEnvioCaja, CreadoPorUsuarioId)
OUTPUT INSERTED.PreventaId
VALUES
    (@NumeroPreventa, @ClienteId, @ClienteNombre, @VendedorUsuarioId, @VendedorEmpleadoId,
     @SucursalId, 'EnviadaCaja', @Subtotal, @Descuento, @Impuesto, @Total,
     @Observaciones, SYSDATETIME(), @CreadoPorUsuarioId);
""";

            long preventaId;
            using (var command = new SqlCommand(insertSql, connection, transaction))
            {
                command.Parameters.AddWithValue("@NumeroPreventa", numero);
                command.Parameters.AddWithValue("@ClienteId", clienteId.HasValue ? clienteId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@ClienteNombre", string.IsNullOrWhiteSpace(clienteNombre) ? DBNull.Value : clienteNombre.Trim());
                command.Parameters.AddWithValue("@VendedorUsuarioId", vendedorUsuarioId);
                command.Parameters.AddWithValue("@VendedorEmpleadoId", empleadoId.HasValue ? empleadoId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@SucursalId", sucursalId > 0 ? sucursalId : 1);
                command.Parameters.AddWithValue("@Subtotal", subtotal);
                command.Parameters.AddWithValue("@Descuento", descuento);
                command.Parameters.AddWithValue("@Impuesto", impuesto);
                command.Parameters.AddWithValue("@Total", total);
                command.Parameters.AddWithValue("@Observaciones", string.IsNullOrWhiteSpace(observaciones) ? DBNull.Value : observaciones.Trim());
                command.Parameters.AddWithValue("@CreadoPorUsuarioId", vendedorUsuarioId);
                // OUTPUT INSERTED.PreventaId returns the generated key as the scalar result, so no
                // second query is needed.
                preventaId = Convert.ToInt64(command.ExecuteScalar());
            }

            foreach (var item in items)
            {
                const string detalleSql = """
INSERT INTO PreventaDetalles
    (PreventaId, ProductoId, CodigoProducto, ProductoNombre, Cantidad,
     PrecioUnitario, Descuento, Impuesto, Total)
VALUES
    (@PreventaId, @ProductoId, @CodigoProducto, @ProductoNombre, @Cantidad,
     @PrecioUnitario, @Descuento, @Impuesto, @Total);
""";
                using var command = new SqlCommand(detalleSql, connection, transaction);
                command.Parameters.AddWithValue("@PreventaId", preventaId);
                command.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                // The product code column is always left NULL for presale lines.
                command.Parameters.AddWithValue("@CodigoProducto", DBNull.Value);
                command.Parameters.AddWithValue("@ProductoNombre", item.Producto.Trim());
                command.Parameters.AddWithValue("@Cantidad", item.Cantidad);
                command.Parameters.AddWithValue("@PrecioUnitario", item.Precio);
                command.Parameters.AddWithValue("@Descuento", item.Descuento);
                command.Parameters.AddWithValue("@Impuesto", item.Impuesto);
                command.Parameters.AddWithValue("@Total", item.TotalLinea);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            UltimaPreventaId = preventaId;
            new AuditoriaService(null, null).Registrar("Preventa", "EnviarCaja", "Preventa " + numero + " enviada a caja.", preventaId.ToString());
            return preventaId;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Tries up to five candidate numbers, checking each inside the caller's transaction. It throws
    /// if all five already exist, which rolls back the insert.
    /// </summary>
    private string GenerarNumeroUnico(SqlConnection connection, SqlTransaction transaction)
    {
        for (var i = 0; i < 5; i++)
        {
            var candidato = GenerarNumeroPreventa();
            using var command = new SqlCommand("SELECT COUNT(1) FROM Preventas WHERE NumeroPreventa = @Numero;", connection, transaction);
            command.Parameters.AddWithValue("@Numero", candidato);
            if (Convert.ToInt32(command.ExecuteScalar()) == 0) return candidato;
        }
        throw new InvalidOperationException("No fue posible generar un número único de preventa.");
    }

    /// <summary>
    /// Looks up the lowest active EmpleadoId linked to the user. It returns null when there is
    /// none, so the presale is stored without an employee.
    /// </summary>
    private static int? ObtenerEmpleadoIdPorUsuario(SqlConnection connection, SqlTransaction transaction, int usuarioId)
    {
        const string sql = """
SELECT TOP 1 EmpleadoId
FROM Empleados
WHERE UsuarioId = @UsuarioId
  AND Activo = 1
ORDER BY EmpleadoId;
""";
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        var value = command.ExecuteScalar();
        return value is null || value == DBNull.Value ? null : Convert.ToInt32(value);
    }

    private static void RegistrarComisionSiAplica(
        SqlConnection connection,
        SqlTransaction transaction,
        long preventaId,
        long ventaId,
        int cajeroUsuarioId)
    {
        // Inserts one row per matching active employee with commission enabled and a positive
        // percentage, found either by the presale's stored employee or by the seller's user id.
        // Base is the sale total: a total of 1500.00 at 5% gives ROUND(1500.00 * 0.05, 2) = 75.00.
        // NOT EXISTS skips the insert if this sale and presale already have a commission. No
        // qualifying employee means no row, without error.
        const string sql = """
INSERT INTO ComisionesVenta
    (VentaId, PreventaId, VendedorUsuarioId, VendedorEmpleadoId,
     PorcentajeComision, BaseComision, MontoComision, Estado, CreadoPorUsuarioId)
SELECT
    @VentaId,
    p.PreventaId,
    p.VendedorUsuarioId,
    e.EmpleadoId,
    e.PorcentajeComisionVenta,
    v.Total,
    ROUND(v.Total * (e.PorcentajeComisionVenta / 100.0), 2),
    'Pendiente',
    @CajeroUsuarioId
FROM Preventas p
INNER JOIN Ventas v ON v.VentaId = @VentaId
INNER JOIN Empleados e
    ON (e.EmpleadoId = p.VendedorEmpleadoId OR e.UsuarioId = p.VendedorUsuarioId)
   AND e.Activo = 1
   AND e.ComisionActiva = 1
   AND e.PorcentajeComisionVenta > 0
WHERE p.PreventaId = @PreventaId
  AND NOT EXISTS
  (
      SELECT 1
      FROM ComisionesVenta c
      WHERE c.VentaId = @VentaId
        AND c.PreventaId = @PreventaId
  );
""";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@PreventaId", preventaId);
        command.Parameters.AddWithValue("@VentaId", ventaId);
        command.Parameters.AddWithValue("@CajeroUsuarioId", cajeroUsuarioId);
        command.ExecuteNonQuery();
    }
}
