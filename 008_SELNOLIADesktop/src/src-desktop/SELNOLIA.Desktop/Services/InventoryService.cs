/*
 * Lists, queries and changes branch stock in SQL Server, with an alternative mode in which a host
 * client supplies the list and every other operation throws NotSupportedException. Reads capture
 * an InventoryReadScope, open a permission-checked transaction through it and confirm the scope
 * with RequireCurrent before committing. Writes (quick entry and manual adjustment) each run in
 * one transaction. That transaction checks the session user and permission, then locks the
 * inventory row and updates stock and lots. It also writes a movement, a kardex line and an audit
 * outbox event, so all of these commit or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

public class InventoryService : IInventoryPageOperations
{
    /// <summary>
    /// Evaluated on every use through _connectionString, so each new SqlConnection gets the string
    /// current at that moment; in host mode it yields an empty string.
    /// </summary>
    private readonly Func<string> _connection;
    private string _connectionString => _connection();
    private readonly string? _auditDirectory;
    /// <summary>
    /// A non-null reader selects host mode: listing goes to the host and RequireDirectSqlMode
    /// blocks the other operations.
    /// </summary>
    private readonly IInventoryReadClient? _hostReader;

    /// <summary>
    /// Host mode only; the audit directory stays null.
    /// </summary>
    public InventoryService(IInventoryReadClient hostReader)
    {
        _hostReader = hostReader ?? throw new ArgumentNullException(nameof(hostReader));
        _connection = () => string.Empty;
    }

    public InventoryService()
        : this(connectionString: null) { }

    public InventoryService(string? connectionString, string? auditDirectory = null)
    {
        _connection = DatabaseService.BindConnection(connectionString);
        _auditDirectory = auditDirectory;
    }

    public System.Collections.Generic.List<InventoryModel> ObtenerInventario(
        string filtro = "",
        int pagina = 1,
        int tamanoPagina = 500)
    {
        // The host receives filter and paging as given; the length check and clamping below apply
        // only to the SQL path.
        if (_hostReader is not null)
            return _hostReader.Read(filtro, pagina, tamanoPagina)
                .Select(row => new InventoryModel
                {
                    InventarioId = row.InventoryId, ProductoId = row.ProductId, SucursalId = row.BranchId,
                    CodigoProducto = row.Code, NombreProducto = row.Name, Existencia = row.Stock,
                    Minimo = row.Minimum, Maximo = row.Maximum, ManejaLote = row.TracksLot,
                    ManejaVencimiento = row.TracksExpiry, LotesDisponibles = row.ValidLots
                }).ToList();

        // The connection lives until this method returns, covering the whole read transaction.
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        return ObtenerInventarioEnConexion(connection, filtro, pagina, tamanoPagina);
    }

    private static List<InventoryModel> ObtenerInventarioEnConexion(
        SqlConnection connection,
        string filtro,
        int pagina,
        int tamanoPagina)
    {
        // The scope is captured first; its BranchId limits the rows, and the same scope must still
        // be current before the commit.
        var scope = InventoryReadScope.Capture();
        // A null filter becomes empty, which matches every row because it is wrapped as "%%".
        filtro ??= "";
        if (filtro.Length > 150)
            throw new ArgumentException("El filtro de inventario admite hasta 150 caracteres.");

        // The transaction is opened by the scope with View permission and is disposed without
        // commit if anything below throws.
        using var transaction = scope.Begin(connection, InventoryReadPermission.View);
        var items = new List<InventoryModel>();
        // Out-of-range paging is clamped, not rejected: page 0 becomes 1, size 20 becomes 50, and
        // size 5000 becomes 1000. Page 3 with size 100 gives offset 200.
        pagina = Math.Clamp(pagina, 1, 1_000_000);
        tamanoPagina = Math.Clamp(tamanoPagina, 50, 1000);
        var offset = (pagina - 1) * tamanoPagina;

        // LotesDisponibles sums active, positive, unexpired lots of the product in this branch or
        // with no branch. For products that track expiry, undated lots are excluded. The filter
        // also matches a generated code: ProductoId 42 gives TRI-PROD-00000042. Ordering by name
        // then id keeps pages stable.
        const string query = """
            SELECT
                i.InventarioId,
                i.ProductoId,
                i.SucursalId,
                p.Codigo,
                p.Nombre,
                i.Existencia,
                i.Minimo,
                i.Maximo,
                p.ManejaLote,
                p.ManejaVencimiento,
                ISNULL(l.LotesDisponibles, 0) AS LotesDisponibles
            FROM Inventario i
            INNER JOIN Productos p
                ON p.ProductoId = i.ProductoId
            OUTER APPLY
            (
                SELECT SUM(lx.Cantidad) AS LotesDisponibles
                FROM Lotes lx
                WHERE lx.ProductoId = i.ProductoId
                  AND (lx.SucursalId = i.SucursalId OR lx.SucursalId IS NULL)
                  AND lx.Activo = 1
                  AND lx.Cantidad > 0
                  AND (p.ManejaVencimiento = 0 OR lx.FechaVencimiento IS NOT NULL)
                  AND (lx.FechaVencimiento IS NULL OR lx.FechaVencimiento >= CAST(GETDATE() AS date))
            ) l
            WHERE i.SucursalId=@Sucursal AND (p.Nombre LIKE @Filtro
               OR p.Codigo LIKE @Filtro
               OR ISNULL(p.CodigoBarra, '') LIKE @Filtro
               OR CONCAT('TRI-PROD-', RIGHT(CONCAT('00000000', p.ProductoId), 8)) LIKE @Filtro)
            ORDER BY p.Nombre, i.InventarioId
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
        """;

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@Sucursal", scope.BranchId);
        // Characters such as % or _ inside filtro keep their LIKE meaning, since only the
        // surrounding wildcards are added.
        command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");
        command.Parameters.AddWithValue("@Offset", offset);
        command.Parameters.AddWithValue("@PageSize", tamanoPagina);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position, so they must stay in the SELECT order; a null code or
            // name becomes an empty string.
            items.Add(new InventoryModel
            {
                InventarioId = reader.GetInt32(0),
                ProductoId = reader.GetInt32(1),
                SucursalId = reader.GetInt32(2),
                CodigoProducto = reader.IsDBNull(3) ? "" : reader.GetString(3),
                NombreProducto = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Existencia = reader.GetDecimal(5),
                Minimo = reader.GetDecimal(6),
                Maximo = reader.GetDecimal(7),
                ManejaLote = reader.GetBoolean(8),
                ManejaVencimiento = reader.GetBoolean(9),
                LotesDisponibles = reader.GetDecimal(10)
            });
        }
        // The reader must be closed before the transaction can be committed on this connection.
        // RequireCurrent then confirms the captured scope still holds; if it throws, nothing is
        // committed.
        reader.Close();
        scope.RequireCurrent();
        transaction.Commit();

        return items;
    }

    public decimal ObtenerExistenciaDisponible(int productoId, int sucursalId)
    {
        // Only picks one figure from the availability model, so it has the same checks and
        // exceptions as the method below.
        return ObtenerDisponibilidadVenta(productoId, sucursalId).DisponibleParaVenta;
    }

    public InventoryAvailabilityModel ObtenerDisponibilidadVenta(
        int productoId,
        int sucursalId)
    {
        // Availability needs direct SQL, so host mode throws here.
        RequireDirectSqlMode();

        var scope = InventoryReadScope.Capture();
        // Only the scope's own branch may be queried; a different sucursalId throws before any
        // connection is opened.
        if (sucursalId != scope.BranchId)
            throw new UnauthorizedAccessException(
                "Solo puede consultar disponibilidad de su sucursal.");
        if (productoId <= 0)
            throw new ArgumentOutOfRangeException(nameof(productoId));

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = scope.Begin(connection, InventoryReadPermission.ForSale);

        // The query starts from Productos, so a product with no inventory row in the branch still
        // returns a row with stock 0. The lot sum uses the same rules as the list query.
        const string query = """
            SELECT
                p.ProductoId,
                @SucursalId AS SucursalId,
                p.ManejaLote,
                p.ManejaVencimiento,
                ISNULL(i.Existencia, 0) AS ExistenciaInventario,
                ISNULL(l.LotesDisponibles, 0) AS LotesDisponibles
            FROM Productos p
            LEFT JOIN Inventario i
                ON i.ProductoId = p.ProductoId
               AND i.SucursalId = @SucursalId
            OUTER APPLY
            (
                SELECT SUM(lx.Cantidad) AS LotesDisponibles
                FROM Lotes lx
                WHERE lx.ProductoId = p.ProductoId
                  AND (lx.SucursalId = @SucursalId OR lx.SucursalId IS NULL)
                  AND lx.Activo = 1
                  AND lx.Cantidad > 0
                  AND (p.ManejaVencimiento = 0 OR lx.FechaVencimiento IS NOT NULL)
                  AND (lx.FechaVencimiento IS NULL OR lx.FechaVencimiento >= CAST(GETDATE() AS date))
            ) l
            WHERE p.ProductoId = @ProductoId;
        """;

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);

        using var reader = command.ExecuteReader();
        InventoryAvailabilityModel result;
        if (reader.Read())
        {
            result = new InventoryAvailabilityModel
            {
                ProductoId = reader.GetInt32(0),
                SucursalId = reader.GetInt32(1),
                ManejaLote = reader.GetBoolean(2),
                ManejaVencimiento = reader.GetBoolean(3),
                ExistenciaInventario = reader.GetDecimal(4),
                LotesDisponibles = reader.GetDecimal(5)
            };
        }
        else
        {
            // No row means the product id does not exist; the model keeps only the two ids and
            // defaults for the rest.
            result = new InventoryAvailabilityModel
            {
                ProductoId = productoId,
                SucursalId = sucursalId
            };
        }
        reader.Close();
        scope.RequireCurrent();
        transaction.Commit();

        return result;
    }

    public void RegistrarEntradaRapida(
        int inventarioId,
        decimal cantidad,
        decimal costoUnitario,
        string referencia,
        int usuarioId,
        string? numeroLote = null,
        DateTime? fechaVencimiento = null)
    {
        // Writes are refused in host mode before a connection is opened.
        RequireDirectSqlMode();
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        RegistrarEntradaEnConexion(
            connection, inventarioId, cantidad, costoUnitario, referencia,
            usuarioId, numeroLote, fechaVencimiento);
    }

    private static void RegistrarEntradaEnConexion(
        SqlConnection connection,
        int inventarioId,
        decimal cantidad,
        decimal costoUnitario,
        string referencia,
        int usuarioId,
        string? numeroLote,
        DateTime? fechaVencimiento)
    {
        // Validation happens before the transaction: the inventory id and quantity must be
        // positive, and the cost may be zero but not negative.
        if (inventarioId <= 0)
            throw new ArgumentException("Seleccione un producto del inventario.");
        if (cantidad <= 0)
            throw new ArgumentException("La cantidad de entrada debe ser mayor que cero.");
        if (costoUnitario < 0)
            throw new ArgumentException("El costo no puede ser negativo.");

        // A blank reference gets a default text; otherwise it is trimmed and used in the movement,
        // kardex and audit rows.
        referencia = string.IsNullOrWhiteSpace(referencia)
            ? "Entrada rápida de inventario"
            : referencia.Trim();

        // Any exception inside the try rolls back every write of this entry and is rethrown to the
        // caller.
        using var transaction = connection.BeginTransaction();

        try
        {
            // Runs inside the transaction so the permission check shares its connection; it fails
            // unless usuarioId is the session user.
            RequireInventoryChange(connection, transaction, usuarioId);

            // Reads the row under UPDLOCK, HOLDLOCK, so concurrent writers of the same row wait
            // for this commit; its Existencia is the base for the new stock.
            var inventario = ObtenerInventarioParaActualizar(
                connection,
                transaction,
                inventarioId);

            // The locked row must belong to the session branch, not just any branch the caller
            // names.
            if (inventario.SucursalId != SessionService.SucursalId)
                throw new UnauthorizedAccessException(
                    "Solo puede modificar inventario de la sucursal de su sesion.");

            // Today's date comes from the database server clock, so lot expiry validation does not
            // depend on the workstation clock.
            using var todayCommand = new SqlCommand(
                "SELECT CAST(SYSDATETIME() AS date)", connection, transaction);
            var today = (DateTime)todayCommand.ExecuteScalar()!;

            InventoryLotRules.ValidateReceipt(
                inventario.ManejaLote,
                inventario.ManejaVencimiento,
                numeroLote,
                fechaVencimiento,
                today);

            // For example, stock 10 plus an entry of 5 stores 15, and the kardex line shows 10 to
            // 15.
            var nuevaExistencia = inventario.Existencia + cantidad;

            ActualizarExistencia(
                connection,
                transaction,
                inventarioId,
                nuevaExistencia);

            // A lot row is added only for products whose lot rules require one; a blank lot number
            // is generated with the "ER" prefix.
            if (SELNOLIA.Desktop.Models.InventoryLotRules.RequiresLot(
                    inventario.ManejaLote, inventario.ManejaVencimiento))
                RegistrarLoteEntrada(
                    connection,
                    transaction,
                    inventario.ProductoId,
                    inventario.SucursalId,
                    cantidad,
                    numeroLote,
                    fechaVencimiento,
                    prefijo: "ER");

            // The movement records the entered quantity and unit cost for this branch.
            RegistrarMovimientoInventario(
                connection,
                transaction,
                inventario.ProductoId,
                inventario.SucursalId,
                tipoMovimiento: "Entrada rápida",
                cantidad: cantidad,
                costoUnitario: costoUnitario,
                referencia: referencia,
                usuarioId: usuarioId);

            RegistrarKardex(
                connection, transaction, inventario.ProductoId, tipoMovimiento: "Entrada",
                referencia: referencia, entrada: cantidad, salida: 0,
                existenciaAnterior: inventario.Existencia,
                existenciaNueva: nuevaExistencia, usuarioId: usuarioId);

            // The audit event is persisted in the same transaction, so it exists only if the stock
            // change commits. A quantity of 2.5 prints as "2.5" and 3 prints as "3".
            AuditOutbox.Persist(connection, new PendingAuditEvent(
                Guid.NewGuid(), usuarioId, "Inventario", "Entrada rápida",
                $"Entrada rápida de {cantidad:0.##} unidad(es). {referencia}",
                inventario.ProductoId.ToString(),
                Environment.MachineName, DateTime.UtcNow), transaction);

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public void AjustarExistencia(
        int inventarioId,
        decimal nuevaExistencia,
        string? motivo,
        int usuarioId)
    {
        // Same host-mode restriction as the other writes.
        RequireDirectSqlMode();
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        AjustarEnConexion(connection, inventarioId, nuevaExistencia, motivo, usuarioId);
    }

    private void RequireDirectSqlMode()
    {
        if (_hostReader is not null)
            throw new NotSupportedException(
                "This host client supports inventory listing only.");
    }
    private static void AjustarEnConexion(
        SqlConnection connection,
        int inventarioId,
        decimal nuevaExistencia,
        string? motivo,
        int usuarioId)
    {
        // A negative target is rejected, while zero is allowed and empties the stock.
        if (inventarioId <= 0)
            throw new ArgumentException("Seleccione un producto del inventario.");
        if (nuevaExistencia < 0)
            throw new ArgumentException("La existencia no puede ser negativa.");

        motivo = string.IsNullOrWhiteSpace(motivo)
            ? "Ajuste manual de inventario"
            : motivo.Trim();

        // One transaction covers the stock, lots, movement, kardex and audit rows; a failure in
        // any of them undoes all of them.
        using var transaction = connection.BeginTransaction();

        try
        {
            RequireInventoryChange(connection, transaction, usuarioId);

            var inventario = ObtenerInventarioParaActualizar(
                connection,
                transaction,
                inventarioId);

            if (inventario.SucursalId != SessionService.SucursalId)
                throw new UnauthorizedAccessException(
                    "Solo puede modificar inventario de la sucursal de su sesion.");

            // The difference decides direction: stock 12 adjusted to 8 gives -4, so the movement
            // records 4 and the kardex records an outflow of 4.
            var diferencia = nuevaExistencia - inventario.Existencia;

            // No change means nothing is written; the undisposed-of commit leaves the transaction
            // uncommitted and it is rolled back on disposal, releasing the row lock.
            if (diferencia == 0)
                return;

            ActualizarExistencia(
                connection,
                transaction,
                inventarioId,
                nuevaExistencia);

            // For lot-tracked products the lots are brought down to the new stock. A target above
            // the current lot total throws, which rolls back the stock update made just above.
            if (SELNOLIA.Desktop.Models.InventoryLotRules.RequiresLot(
                    inventario.ManejaLote, inventario.ManejaVencimiento))
                ReconciliarLotesConExistencia(
                    connection,
                    transaction,
                    inventario.ProductoId,
                    inventario.SucursalId,
                    nuevaExistencia,
                    inventario.ManejaVencimiento);

            // Adjustments carry no cost, so the cost column is stored as NULL.
            RegistrarMovimientoInventario(
                connection,
                transaction,
                inventario.ProductoId,
                inventario.SucursalId,
                tipoMovimiento: "Ajuste",
                cantidad: Math.Abs(diferencia),
                costoUnitario: null,
                referencia: motivo,
                usuarioId: usuarioId);

            // A positive difference goes to Entrada and a negative one to Salida, each as a
            // non-negative amount.
            RegistrarKardex(
                connection,
                transaction,
                inventario.ProductoId,
                tipoMovimiento: "Ajuste",
                referencia: motivo,
                entrada: diferencia > 0 ? diferencia : 0,
                salida: diferencia < 0 ? Math.Abs(diferencia) : 0,
                existenciaAnterior: inventario.Existencia,
                existenciaNueva: nuevaExistencia,
                usuarioId: usuarioId);

            // The audit text records both the old and the new stock.
            AuditOutbox.Persist(connection, new PendingAuditEvent(
                Guid.NewGuid(), usuarioId, "Inventario", "Ajuste",
                $"Existencia ajustada de {inventario.Existencia:0.##} a {nuevaExistencia:0.##}. {motivo}",
                inventario.ProductoId.ToString(),
                Environment.MachineName, DateTime.UtcNow), transaction);

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }
    private static void RequireInventoryChange(SqlConnection connection,
        SqlTransaction transaction, int usuarioId)
    {
        // The caller's user id must be positive and equal to the session user, and the session
        // must have a branch, before the permission lookup runs.
        if (usuarioId <= 0 || usuarioId != SessionService.UsuarioId
            || SessionService.SucursalId <= 0)
            throw new UnauthorizedAccessException("El movimiento debe pertenecer "
                + "al usuario y sucursal de la sesion actual.");
        // The "Administrar" permission on "Inventario" is checked on the same connection and
        // transaction.
        ReturnWorkflowService.Require(connection, transaction,
            "Inventario", "Administrar");
    }

    private static InventoryIdentity ObtenerInventarioParaActualizar(
        SqlConnection connection,
        SqlTransaction transaction,
        int inventarioId)
    {
        // UPDLOCK with HOLDLOCK keeps the row locked until the transaction ends, so the stock read
        // here cannot change before the update.
        const string query = """
            SELECT
                i.InventarioId,
                i.ProductoId,
                i.SucursalId,
                i.Existencia,
                p.ManejaLote,
                p.ManejaVencimiento
            FROM Inventario i WITH (UPDLOCK, HOLDLOCK)
            INNER JOIN Productos p ON p.ProductoId = i.ProductoId
            WHERE i.InventarioId = @InventarioId;
        """;

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@InventarioId", inventarioId);

        using var reader = command.ExecuteReader();
        // A missing id throws, which the caller's catch turns into a rollback.
        if (!reader.Read())
            throw new InvalidOperationException(
                "No se encontró el registro de inventario seleccionado.");

        // The reader is disposed when this method returns, which frees the connection for the
        // commands that follow.
        return new InventoryIdentity
        {
            InventarioId = reader.GetInt32(0),
            ProductoId = reader.GetInt32(1),
            SucursalId = reader.GetInt32(2),
            Existencia = reader.GetDecimal(3),
            ManejaLote = reader.GetBoolean(4),
            ManejaVencimiento = reader.GetBoolean(5)
        };
    }

    private static void ActualizarExistencia(
        SqlConnection connection,
        SqlTransaction transaction,
        int inventarioId,
        decimal existencia)
    {
        // Row existence was already confirmed under lock, so the affected-row count is not
        // checked.
        const string query = """
            UPDATE Inventario
            SET Existencia = @Existencia
            WHERE InventarioId = @InventarioId;
        """;

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@InventarioId", inventarioId);
        command.Parameters.AddWithValue("@Existencia", existencia);
        command.ExecuteNonQuery();
    }

    private static void RegistrarLoteEntrada(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId,
        decimal cantidad,
        string? numeroLote,
        DateTime? fechaVencimiento,
        string prefijo)
    {
        // A blank lot number is generated from the prefix, the product id and the local time to
        // the second, for example "ER-42-" followed by 14 digits.
        numeroLote = string.IsNullOrWhiteSpace(numeroLote)
            ? $"{prefijo}-{productoId}-{DateTime.Now:yyyyMMddHHmmss}"
            : numeroLote.Trim();

        const string query = """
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

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);
        command.Parameters.AddWithValue("@NumeroLote", numeroLote);
        // Only the date part of the expiry is stored; no expiry stores NULL.
        command.Parameters.AddWithValue(
            "@FechaVencimiento",
            fechaVencimiento.HasValue ? fechaVencimiento.Value.Date : DBNull.Value);
        command.Parameters.AddWithValue("@Cantidad", cantidad);
        command.ExecuteNonQuery();
    }

    private static decimal ObtenerCantidadLotesVigentes(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId,
        bool tracksExpiry)
    {
        // Uses the same lot filter as the read queries, but with locks, so the total cannot change
        // before the reconciliation updates. ISNULL returns 0 when no lot qualifies.
        const string query = """
            SELECT ISNULL(SUM(Cantidad), 0)
            FROM Lotes WITH (UPDLOCK, HOLDLOCK)
            WHERE ProductoId = @ProductoId
              AND (SucursalId = @SucursalId OR SucursalId IS NULL)
              AND Activo = 1
              AND Cantidad > 0
              AND (@TracksExpiry = 0 OR FechaVencimiento IS NOT NULL)
              AND (FechaVencimiento IS NULL OR FechaVencimiento >= CAST(GETDATE() AS date));
        """;

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);
        command.Parameters.AddWithValue("@TracksExpiry", tracksExpiry);

        // The result is converted to decimal, with 0 used if the scalar comes back null.
        return Convert.ToDecimal(command.ExecuteScalar() ?? 0m);
    }

    private static void ReconciliarLotesConExistencia(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId,
        decimal existenciaObjetivo,
        bool tracksExpiry)
    {
        // Compares the target stock with the quantity held in valid lots.
        var cantidadLotes = ObtenerCantidadLotesVigentes(
            connection,
            transaction,
            productoId,
            sucursalId,
            tracksExpiry);

        // With lots totalling 30, a target of 20 gives -10, so 10 must be removed from lots; a
        // target of 35 gives +5 and throws below.
        var diferencia = existenciaObjetivo - cantidadLotes;

        // The shortfall is not invented as a new lot, because that lot would have no number or
        // expiry; the caller must register an entry instead.
        if (diferencia > 0)
            throw new InvalidOperationException(
                "El ajuste requiere identificar el lote y su vencimiento real. " +
                "Registre una entrada con esos datos; no se crearan lotes sin trazabilidad.");

        // Equal totals need no lot change.
        if (diferencia >= 0)
            return;

        var aReducir = Math.Abs(diferencia);

        var lotes = new List<(int LoteId, decimal Cantidad)>();

        // Dated lots come first, earliest expiry first, with undated lots last and LoteId breaking
        // ties, so the lots closest to expiry are reduced first.
        const string query = """
            SELECT LoteId, Cantidad
            FROM Lotes WITH (UPDLOCK, HOLDLOCK)
            WHERE ProductoId = @ProductoId
              AND (SucursalId = @SucursalId OR SucursalId IS NULL)
              AND Activo = 1
              AND Cantidad > 0
              AND (@TracksExpiry = 0 OR FechaVencimiento IS NOT NULL)
              AND (FechaVencimiento IS NULL OR FechaVencimiento >= CAST(GETDATE() AS date))
            ORDER BY
                CASE WHEN FechaVencimiento IS NULL THEN 1 ELSE 0 END,
                FechaVencimiento,
                LoteId;
        """;

        // The reader is confined to this block so it is closed before the update commands run on
        // the same connection.
        using (var consulta = new SqlCommand(query, connection, transaction))
        {
            consulta.Parameters.AddWithValue("@ProductoId", productoId);
            consulta.Parameters.AddWithValue("@SucursalId", sucursalId);
            consulta.Parameters.AddWithValue("@TracksExpiry", tracksExpiry);

            using var reader = consulta.ExecuteReader();
            while (reader.Read())
                lotes.Add((reader.GetInt32(0), reader.GetDecimal(1)));
        }

        // Reducing 10 from lots of 4 and 8 takes the whole first lot, which is deactivated, then 6
        // from the second, which keeps 2; the loop stops once nothing is left.
        foreach (var lote in lotes)
        {
            if (aReducir <= 0)
                break;

            var rebaja = Math.Min(aReducir, lote.Cantidad);

            // The CASE sees Cantidad before the SET applies, so a lot reduced to zero or below is
            // also marked inactive.
            const string update = """
                UPDATE Lotes
                SET Cantidad = Cantidad - @Cantidad,
                    Activo = CASE WHEN Cantidad - @Cantidad <= 0 THEN 0 ELSE Activo END
                WHERE LoteId = @LoteId;
            """;

            using var command = new SqlCommand(update, connection, transaction);
            command.Parameters.AddWithValue("@Cantidad", rebaja);
            command.Parameters.AddWithValue("@LoteId", lote.LoteId);
            command.ExecuteNonQuery();

            aReducir -= rebaja;
        }
    }

    private static void RegistrarMovimientoInventario(
        SqlConnection connection,
        SqlTransaction transaction,
        int productoId,
        int sucursalId,
        string tipoMovimiento,
        decimal cantidad,
        decimal? costoUnitario,
        string referencia,
        int usuarioId)
    {
        // The movement date is taken from the server with SYSDATETIME, not from the client.
        const string query = """
            INSERT INTO MovimientosInventario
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
                @TipoMovimiento,
                @Cantidad,
                @CostoUnitario,
                @Referencia,
                SYSDATETIME(),
                @UsuarioId
            );
        """;

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);
        command.Parameters.AddWithValue("@TipoMovimiento", tipoMovimiento);
        command.Parameters.AddWithValue("@Cantidad", cantidad);
        command.Parameters.AddWithValue(
            "@CostoUnitario",
            costoUnitario.HasValue ? costoUnitario.Value : DBNull.Value);
        command.Parameters.AddWithValue("@Referencia", referencia);
        // A non-positive user id is stored as NULL instead of an invalid reference.
        command.Parameters.AddWithValue("@UsuarioId", usuarioId > 0 ? usuarioId : DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static void RegistrarKardex(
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
        // Kardex rows carry no branch column; the date comes from the server's GETDATE.
        const string query = """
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

        using var command = new SqlCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@TipoMovimiento", tipoMovimiento);
        command.Parameters.AddWithValue("@Referencia", referencia);
        command.Parameters.AddWithValue("@Entrada", entrada);
        command.Parameters.AddWithValue("@Salida", salida);
        command.Parameters.AddWithValue("@ExistenciaAnterior", existenciaAnterior);
        command.Parameters.AddWithValue("@ExistenciaNueva", existenciaNueva);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId > 0 ? usuarioId : DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A snapshot of the locked inventory row plus the product's lot flags, used by both write
    /// paths for their checks and computations.
    /// </summary>
    private sealed class InventoryIdentity
    {
        public int InventarioId { get; set; }
        public int ProductoId { get; set; }
        public int SucursalId { get; set; }
        public decimal Existencia { get; set; }
        public bool ManejaLote { get; set; }
        public bool ManejaVencimiento { get; set; }
    }
}
