/*
 * Records the withdrawal of stock from an expired lot, or from a lot not yet expired if the early
 * withdrawal is confirmed, as waste, supplier return or quarantine, and lets a pending supplier
 * return be resolved once. Each public entry opens its own connection. The private routine then
 * starts a transaction, checks the session user, branch and permissions, and verifies the
 * migration. It reads and writes through Cmd, queues an audit record in the same transaction and
 * commits. History and summary reads are limited to the session branch and show a recorded
 * supplier decision in place of the stored state. ExpiredInventorySchema builds the column, index,
 * table and triggers that EnsureSchema checks for.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;
public class ExpiredInventoryManagementService
{
    /// <summary>
    /// The delegate from DatabaseService.BindConnection is invoked each time _connectionString is
    /// read, which happens on every Open.
    /// </summary>
    private readonly Func<string> _connection;
    private string _connectionString => _connection();
    public ExpiredInventoryManagementService(string? connectionString = null) => _connection = DatabaseService.BindConnection(connectionString);
    /// <summary>
    /// The three actions differ only in this label, which must match a case of the switch in
    /// ProcesarEnConexion exactly, accent included, or an ArgumentException is thrown.
    /// </summary>
    public void RegistrarMerma(ExpiredInventoryActionRequest request) => Process(request, "Merma");
    public void RegistrarDevolucionProveedor(ExpiredInventoryActionRequest request) => Process(request, "Devolución proveedor");
    public void EnviarACuarentena(ExpiredInventoryActionRequest request) => Process(request, "Cuarentena");
    private void Process(ExpiredInventoryActionRequest request, string action)
    {
        // If an exception escapes, the transaction started inside is never committed, and
        // disposing it together with the connection rolls back every write.
        using var connection = Open(); ProcesarEnConexion(connection, request, action);
    }
    private static void ProcesarEnConexion(SqlConnection c, ExpiredInventoryActionRequest source, string action)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Working on a copy means trimming and later setting TipoAccion, Producto and NumeroLote
        // leave the caller's object untouched; a null Motivo or Observacion becomes empty.
        var request = new ExpiredInventoryActionRequest
        {
            OperacionId = source.OperacionId, ProductoId = source.ProductoId, LoteId = source.LoteId, SucursalId = source.SucursalId,
            UsuarioId = source.UsuarioId, Cantidad = source.Cantidad, Motivo = source.Motivo?.Trim() ?? "",
            Observacion = source.Observacion?.Trim() ?? "", RetiroAnticipadoConfirmado = source.RetiroAnticipadoConfirmado, TipoAccion = action
        };
        // The first value becomes TipoMovimiento in MovimientosInventario and Kardex, the second
        // the initial Estado of the action row.
        var (movement, state) = action switch { "Merma" => ("Merma por vencimiento", "Retirado por merma"), "Devolución proveedor" => ("Devolución a proveedor", "Pendiente proveedor"), "Cuarentena" => ("Cuarentena vencimiento", "En cuarentena"), _ => throw new ArgumentException("Accion de inventario no valida.") };
        // Quantity must lie in (0, 999999] with at most two decimals: 1.25 passes, while 1.255
        // rounds to 1.26 and is rejected; a null lot is rejected too.
        if (request.OperacionId == Guid.Empty || request.ProductoId <= 0 || request.LoteId is null or <= 0 || request.Cantidad <= 0 || request.Cantidad > 999999 || Math.Round(request.Cantidad, 2) != request.Cantidad)
            throw new ArgumentException("Indique una operacion, producto, lote y cantidad validos.");
        // Length is checked after trimming, so a reason made only of spaces counts as empty and
        // fails.
        if (request.Motivo.Length is < 1 or > 250 || request.Observacion.Length > 500)
            throw new ArgumentException("Indique un motivo de hasta 250 caracteres y una observacion de hasta 500.");
        using var t = c.BeginTransaction();
        // Checks run inside the transaction before any write, and the actor must be the session
        // user.
        Require(c, t, request.UsuarioId, true);
        if (request.SucursalId != SessionService.SucursalId) throw new UnauthorizedAccessException("La accion debe pertenecer a la sucursal de su sesion.");
        EnsureSchema(c,t);
        // The exclusive app lock is keyed on the operation id and owned by the transaction, so it
        // is released at commit or rollback; a negative result, such as a timeout after 5000 ms,
        // aborts. It serializes concurrent submissions of one operation so the duplicate check
        // below cannot race.
        using (var locked = Cmd(c,t,@"DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource=@Key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;
SELECT @Result;",("@Key","SELNOLIA.Expired."+request.OperacionId.ToString("N"))))
            if (Convert.ToInt32(locked.ExecuteScalar())<0) throw new InvalidOperationException("La misma accion esta en proceso; reintente.");
        // Resubmitting an operation that already has a row is refused rather than deducting stock
        // twice; the unique index UX_Expired_Operation backs this at the database level.
        using (var dup=Cmd(c,t,"SELECT COUNT(*) FROM dbo.InventarioVencidoAcciones WHERE OperacionId=@Id",("@Id",request.OperacionId))) if(Convert.ToInt32(dup.ExecuteScalar())!=0) throw new InvalidOperationException("Esta accion ya fue registrada; no se descontara otra vez.");
        // UPDLOCK with HOLDLOCK keeps the inventory row locked until commit, so the balance read
        // here stays valid as the "before" value written to Kardex.
        using var inv=Cmd(c,t,"SELECT Existencia FROM Inventario WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Product AND SucursalId=@Branch",("@Product",request.ProductoId),("@Branch",request.SucursalId));
        var availableObject=inv.ExecuteScalar(); if(availableObject is null or DBNull) throw new InvalidOperationException("No existe inventario de este producto en la sucursal.");
        var inventoryAvailable=Convert.ToDecimal(availableObject);
        decimal lotAvailable,cost;DateTime expiration,branchToday;
        // The lot must be active, hold stock, and belong to the product and branch. The database's
        // own date is read as "today" so the expiry test uses the server clock, not the
        // workstation's.
        using (var lot=Cmd(c,t,@"SELECT l.Cantidad,l.FechaVencimiento,p.Costo,p.Nombre,ISNULL(l.NumeroLote,''),CAST(SYSDATETIME() AS date)
FROM Lotes l WITH(UPDLOCK,HOLDLOCK) JOIN Productos p WITH(HOLDLOCK) ON p.ProductoId=l.ProductoId
WHERE l.LoteId=@Lot AND l.ProductoId=@Product AND l.SucursalId=@Branch AND l.Activo=1 AND l.Cantidad>0;",("@Lot",request.LoteId.Value),("@Product",request.ProductoId),("@Branch",request.SucursalId)))
        using (var r=lot.ExecuteReader()) {if(!r.Read()||r.IsDBNull(1)) throw new InvalidOperationException("El lote debe estar activo, identificado con fecha real y pertenecer al producto y sucursal.");lotAvailable=r.GetDecimal(0);expiration=r.GetDateTime(1);cost=r.GetDecimal(2);request.Producto=r.GetString(3);request.NumeroLote=r.GetString(4);branchToday=r.GetDateTime(5);}
        // A lot expiring on the server's current date still counts as not expired and needs the
        // early-withdrawal confirmation.
        if(expiration.Date>=branchToday.Date&&!request.RetiroAnticipadoConfirmado) throw new InvalidOperationException("El lote aun no esta vencido. Confirme expresamente el retiro anticipado.");
        // The quantity may exceed neither the lot nor the branch inventory, and a negative product
        // cost blocks the action.
        if(request.Cantidad>lotAvailable||request.Cantidad>inventoryAvailable||cost<0) throw new InvalidOperationException("La cantidad supera el saldo del lote o del inventario, o el costo requiere revision. No se ajustara a cero silenciosamente.");
        // The WHERE clauses recheck the balances, and THROW 51223 fails the batch unless exactly
        // one row changed. A lot reaching exactly zero is deactivated: with 5 units, taking 5
        // leaves Cantidad 0 and Activo 0.
        using (var u=Cmd(c,t,@"UPDATE Inventario SET Existencia=Existencia-@Qty WHERE ProductoId=@Product AND SucursalId=@Branch AND Existencia>=@Qty;
IF @@ROWCOUNT<>1 THROW 51223,'El inventario cambio; revise la operacion.',1;
UPDATE Lotes SET Cantidad=Cantidad-@Qty,Activo=CASE WHEN Cantidad-@Qty=0 THEN 0 ELSE Activo END
WHERE LoteId=@Lot AND ProductoId=@Product AND SucursalId=@Branch AND Activo=1 AND Cantidad>=@Qty;
IF @@ROWCOUNT<>1 THROW 51223,'El lote cambio; revise la operacion.',1;",("@Product",request.ProductoId),("@Branch",request.SucursalId),("@Lot",request.LoteId.Value),("@Qty",request.Cantidad))) u.ExecuteNonQuery();
        // The reason is stored as Referencia. Kardex records the quantity as Salida, going from
        // the inventory balance read earlier to that balance minus the quantity: 20 before and 3
        // taken gives 17.
        using (var m=Cmd(c,t,@"INSERT MovimientosInventario(ProductoId,SucursalId,TipoMovimiento,Cantidad,CostoUnitario,Referencia,Fecha,UsuarioId)
VALUES(@Product,@Branch,@Movement,@Qty,@Cost,@Reason,SYSDATETIME(),@Actor);
INSERT Kardex(ProductoId,TipoMovimiento,Referencia,Entrada,Salida,ExistenciaAnterior,ExistenciaNueva,UsuarioId,Fecha)
VALUES(@Product,@Movement,@Reason,0,@Qty,@Before,@Before-@Qty,@Actor,SYSDATETIME());",("@Product",request.ProductoId),("@Branch",request.SucursalId),("@Movement",movement),("@Qty",request.Cantidad),("@Cost",cost),("@Reason",request.Motivo),("@Actor",request.UsuarioId),("@Before",inventoryAvailable))) m.ExecuteNonQuery();
        // CostoEstimado is unit cost times quantity, for example 2.50 × 4 = 10.00; OUTPUT returns
        // the new AccionId for the audit record.
        using var ins=Cmd(c,t,@"INSERT InventarioVencidoAcciones(OperacionId,ProductoId,SucursalId,LoteId,ProductoNombre,NumeroLote,TipoAccion,Cantidad,CostoUnitario,CostoEstimado,Motivo,Observacion,Estado,UsuarioId)
OUTPUT INSERTED.AccionId
VALUES(@Operation,@Product,@Branch,@Lot,@Name,@LotName,@Action,@Qty,@Cost,@Cost*@Qty,@Reason,@Observation,@State,@Actor);",("@Operation",request.OperacionId),("@Product",request.ProductoId),("@Branch",request.SucursalId),("@Lot",request.LoteId.Value),("@Name",request.Producto),("@LotName",request.NumeroLote),("@Action",action),("@Qty",request.Cantidad),("@Cost",cost),("@Reason",request.Motivo),("@Observation",request.Observacion),("@State",state),("@Actor",request.UsuarioId));
        // The audit record joins the same transaction, so it commits or rolls back with the stock
        // change; the 0.## format drops trailing zeros, so 3.50 prints as 3.5.
        var id=Convert.ToInt64(ins.ExecuteScalar()); Audit(c,t,request.UsuarioId,action,id,$"{action}: {request.Producto}; cantidad {request.Cantidad:0.##}; {request.Motivo}");
        t.Commit();
    }
    public void ActualizarEstadoDevolucionProveedor(long accionId, string nuevoEstado, string observacion, int usuarioId)
    {
        using var connection=Open();ActualizarEstadoEnConexion(connection,accionId,nuevoEstado,observacion,usuarioId);
    }
    private static void ActualizarEstadoEnConexion(SqlConnection c, long id,string state,string observation,int actor)
    {
        // Only the two final states accepted by the CHECK constraint on NewState are allowed.
        if(id<=0 || state is not ("Aceptada proveedor" or "Rechazada proveedor")) throw new ArgumentException("Seleccione una devolucion y un estado de proveedor valido.");
        // A trimmed observation of 1 to 500 characters is required to record the decision.
        observation=observation?.Trim()??"";if(observation.Length is <1 or >500)throw new ArgumentException("Registre la observacion de la decision (hasta 500 caracteres).");
        using var t=c.BeginTransaction();
        Require(c,t,actor,true);EnsureSchema(c,t);
        // The action row is locked and must belong to the session branch, be a supplier return and
        // still store the pending state. The decision goes to the events table instead, because
        // the immutability trigger rejects updates to this row.
        using(var q=Cmd(c,t,"SELECT TipoAccion,Estado,SucursalId FROM InventarioVencidoAcciones WITH(UPDLOCK,HOLDLOCK) WHERE AccionId=@Id",("@Id",id))){using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("No se encontro la accion indicada.");if(r.GetInt32(2)!=SessionService.SucursalId)throw new UnauthorizedAccessException("La accion pertenece a otra sucursal.");if(r.GetString(0)!="Devolución proveedor"||r.GetString(1)!="Pendiente proveedor")throw new InvalidOperationException("Solo se resuelven devoluciones a proveedor pendientes.");}
        // Only one decision per action is allowed; the UNIQUE constraint on AccionId enforces the
        // same rule in the table.
        using(var u=Cmd(c,t,"SELECT COUNT(*) FROM ExpiredInventoryActionEvents WITH(UPDLOCK,HOLDLOCK) WHERE AccionId=@Id",("@Id",id)))if(Convert.ToInt32(u.ExecuteScalar())!=0)throw new InvalidOperationException("La devolucion ya tiene una decision registrada.");
        using(var e=Cmd(c,t,"INSERT ExpiredInventoryActionEvents(AccionId,PreviousState,NewState,Observation,ActorId)\nVALUES(@Id,N'Pendiente proveedor',@State,@Observation,@Actor);",("@Id",id),("@State",state),("@Observation",observation),("@Actor",actor)))e.ExecuteNonQuery();
        // The audit detail reads as "Pendiente proveedor -> " followed by the new state, a period
        // and the observation.
        Audit(c,t,actor,"Actualizar devolución proveedor",id,"Pendiente proveedor -> "+state+". "+observation);t.Commit();
    }
    /// <summary>
    /// The row count is clamped to 10..500, so 5 becomes 10 and 1000 becomes 500, with every action
    /// type included.
    /// </summary>
    public List<ExpiredInventoryActionLogModel> ObtenerHistorial(int top=100) => ReadHistory(Math.Clamp(top,10,500),null,null,"Todos");
    public List<ExpiredInventoryActionLogModel> ObtenerHistorialPorFechas(DateTime desde, DateTime hasta, string tipoAccion = "Todos")
        => ReadHistory(null,desde.Date,hasta.Date,tipoAccion);
    private List<ExpiredInventoryActionLogModel> ReadHistory(int? top,DateTime? from,DateTime? to,string type)
    {
        // The range is checked only when both ends are given.
        if(from.HasValue&&to.HasValue&&from.Value>to.Value)throw new ArgumentException("El rango de fechas no es valido.");
        // Reads also run in a transaction, and Require accepts the view permissions here instead
        // of Administrar.
        using var c=Open();using var t=c.BeginTransaction();Require(c,t,SessionService.UsuarioId,false);EnsureSchema(c,t);
        // TOP appears only when a count is given, and a null @From skips the date filter. The
        // current product name is preferred over the stored snapshot, and a recorded decision
        // overrides the stored state. AccionId is unique in the events table, so the join adds no
        // extra rows; AccionId breaks ties in the newest-first order.
        using var q=Cmd(c,t,$@"SELECT {(top.HasValue?$"TOP ({top.Value})":"")} a.AccionId,a.Fecha,a.TipoAccion,ISNULL(p.Nombre,a.ProductoNombre),
    ISNULL(a.NumeroLote,''),a.Cantidad,a.CostoEstimado,COALESCE(e.NewState,a.Estado),a.Motivo,ISNULL(u.UsuarioLogin,'')
FROM InventarioVencidoAcciones a LEFT JOIN Productos p ON p.ProductoId=a.ProductoId
LEFT JOIN Usuarios u ON u.UsuarioId=a.UsuarioId LEFT JOIN ExpiredInventoryActionEvents e ON e.AccionId=a.AccionId
WHERE a.SucursalId=@Branch AND (@From IS NULL OR CAST(a.Fecha AS date) BETWEEN @From AND @To)
    AND (@Type='Todos' OR a.TipoAccion=@Type) ORDER BY a.Fecha DESC,a.AccionId DESC;",("@Branch",SessionService.SucursalId),("@From",from??(object)DBNull.Value),("@To",to??(object)DBNull.Value),("@Type",string.IsNullOrWhiteSpace(type)?"Todos":type.Trim()));
        var result=new List<ExpiredInventoryActionLogModel>();using var r=q.ExecuteReader();while(r.Read())result.Add(new(){AccionId=r.GetInt64(0),Fecha=r.GetDateTime(1),TipoAccion=r.GetString(2),Producto=r.GetString(3),NumeroLote=r.GetString(4),Cantidad=r.GetDecimal(5),CostoEstimado=r.GetDecimal(6),Estado=r.GetString(7),Motivo=r.GetString(8),Usuario=r.GetString(9)});
        // The reader is closed before committing because the connection stays busy with an open
        // reader.
        r.Close();t.Commit();return result;
    }
    /// <summary>
    /// Groups actions by type and effective state, with counts, units and estimated cost: two
    /// pending returns of 3 and 2 units costing 6 and 4 give one row with 2 actions, 5 units and
    /// 10. Unlike ReadHistory, both dates are required here.
    /// </summary>
    public List<ExpiredInventoryReportSummaryModel> ObtenerResumenHistorialPorFechas(DateTime desde,DateTime hasta,string tipoAccion="Todos")
    {
        if(desde.Date>hasta.Date)throw new ArgumentException("El rango de fechas no es valido.");
        using var c=Open();using var t=c.BeginTransaction();Require(c,t,SessionService.UsuarioId,false);EnsureSchema(c,t);
        using var q=Cmd(c,t,@"SELECT a.TipoAccion,COALESCE(e.NewState,a.Estado),COUNT(*),SUM(a.Cantidad),SUM(a.CostoEstimado)
FROM InventarioVencidoAcciones a LEFT JOIN ExpiredInventoryActionEvents e ON e.AccionId=a.AccionId
WHERE a.SucursalId=@Branch AND CAST(a.Fecha AS date) BETWEEN @From AND @To AND (@Type='Todos' OR a.TipoAccion=@Type)
GROUP BY a.TipoAccion,COALESCE(e.NewState,a.Estado) ORDER BY a.TipoAccion,COALESCE(e.NewState,a.Estado);",("@Branch",SessionService.SucursalId),("@From",desde.Date),("@To",hasta.Date),("@Type",string.IsNullOrWhiteSpace(tipoAccion)?"Todos":tipoAccion.Trim()));
        var result=new List<ExpiredInventoryReportSummaryModel>();using var r=q.ExecuteReader();while(r.Read())result.Add(new(){TipoAccion=r.GetString(0),Estado=r.GetString(1),CantidadAcciones=r.GetInt32(2),Unidades=r.GetDecimal(3),CostoEstimado=r.GetDecimal(4)});
        r.Close();t.Commit();return result;
    }
    /// <summary>
    /// The actor must be positive and equal to the session user, and the session branch positive.
    /// The module Inventario is then checked through ReturnWorkflowService.Require with Administrar
    /// for changes, or Ver and Consultar for reads.
    /// </summary>
    private static void Require(SqlConnection c,SqlTransaction t,int actor,bool change){if(actor<=0||actor!=SessionService.UsuarioId||SessionService.SucursalId<=0)throw new UnauthorizedAccessException("Se requiere el usuario y sucursal de una sesion valida.");ReturnWorkflowService.Require(c,t,"Inventario",change?new[]{"Administrar"}:new[]{"Ver","Consultar"});}
    /// <summary>
    /// Checks for four things: the events table, the OperacionId column, both immutability triggers
    /// enabled and the enabled unique index. It only verifies them and throws
    /// DatabaseMaintenanceRequiredException if any is missing; ExpiredInventorySchema.Apply is what
    /// creates them.
    /// </summary>
    private static void EnsureSchema(SqlConnection c,SqlTransaction t){using var s=Cmd(c,t,"SELECT CASE WHEN OBJECT_ID('dbo.ExpiredInventoryActionEvents','U') IS NOT NULL\n    AND COL_LENGTH('dbo.InventarioVencidoAcciones','OperacionId') IS NOT NULL\n    AND (SELECT COUNT(*) FROM sys.triggers WHERE name IN('TR_InventarioVencidoAcciones_Immutable','TR_ExpiredInventoryActionEvents_Immutable')\n        AND OBJECT_SCHEMA_NAME(object_id)='dbo' AND is_disabled=0)=2\n    AND EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.InventarioVencidoAcciones')\n        AND name='UX_Expired_Operation' AND is_unique=1 AND is_disabled=0)\n    THEN 1 ELSE 0 END;");if(Convert.ToInt32(s.ExecuteScalar())!=1) throw new DatabaseMaintenanceRequiredException(new InvalidOperationException("Falta la migracion de historial de vencidos."));}
    /// <summary>
    /// Each audit event gets a new id, the machine name and a UTC timestamp. The action id is
    /// stored as text and written to the outbox within the caller's transaction.
    /// </summary>
    private static void Audit(SqlConnection c,SqlTransaction t,int actor,string action,long id,string detail){AuditOutbox.Persist(c,new PendingAuditEvent(Guid.NewGuid(),actor,"Inventario",action,detail,id.ToString(),Environment.MachineName,DateTime.UtcNow),t);}
    /// <summary>
    /// A connection that fails to open is disposed before the exception is rethrown.
    /// </summary>
    private SqlConnection Open(){var c=new SqlConnection(_connectionString);try{c.Open();return c;}catch{c.Dispose();throw;}}
    /// <summary>
    /// Every tuple becomes a parameter whose SQL type is inferred by AddWithValue from its value,
    /// so callers pass DBNull.Value explicitly for missing dates.
    /// </summary>
    private static SqlCommand Cmd(SqlConnection c,SqlTransaction t,string sql,params (string,object?)[] args){var q=new SqlCommand(sql,c,t);foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v);return q;}
}
/// <summary>
/// Every step is guarded by an existence check or uses CREATE OR ALTER, so running the migration
/// again on the same database leaves it unchanged.
/// </summary>
internal static class ExpiredInventorySchema
{
    internal static void Apply(SqlConnection connection, SqlTransaction transaction)
    {
        // OperacionId is added as nullable so existing rows stay valid, and the filtered unique
        // index covers only non-null ids. The index is created through EXEC so the batch compiles
        // before the new column exists.
        using var c=new SqlCommand(@"IF COL_LENGTH('dbo.InventarioVencidoAcciones','OperacionId') IS NULL
    ALTER TABLE dbo.InventarioVencidoAcciones ADD OperacionId uniqueidentifier NULL;
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.InventarioVencidoAcciones') AND name='UX_Expired_Operation')
    EXEC('CREATE UNIQUE INDEX UX_Expired_Operation ON dbo.InventarioVencidoAcciones(OperacionId) WHERE OperacionId IS NOT NULL;');
IF OBJECT_ID('dbo.ExpiredInventoryActionEvents','U') IS NULL
    CREATE TABLE dbo.ExpiredInventoryActionEvents(
        EventId bigint IDENTITY PRIMARY KEY,
        AccionId bigint NOT NULL UNIQUE REFERENCES dbo.InventarioVencidoAcciones(AccionId),
        PreviousState nvarchar(40) NOT NULL,
        NewState nvarchar(40) NOT NULL CHECK(NewState IN(N'Aceptada proveedor',N'Rechazada proveedor')),
        Observation nvarchar(500) NOT NULL CHECK(LEN(LTRIM(RTRIM(Observation)))>0),
        ActorId int NOT NULL REFERENCES dbo.Usuarios(UsuarioId),
        CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());",connection,transaction);
        c.ExecuteNonQuery();
        // The triggers make both tables append-only: any UPDATE or DELETE touching a row raises
        // error 51222. Each CREATE OR ALTER TRIGGER must be alone in its batch, hence one command
        // per table.
        foreach(var table in new[]{"InventarioVencidoAcciones","ExpiredInventoryActionEvents"})
        using(var trigger=new SqlCommand($@"CREATE OR ALTER TRIGGER dbo.[TR_{table}_Immutable] ON dbo.[{table}]
AFTER UPDATE,DELETE AS
BEGIN
    IF EXISTS(SELECT 1 FROM deleted)
        THROW 51222, 'El historial de acciones de inventario no se modifica ni elimina.', 1;
END;",connection,transaction)) trigger.ExecuteNonQuery();
    }
}
