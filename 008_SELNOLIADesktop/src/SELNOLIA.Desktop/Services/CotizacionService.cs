/*
 * Stores and reads quotes in SQL Server: listing with a text filter, reading line items, saving a
 * header with its lines, checking whether an open quote can become a sale, voiding, and
 * bulk-marking expired quotes. Each public method opens its own connection from the connection
 * string supplied by _databaseService. GuardarCotizacion is the only method that uses a
 * transaction; it commits the number, header and lines together, then sets UltimaCotizacionId and
 * writes an audit entry. The conversion checks and ObtenerParaCaja look up one quote through
 * ObtenerCotizacion, which loads the full list and picks the quote by id.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class CotizacionService
{
    private readonly DatabaseService _databaseService = new();
    private readonly AuditoriaService _auditoriaService = new();

    /// <summary>
    /// Set only after a successful commit in GuardarCotizacion. If a save throws, it keeps its
    /// previous value, which is 0 before any save.
    /// </summary>
    public long UltimaCotizacionId { get; private set; }

    /// <summary>
    /// Returns all quotes, newest id first, when the trimmed filter is empty or whitespace-only.
    /// Otherwise it returns quotes whose number, client name or state contains the text, or whose
    /// lines have a product code, barcode or name containing it. For example, " 0012 " becomes
    /// "0012" and is matched as "%0012%".
    /// </summary>
    public List<CotizacionModel> ObtenerCotizaciones(string filtro = "")
    {
        var lista = new List<CotizacionModel>();
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        // The client name falls back from Clientes.Nombre to the stored ClienteNombre, then to
        // 'Cliente general'. Because of this, column 3 is never NULL and GetString can read it
        // directly.
        using var command = new SqlCommand(@"SELECT
    q.CotizacionId,
    q.NumeroCotizacion,
    q.ClienteId,
    ISNULL(c.Nombre, ISNULL(q.ClienteNombre, 'Cliente general')) AS Cliente,
    q.UsuarioId,
    q.SucursalId,
    q.Fecha,
    q.FechaVencimiento,
    q.Subtotal,
    q.Impuesto,
    q.Descuento,
    q.Total,
    q.Estado,
    q.VentaId,
    ISNULL(q.Observaciones, '') AS Observaciones
FROM Cotizaciones q
LEFT JOIN Clientes c ON c.ClienteId = q.ClienteId
WHERE @Filtro = ''
   OR q.NumeroCotizacion LIKE @FiltroLike
   OR ISNULL(c.Nombre, q.ClienteNombre) LIKE @FiltroLike
   OR q.Estado LIKE @FiltroLike
   OR EXISTS (SELECT 1 FROM CotizacionDetalles d INNER JOIN Productos a ON a.ProductoId=d.ProductoId
              WHERE d.CotizacionId=q.CotizacionId AND (a.Codigo LIKE @FiltroLike OR ISNULL(a.CodigoBarra,'') LIKE @FiltroLike OR a.Nombre LIKE @FiltroLike))
ORDER BY q.CotizacionId DESC;", connection);
        // The text is trimmed before both parameters are built, so input made only of spaces
        // matches the "@Filtro = ''" branch.
        var texto = filtro.Trim();
        command.Parameters.AddWithValue("@Filtro", texto);
        command.Parameters.AddWithValue("@FiltroLike", $"%{texto}%");
        // The reader ordinals follow the SELECT column order, so adding or reordering a column
        // means updating every index below.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new CotizacionModel
            {
                CotizacionId = reader.GetInt64(0),
                NumeroCotizacion = reader.GetString(1),
                ClienteId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                Cliente = reader.GetString(3),
                UsuarioId = reader.GetInt32(4),
                SucursalId = reader.GetInt32(5),
                Fecha = reader.GetDateTime(6),
                FechaVencimiento = reader.GetDateTime(7),
                Subtotal = reader.GetDecimal(8),
                Impuesto = reader.GetDecimal(9),
                Descuento = reader.GetDecimal(10),
                Total = reader.GetDecimal(11),
                Estado = reader.GetString(12),
                VentaId = reader.IsDBNull(13) ? null : reader.GetInt64(13),
                Observaciones = reader.GetString(14)
            });
        }
        return lista;
    }

    /// <summary>
    /// Returns the lines of one quote in insertion order. The list is empty for an unknown id or a
    /// quote without lines. A NULL product code comes back as an empty string.
    /// </summary>
    public List<CotizacionDetalleModel> ObtenerDetalle(long cotizacionId)
    {
        var lista = new List<CotizacionDetalleModel>();
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var command = new SqlCommand(@"SELECT
    d.CotizacionDetalleId,
    d.CotizacionId,
    d.ProductoId,
    ISNULL(d.CodigoProducto, '') AS CodigoProducto,
    d.ProductoNombre,
    d.Cantidad,
    d.PrecioUnitario,
    d.Descuento,
    d.Impuesto
FROM CotizacionDetalles d
WHERE d.CotizacionId = @CotizacionId
ORDER BY d.CotizacionDetalleId;", connection);
        command.Parameters.AddWithValue("@CotizacionId", cotizacionId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new CotizacionDetalleModel
            {
                CotizacionDetalleId = reader.GetInt64(0),
                CotizacionId = reader.GetInt64(1),
                ProductoId = reader.GetInt32(2),
                CodigoProducto = reader.GetString(3),
                Producto = reader.GetString(4),
                Cantidad = reader.GetDecimal(5),
                Precio = reader.GetDecimal(6),
                Descuento = reader.GetDecimal(7),
                Impuesto = reader.GetDecimal(8)
            });
        }
        return lista;
    }

    /// <summary>
    /// Returns true or throws; it never returns false. The checks before the connection opens
    /// reject an empty item list, any quantity of zero or less, any negative price, discount or
    /// tax, and an expiry date earlier than today.
    /// </summary>
    public bool GuardarCotizacion(int? clienteId, string clienteNombre, int usuarioId, int sucursalId, DateTime fechaVencimiento,
        List<VentaItemModel> items, string observaciones)
    {
        if (items.Count == 0) throw new ArgumentException("La cotización no tiene productos.");
        if (items.Any(x => x.Cantidad <= 0 || x.Precio < 0 || x.Descuento < 0 || x.Impuesto < 0))
            throw new ArgumentException("La cotización contiene cantidades o importes inválidos.");
        if (fechaVencimiento.Date < DateTime.Today)
            throw new ArgumentException("La fecha de vencimiento no puede ser anterior a hoy.");

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        // Number generation, the header insert and every line insert share this transaction. A
        // failure on any line therefore leaves no partial quote behind.
        using var transaction = connection.BeginTransaction();
        try
        {
            var subtotal = items.Sum(x => x.Cantidad * x.Precio);
            var descuento = items.Sum(x => x.Descuento);
            var impuesto = items.Sum(x => x.Impuesto);
            var total = subtotal - descuento + impuesto;
            // The number is generated inside the transaction, so the lock taken by its query is
            // held until commit or rollback.
            var numero = GenerarNumeroCotizacion(connection, transaction);

            // Fecha comes from the server clock and the state is always 'Abierta'. OUTPUT INSERTED
            // returns the new identity, which ExecuteScalar reads.
            const string cabeceraSql = @"INSERT INTO Cotizaciones
(
    NumeroCotizacion, ClienteId, ClienteNombre, UsuarioId, SucursalId,
    Fecha, FechaVencimiento, Subtotal, Impuesto, Descuento, Total,
    Estado, Observaciones, CreadoPorUsuarioId
)
OUTPUT INSERTED.CotizacionId
VALUES
(
    @NumeroCotizacion, @ClienteId, @ClienteNombre, @UsuarioId, @SucursalId,
    SYSDATETIME(), @FechaVencimiento, @Subtotal, @Impuesto, @Descuento, @Total,
    'Abierta', @Observaciones, @CreadoPorUsuarioId
);";
            using var command = new SqlCommand(cabeceraSql, connection, transaction);
            command.Parameters.AddWithValue("@NumeroCotizacion", numero);
            command.Parameters.AddWithValue("@ClienteId", clienteId.HasValue ? clienteId.Value : DBNull.Value);
            // A blank name is stored as NULL, which is why the list query falls back to 'Cliente
            // general'.
            command.Parameters.AddWithValue("@ClienteNombre", string.IsNullOrWhiteSpace(clienteNombre) ? DBNull.Value : clienteNombre.Trim());
            command.Parameters.AddWithValue("@UsuarioId", usuarioId);
            command.Parameters.AddWithValue("@SucursalId", sucursalId);
            // Only the date part is stored, so a quote stays valid for the whole of its expiry
            // day.
            command.Parameters.AddWithValue("@FechaVencimiento", fechaVencimiento.Date);
            command.Parameters.AddWithValue("@Subtotal", subtotal);
            command.Parameters.AddWithValue("@Impuesto", impuesto);
            command.Parameters.AddWithValue("@Descuento", descuento);
            command.Parameters.AddWithValue("@Total", total);
            command.Parameters.AddWithValue("@Observaciones", string.IsNullOrWhiteSpace(observaciones) ? DBNull.Value : observaciones.Trim());
            command.Parameters.AddWithValue("@CreadoPorUsuarioId", usuarioId);
            var cotizacionId = Convert.ToInt64(command.ExecuteScalar());

            foreach (var item in items)
            {
                const string detalleSql = @"INSERT INTO CotizacionDetalles
(
    CotizacionId, ProductoId, CodigoProducto, ProductoNombre,
    Cantidad, PrecioUnitario, Descuento, Impuesto, Total
)
VALUES
(
    @CotizacionId, @ProductoId, @CodigoProducto, @ProductoNombre,
    @Cantidad, @PrecioUnitario, @Descuento, @Impuesto, @Total
);";
                using var detail = new SqlCommand(detalleSql, connection, transaction);
                detail.Parameters.AddWithValue("@CotizacionId", cotizacionId);
                detail.Parameters.AddWithValue("@ProductoId", item.ProductoId);
                // The product code is always written as NULL here, so ObtenerDetalle reports it as
                // an empty string for quotes saved by this method.
                detail.Parameters.AddWithValue("@CodigoProducto", DBNull.Value);
                detail.Parameters.AddWithValue("@ProductoNombre", item.Producto);
                detail.Parameters.AddWithValue("@Cantidad", item.Cantidad);
                detail.Parameters.AddWithValue("@PrecioUnitario", item.Precio);
                detail.Parameters.AddWithValue("@Descuento", item.Descuento);
                detail.Parameters.AddWithValue("@Impuesto", item.Impuesto);
                // The line total is taken from item.TotalLinea as it comes; it is not recomputed
                // from the quantity, price, discount and tax.
                detail.Parameters.AddWithValue("@Total", item.TotalLinea);
                detail.ExecuteNonQuery();
            }

            // Commit comes first, so UltimaCotizacionId and the audit entry are only set for
            // quotes that were actually persisted.
            transaction.Commit();
            UltimaCotizacionId = cotizacionId;
            _auditoriaService.Registrar(usuarioId, "Cotizaciones", "Crear", $"Cotización {numero} registrada por {FormatoMoneda(total)}.", cotizacionId.ToString());
            return true;
        }
        catch
        {
            // The rethrow passes the original exception to the caller after the inserts are
            // undone.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Throws rather than collecting problems. It checks, in this order: the quote exists, its
    /// state is 'Abierta' (case-insensitive), its expiry date is not before today, and its branch
    /// equals SessionService.SucursalId. The first failing check decides the message.
    /// </summary>
    public CotizacionModel ObtenerParaCaja(long cotizacionId)
    {
        var cotizacion = ObtenerCotizacion(cotizacionId) ?? throw new InvalidOperationException("La cotización no existe.");
        if (!cotizacion.Estado.Equals("Abierta", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Solo puede convertir cotizaciones abiertas.");
        if (cotizacion.FechaVencimiento.Date < DateTime.Today)
            throw new InvalidOperationException("La cotización está vencida. Actualice o cree una nueva cotización.");
        if (cotizacion.SucursalId != SessionService.SucursalId)
            throw new InvalidOperationException("La cotizacion pertenece a otra sucursal.");
        return cotizacion;
    }

    /// <summary>
    /// Ejecuta validaciones comerciales e inventario previas a la conversión.
    /// No registra stock; sólo informa riesgos.
    /// </summary>
    public List<string> ValidarConversionAVenta(long cotizacionId, int usuarioId)
    {
        // Collects every problem instead of throwing; an empty list means nothing was found. It
        // stops early only when the quote does not exist. Unlike ObtenerParaCaja, it does not
        // compare the branch with the session.
        var problemas = new List<string>();
        var cotizacion = ObtenerCotizacion(cotizacionId);
        if (cotizacion == null) { problemas.Add("La cotización seleccionada no existe."); return problemas; }
        if (!cotizacion.Estado.Equals("Abierta", StringComparison.OrdinalIgnoreCase))
            problemas.Add($"La cotización está en estado {cotizacion.Estado}. Solo se pueden convertir cotizaciones abiertas.");
        if (cotizacion.FechaVencimiento.Date < DateTime.Today)
            problemas.Add("La cotización está vencida. Cree una nueva cotización o actualice la vigencia.");

        // Detail lines are mapped back to sale items so VentaService can report stock shortages at
        // the quote's own branch.
        var items = ObtenerDetalle(cotizacionId).Select(x => new VentaItemModel
        {
            ProductoId = x.ProductoId,
            Producto = x.Producto,
            Cantidad = x.Cantidad,
            Precio = x.Precio,
            Descuento = x.Descuento,
            Impuesto = x.Impuesto
        }).ToList();
        if (items.Count == 0) problemas.Add("La cotización no tiene productos.");
        else problemas.AddRange(new VentaService().ObtenerFaltantesInventario(cotizacion.SucursalId, items));

        var cajaService = new CajaService();
        // The open cash register is looked up for the given user at the quote's branch, not the
        // session branch.
        if (cajaService.ObtenerCajaAbierta(usuarioId, cotizacion.SucursalId) == null)
            problemas.Add("No hay caja abierta para registrar la venta contado. Abra caja y luego convierta la cotización.");
        return problemas;
    }

    /// <summary>
    /// The UPDATE applies only to 'Abierta' or 'Vencida' quotes. Zero affected rows means an
    /// unknown id, or a quote that is already voided or in another state, and causes a throw.
    /// Auditing runs only after a successful update.
    /// </summary>
    public void AnularCotizacion(long cotizacionId, int usuarioId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        const string sql = @"UPDATE Cotizaciones
SET Estado = 'Anulada',
    ActualizadoPorUsuarioId = @UsuarioId
WHERE CotizacionId = @CotizacionId
  AND Estado IN ('Abierta', 'Vencida');";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        command.Parameters.AddWithValue("@CotizacionId", cotizacionId);
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("La cotización no puede anularse en su estado actual.");
        _auditoriaService.Registrar(usuarioId, "Cotizaciones", "Anular", $"Cotización #{cotizacionId} anulada.", cotizacionId.ToString());
    }

    /// <summary>
    /// Returns the number of quotes changed. It uses the server's date with a strict less-than, so
    /// a quote expiring today stays open. The other checks in this class use the local
    /// DateTime.Today instead.
    /// </summary>
    public int MarcarVencidas()
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        const string sql = @"UPDATE Cotizaciones
SET Estado = 'Vencida'
WHERE Estado = 'Abierta'
  AND FechaVencimiento < CAST(GETDATE() AS date);";
        using var command = new SqlCommand(sql, connection);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads the full, unfiltered list and picks the matching id, returning null when the id is
    /// absent.
    /// </summary>
    private CotizacionModel? ObtenerCotizacion(long cotizacionId)
        => ObtenerCotizaciones().FirstOrDefault(x => x.CotizacionId == cotizacionId);

    /// <summary>
    /// Builds COT-&lt;local yyyyMMdd&gt;- followed by the count of existing numbers with that
    /// prefix plus one. Three quotes already numbered for the day give suffix 0004. "0000" pads to
    /// at least four digits. UPDLOCK and HOLDLOCK keep the counted range locked in the caller's
    /// transaction, so concurrent saves wait for each other.
    /// </summary>
    private static string GenerarNumeroCotizacion(SqlConnection connection, SqlTransaction transaction)
    {
        var prefijo = $"COT-{DateTime.Now:yyyyMMdd}-";
        const string sql = @"SELECT COUNT(1)
FROM Cotizaciones WITH (UPDLOCK, HOLDLOCK)
WHERE NumeroCotizacion LIKE @Prefijo + '%';";
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Prefijo", prefijo);
        var secuencial = Convert.ToInt32(command.ExecuteScalar()) + 1;
        return prefijo + secuencial.ToString("0000");
    }

    /// <summary>
    /// A new RegionalProfileService is created on each call; it decides the currency text shown in
    /// the audit message.
    /// </summary>
    private static string FormatoMoneda(decimal valor) => new RegionalProfileService().FormatearMoneda(valor);
}
