/*
 * Reads each inventory row of the session's branch with its lot quantities, so that products whose
 * stock disagrees with their lots can be flagged and summarised. Every query first captures the
 * session user, branch and generation through InventoryReadScope. It then opens a transaction that
 * takes a shared application lock and checks the user's active permissions, runs its read, and
 * confirms the session is unchanged before committing. GenerarResumen builds its text on
 * ObtenerDiagnostico. RepararLotesFaltantes only runs a count and never writes; it throws when
 * mismatches exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class InventoryDiagnosticService : IInventoryPageDiagnostics
{
    /// <summary>
    /// Invoked on every read of _connectionString, so each method opens its connection with
    /// whatever string this returns at that moment.
    /// </summary>
    private readonly Func<string> _connection;
    private readonly string? _auditDirectory;
    private string _connectionString => _connection();

    public InventoryDiagnosticService() : this(null, null) { }

    public InventoryDiagnosticService(string? connectionString, string? auditDirectory = null)
    {
    _connection = DatabaseService.BindConnection(connectionString);
        _auditDirectory = auditDirectory;
    }

    public List<InventoryDiagnosticModel> ObtenerDiagnostico(string filtro = "")
    {
    // Capture throws before any database work if no user or branch is logged in. A null filter
    // becomes empty, which turns into "%%" and matches every product.
    var scope = InventoryReadScope.Capture(); filtro ??= "";
        // The 150-character limit is checked on the untrimmed text.
        if (filtro.Length > 150)
            throw new ArgumentException("El filtro de inventario admite hasta 150 caracteres.");

        var lista = new List<InventoryDiagnosticModel>();
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
    // The query runs inside this transaction, so its reads happen while the shared lock taken by
    // Begin is held and after the View permission check has passed.
    using var transaction = scope.Begin(cn, InventoryReadPermission.View);
        // Vigentes are active lots with positive quantity that have not expired; lots without a
        // date count only when the product has no expiry tracking. Lots with a null SucursalId
        // count for every branch. Rows are ordered negative stock first, then lot or expiry
        // products whose stock differs from vigentes (e.g. Existencia 10, vigentes 7), then the
        // rest, by name.
        using var query = new SqlCommand(@"SELECT
    p.ProductoId,
    i.InventarioId,
    i.SucursalId,
    ISNULL(p.Codigo, '') AS Codigo,
    ISNULL(p.Nombre, '') AS Producto,
    p.ManejaLote,
    p.ManejaVencimiento,
    ISNULL(i.Existencia, 0) AS Existencia,
    ISNULL(l.LotesVigentes, 0) AS LotesVigentes,
    ISNULL(l.LotesVencidos, 0) AS LotesVencidos,
    ISNULL(l.LotesInactivos, 0) AS LotesInactivos
FROM Inventario i
INNER JOIN Productos p
    ON p.ProductoId = i.ProductoId
OUTER APPLY
(
    SELECT
        SUM(CASE
            WHEN lx.Activo = 1
             AND lx.Cantidad > 0
             AND (lp.ManejaVencimiento = 0 OR lx.FechaVencimiento IS NOT NULL)
             AND (lx.FechaVencimiento IS NULL OR lx.FechaVencimiento >= CAST(GETDATE() AS date))
            THEN lx.Cantidad ELSE 0 END) AS LotesVigentes,
        SUM(CASE
            WHEN lx.Activo = 1
             AND lx.Cantidad > 0
             AND lx.FechaVencimiento IS NOT NULL
             AND lx.FechaVencimiento < CAST(GETDATE() AS date)
            THEN lx.Cantidad ELSE 0 END) AS LotesVencidos,
        SUM(CASE
            WHEN lx.Activo = 0
             AND lx.Cantidad > 0
            THEN lx.Cantidad ELSE 0 END) AS LotesInactivos
    FROM Lotes lx
    INNER JOIN Productos lp ON lp.ProductoId = lx.ProductoId
    WHERE lx.ProductoId = i.ProductoId
      AND (lx.SucursalId = i.SucursalId OR lx.SucursalId IS NULL)
) l
WHERE i.SucursalId=@Sucursal AND (p.Nombre LIKE @Filtro
   OR p.Codigo LIKE @Filtro
   OR ISNULL(p.CodigoBarra, '') LIKE @Filtro)
ORDER BY
    CASE
        WHEN i.Existencia < 0 THEN 0
        WHEN (p.ManejaLote = 1 OR p.ManejaVencimiento = 1) AND i.Existencia <> ISNULL(l.LotesVigentes, 0) THEN 1
        ELSE 2
    END,
    p.Nombre;", cn, transaction);

        // The filter is trimmed and wrapped for a substring match, e.g. " ab " becomes "%ab%".
        query.Parameters.AddWithValue("@Filtro", $"%{filtro?.Trim()}%");
    // The branch comes from the captured session, not from the caller.
    query.Parameters.AddWithValue("@Sucursal", scope.BranchId);
        using var reader = query.ExecuteReader();
        while (reader.Read())
        {
            // Ordinals follow the SELECT column order, so adding or reordering columns requires
            // changing these indexes.
            lista.Add(new InventoryDiagnosticModel
            {
                ProductoId = reader.GetInt32(0),
                InventarioId = reader.GetInt32(1),
                SucursalId = reader.GetInt32(2),
                Codigo = reader.GetString(3),
                Producto = reader.GetString(4),
                ManejaLote = reader.GetBoolean(5),
                ManejaVencimiento = reader.GetBoolean(6),
                Existencia = reader.GetDecimal(7),
                LotesVigentes = reader.GetDecimal(8),
                LotesVencidos = reader.GetDecimal(9),
                LotesInactivos = reader.GetDecimal(10)
            });
        }
    // The reader must be closed before Commit can run on the same connection.
    reader.Close();
    // If the session changed during the read, this throws and the transaction is disposed without
    // commit, and no list is returned.
    scope.RequireCurrent();
    transaction.Commit();
        return lista;
    }

    public string GenerarResumen(string filtro = "")
    {
        var productos = ObtenerDiagnostico(filtro);
    int revisados = productos.Count;
    int normales = productos.Count(x => !x.RequiereAtencion);
    int atencion = productos.Count(x => x.RequiereAtencion);
    int faltanLotes = productos.Count(x => x.Estado == "Faltan lotes vigentes");
    int lotesMayores = productos.Count(x => x.Estado == "Lotes mayores que existencia");
    int negativos = productos.Count(x => x.Estado == "Existencia negativa");

        var sb = new StringBuilder();
    sb.AppendLine($"Productos revisados: {revisados}");
    sb.AppendLine($"Correctos: {normales}");
    sb.AppendLine($"Con atención requerida: {atencion}");
    sb.AppendLine($"Faltan lotes vigentes: {faltanLotes}");
    sb.AppendLine($"Lotes mayores que existencia: {lotesMayores}");
    sb.AppendLine($"Existencias negativas: {negativos}");

        // The list keeps the query's order, so negative stock appears first among these at most
        // eight products.
        var primeros = productos.Where(x => x.RequiereAtencion).Take(8).ToList();
        if (primeros.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Primeros productos con atención requerida:");
            foreach (var producto in primeros)
                sb.AppendLine($"- {producto.Codigo} {producto.Producto}: {producto.Estado}. {producto.Detalle}");
        }

        // Trim removes the final line break left by AppendLine.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns 0 only when no mismatches are pending; any pending count throws instead, and no
    /// inventory row is changed on either path.
    /// </summary>
    public int RepararLotesFaltantes(int usuarioId)
    {
        if (RevisarLotesPendientes(usuarioId) > 0)
            throw new InvalidOperationException("Hay diferencias que requieren verificacion fisica de lotes. No se crearan numeros ni vencimientos inventados; el inventario no fue modificado.");

        return 0;
    }

    public int RevisarLotesPendientes(int usuarioId)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        return RevisarEnConexion(cn, usuarioId);
    }

    private static int RevisarEnConexion(SqlConnection connection, int usuarioId)
    {
        var scope = InventoryReadScope.Capture();
        // The caller's user id must match the session actor captured in the scope.
        if (usuarioId != scope.ActorId) throw new UnauthorizedAccessException("La revision debe pertenecer al usuario de la sesion.");
        // Administration accepts only an Inventario or '*' module with Administrar or '*' action.
        using var transaction = scope.Begin(connection, InventoryReadPermission.Administration);

        // Uses the same vigente rule as ObtenerDiagnostico and counts only lot or expiry products
        // whose stock differs from it.
        using var command = new SqlCommand(@"SELECT COUNT(*) FROM Inventario i JOIN Productos p ON p.ProductoId=i.ProductoId
OUTER APPLY(SELECT SUM(l.Cantidad) AS Vigentes FROM Lotes l
    WHERE l.ProductoId=i.ProductoId AND (l.SucursalId=i.SucursalId OR l.SucursalId IS NULL)
    AND l.Activo=1 AND l.Cantidad>0 AND (p.ManejaVencimiento=0 OR l.FechaVencimiento IS NOT NULL)
    AND (l.FechaVencimiento IS NULL OR l.FechaVencimiento>=CAST(SYSDATETIME() AS date))) v
WHERE i.SucursalId=@Sucursal AND (p.ManejaLote=1 OR p.ManejaVencimiento=1)
    AND i.Existencia<>ISNULL(v.Vigentes,0);", connection, transaction);
        command.Parameters.AddWithValue("@Sucursal", scope.BranchId);
        var pending = Convert.ToInt32(command.ExecuteScalar());
        scope.RequireCurrent();
        transaction.Commit();
        return pending;
    }
}

internal sealed class InventoryReadScope
{
    internal int ActorId { get; }
    internal int BranchId { get; }
    /// <summary>
    /// The generation lets RequireCurrent detect a new login even when the user and branch ids are
    /// the same.
    /// </summary>
    private readonly long _generation;
    private InventoryReadScope(int actorId, int branchId, long generation) { ActorId = actorId; BranchId = branchId; _generation = generation; }
    internal static InventoryReadScope Capture()
    {
        var scope = new InventoryReadScope(SessionService.UsuarioId, SessionService.SucursalId, SessionService.Generation);
        // Non-positive ids are treated as no active session.
        if (scope.ActorId <= 0 || scope.BranchId <= 0) throw new UnauthorizedAccessException("Inicie sesion para consultar el inventario.");
        return scope;
    }
    internal void RequireCurrent()
    {
        if (SessionService.UsuarioId != ActorId || SessionService.SucursalId != BranchId ||
            SessionService.Generation != _generation)
            throw new UnauthorizedAccessException("La sesion cambio durante la consulta de inventario.");
    }
    /// <summary>
    /// The caller owns the returned transaction. On any failure here, the transaction is disposed,
    /// which rolls it back, and the exception is rethrown.
    /// </summary>
    internal SqlTransaction Begin(SqlConnection connection, InventoryReadPermission permission)
    {
        // Rejects numeric values cast to the enum that match no named member.
        if (!Enum.IsDefined(permission)) throw new ArgumentOutOfRangeException(nameof(permission));
        var transaction = connection.BeginTransaction();
        try
        {
            // The transaction-owned shared lock lets reads run together but waits up to 5000 ms
            // while an incompatible lock is held on the same resource. sp_getapplock returns a
            // negative result on timeout or error. The lock is released at commit or rollback.
            using (var lockCommand = new SqlCommand(
                """
                DECLARE @Result int;
                EXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Security.Administration',
                    @LockMode='Shared',@LockOwner='Transaction',@LockTimeout=5000;
                SELECT @Result;
                """, connection, transaction))
                if (Convert.ToInt32(lockCommand.ExecuteScalar()) < 0)
                    throw new InvalidOperationException("Hay una operacion de seguridad en curso. Intente nuevamente.");

            // HOLDLOCK keeps the user, branch, company and role rows locked until the transaction
            // ends. The count must be exactly 1. That requires an active user with no pending
            // password change, an active branch and company, and the user's company or, if it is
            // null, the lowest active company id.
            using var command = new SqlCommand(@"SELECT COUNT(*) FROM dbo.Usuarios u WITH(HOLDLOCK)
JOIN dbo.Sucursales s WITH(HOLDLOCK) ON s.SucursalId=@Branch AND s.Activo=1
JOIN dbo.Empresas e WITH(HOLDLOCK) ON e.EmpresaId=s.EmpresaId AND e.Activo=1
WHERE u.UsuarioId=@Actor AND u.Activo=1 AND ISNULL(u.RequiereCambioPassword,0)=0
  AND e.EmpresaId=COALESCE(u.EmpresaId,(SELECT MIN(EmpresaId) FROM dbo.Empresas WITH(HOLDLOCK) WHERE Activo=1))
  AND EXISTS(
    SELECT 1 FROM dbo.UsuarioRoles ur WITH(HOLDLOCK)
    JOIN dbo.Roles r WITH(HOLDLOCK) ON r.RolId=ur.RolId AND r.Activo=1
    JOIN dbo.RolPermisos rp WITH(HOLDLOCK) ON rp.RolId=r.RolId
    JOIN dbo.Permisos p WITH(HOLDLOCK) ON p.PermisoId=rp.PermisoId AND p.Activo=1
    WHERE ur.UsuarioId=u.UsuarioId AND (
        (p.Modulo IN('Inventario','*') AND (p.Accion IN('Administrar','*')
            OR (@Admin=0 AND p.Accion IN('Ver','Consultar'))))
        OR (@Cash=1 AND p.Modulo IN('Caja','*')
            AND p.Accion IN('Ver','Consultar','Abrir','CobrarPreventa','Administrar','*'))));", connection, transaction);
            command.Parameters.AddWithValue("@Actor", ActorId); command.Parameters.AddWithValue("@Branch", BranchId);
            // Both flags are sent as booleans. ForSale also admits Caja permissions, and
            // Administration removes Ver and Consultar.
            command.Parameters.AddWithValue("@Cash", permission == InventoryReadPermission.ForSale);
            command.Parameters.AddWithValue("@Admin", permission == InventoryReadPermission.Administration);
            if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                throw new UnauthorizedAccessException("No tiene permiso vigente para consultar esta sucursal.");
            // Re-checked after the lock wait and permission query, so a session change during that
            // time is rejected.
            RequireCurrent(); return transaction;
        }
        catch { transaction.Dispose(); throw; }
    }
}
