/*
 * Runs the customer-return workflow for the session branch. Request records a case with prorated
 * line amounts. ConfirmInTransaction posts it at an open cash drawer: it writes a Devoluciones
 * record, restocks lines or sends them to quarantine, and lowers credit debt or pays cash out.
 * CompensateFromCaja can later reverse the latest confirmed return, and ResolveQuarantine disposes
 * of quarantined quantities. Each database operation checks the session user's permissions through
 * Require, scopes rows to SessionService.SucursalId, and locks the sale row so concurrent writers
 * on one sale run one at a time. ReadSale supplies the shared view of terms and per-line returned
 * and reserved quantities that the validation steps reuse.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// An instance holds only a connection-string factory. User, branch and all other state come from
/// SessionService and the database, so every call depends on the session values current at that
/// moment.
/// </summary>
public sealed class ReturnWorkflowService
{
    /// <summary>
    /// Invoked on every Open through _connectionString, so each connection takes the string the
    /// bound factory returns at that moment.
    /// </summary>
    private readonly Func<string> _connection;
    /// <summary>
    /// With resolve true the user needs the ResolverCuarentena action on Inventario; otherwise Ver
    /// is enough. A permission failure and a branch id of zero or less both surface as
    /// QuarantineRuleException("Denied"), so quarantine callers only have to handle one exception
    /// type.
    /// </summary>
    private static void QuarantinePermission(SqlConnection c, SqlTransaction t, bool resolve)
    {
        try { Require(c,t,"Inventario",resolve?"ResolverCuarentena":"Ver"); }
        catch (UnauthorizedAccessException) { throw new QuarantineRuleException("Denied"); }
        if (SessionService.SucursalId <= 0) throw new QuarantineRuleException("Denied");
    }
    public List<QuarantineItem> QuarantineList(bool includeResolved=false)
    {
        using var c=Open(); using var t=c.BeginTransaction(); QuarantinePermission(c,t,false); using var k=Cmd(c,t,@"SELECT q.RequestId,q.SaleDetailId,rc.SaleId,z.ReturnId,d.ProductoId,p.Nombre,q.Quantity,
ISNULL(a.Quantity,0),rc.Reason,z.CreatedUtc,
CAST(CASE WHEN p.ManejaLote=1 OR p.ManejaVencimiento=1 OR EXISTS(SELECT 1 FROM VentaDetalleLotes v WHERE v.VentaDetalleId=d.VentaDetalleId) THEN 1 ELSE 0 END AS bit)
FROM ReturnQuarantine q JOIN ReturnCases rc ON rc.RequestId=q.RequestId
JOIN ReturnResolutions z ON z.RequestId=q.RequestId
JOIN VentaDetalles d ON d.VentaDetalleId=q.SaleDetailId JOIN Productos p ON p.ProductoId=d.ProductoId
LEFT JOIN ReturnQuarantineAvailable a ON a.RequestId=q.RequestId AND a.SaleDetailId=q.SaleDetailId
WHERE rc.BranchId=@Branch AND (@All=1 OR a.Quantity>0)
ORDER BY z.CreatedUtc DESC,q.SaleDetailId",("@Branch",SessionService.SucursalId),("@All",includeResolved)); var r=new List<QuarantineItem>();
        // Columns are read by ordinal, so their order must match the SELECT and the QuarantineItem
        // constructor. CreatedUtc is tagged as UTC because the reader returns an unspecified kind.
        // The commit only closes the read transaction.
        using var d=k.ExecuteReader(); while(d.Read())r.Add(new QuarantineItem(d.GetGuid(0),d.GetInt64(1),d.GetInt64(2),d.GetInt64(3),d.GetInt32(4),d.GetString(5),d.GetDecimal(6),d.GetDecimal(7),d.GetString(8),DateTime.SpecifyKind(d.GetDateTime(9),DateTimeKind.Utc),d.GetBoolean(10))); t.Commit(); return r;
    }
    /// <summary>
    /// QuarantineSource runs first, so a request/detail pair outside this branch throws "Missing"
    /// before any lot is listed. Only lots that were actually sold on that detail line are offered,
    /// which limits a Release to lots that left with this sale.
    /// </summary>
    public List<QuarantineOption> QuarantineLots(Guid requestId,long detailId)
    {
        using var c=Open(); using var t=c.BeginTransaction(); QuarantinePermission(c,t,false); QuarantineSource(c,t,requestId,detailId); using var k=Cmd(c,t,"SELECT l.LoteId,l.NumeroLote,l.FechaVencimiento FROM VentaDetalleLotes v JOIN Lotes l ON l.LoteId=v.LoteId WHERE v.VentaDetalleId=@Detail ORDER BY l.LoteId",("@Detail",detailId));
        // The label is "#id · lot number · short date", with "—" when the lot has no expiry date.
        var r=new List<QuarantineOption>();using var d=k.ExecuteReader();while(d.Read())r.Add(new QuarantineOption(d.GetInt32(0),$"#{d.GetInt32(0)} · {d.GetString(1)} · {(d.IsDBNull(2)?"—":d.GetDateTime(2).ToString("d"))}")); t.Commit(); return r;
    }
    /// <summary>
    /// Lists active suppliers ordered by name, for use as choices in a Supplier decision.
    /// </summary>
    public List<QuarantineOption> QuarantineSuppliers()
    {
        using var c=Open(); using var t=c.BeginTransaction(); QuarantinePermission(c,t,false); using var k=Cmd(c,t,"SELECT ProveedorId,Nombre FROM Proveedores WHERE Activo=1 ORDER BY Nombre");
        var r=new List<QuarantineOption>();using var d=k.ExecuteReader();while(d.Read())r.Add(new QuarantineOption(d.GetInt32(0),d.GetString(1))); t.Commit(); return r;
    }
    /// <summary>
    /// Returns the decisions for one quarantined line in chronological order, with OperationId
    /// breaking ties. Lot number and supplier name come back as empty strings when the decision has
    /// neither.
    /// </summary>
    public List<QuarantineEvent> QuarantineHistory(Guid requestId,long detailId)
    {
        using var c=Open(); using var t=c.BeginTransaction(); QuarantinePermission(c,t,false); QuarantineSource(c,t,requestId,detailId);
        using var k=Cmd(c,t,@"SELECT d.OperationId,d.CreatedUtc,u.Nombre,d.Action,d.Quantity,d.Reason,d.Physical,d.Seal,d.Complete,d.TraceVerified,d.Resalable,
    ISNULL(l.NumeroLote,''),ISNULL(p.Nombre,''),d.Evidence
FROM QuarantineDecisions d JOIN Usuarios u ON u.UsuarioId=d.ActorId
LEFT JOIN Lotes l ON l.LoteId=d.LotId LEFT JOIN Proveedores p ON p.ProveedorId=d.SupplierId
WHERE d.RequestId=@Id AND d.SaleDetailId=@Detail ORDER BY d.CreatedUtc,d.OperationId",("@Id",requestId),("@Detail",detailId));
        var r=new List<QuarantineEvent>();using var d=k.ExecuteReader();
        while(d.Read()) r.Add(new QuarantineEvent(d.GetGuid(0),DateTime.SpecifyKind(d.GetDateTime(1),DateTimeKind.Utc),d.GetString(2),d.GetString(3),d.GetDecimal(4),d.GetString(5),d.GetString(6),d.GetString(7),d.GetString(8),d.GetBoolean(9),d.GetBoolean(10),d.GetString(11),d.GetString(12),d.GetString(13)));
        t.Commit(); return r;
    }
    /// <summary>
    /// Resolves a quarantine row to its sale and product, but only when the case belongs to the
    /// session branch; otherwise it throws "Missing". Tracked uses the same rule as QuarantineList.
    /// Expiry is the product's ManejaVencimiento flag, and Active is the product's current Activo
    /// flag, which Release checks.
    /// </summary>
    private static (long SaleId,int ProductId,bool Tracked,bool Expiry,bool Active) QuarantineSource(SqlConnection c,SqlTransaction t,Guid requestId,long detailId)
    {
        using var k=Cmd(c,t,@"SELECT rc.SaleId,d.ProductoId,
    CAST(CASE WHEN p.ManejaLote=1 OR p.ManejaVencimiento=1 OR EXISTS(SELECT 1 FROM VentaDetalleLotes v WHERE v.VentaDetalleId=d.VentaDetalleId) THEN 1 ELSE 0 END AS bit),
    p.ManejaVencimiento,p.Activo
FROM ReturnQuarantine q JOIN ReturnCases rc ON rc.RequestId=q.RequestId
JOIN VentaDetalles d ON d.VentaDetalleId=q.SaleDetailId JOIN Productos p ON p.ProductoId=d.ProductoId
WHERE q.RequestId=@Id AND q.SaleDetailId=@Detail AND rc.BranchId=@Branch",("@Id",requestId),("@Detail",detailId),("@Branch",SessionService.SucursalId));
        using var d=k.ExecuteReader(); if(!d.Read()) throw new QuarantineRuleException("Missing");
        return (d.GetInt64(0),d.GetInt32(1),d.GetBoolean(2),d.GetBoolean(3),d.GetBoolean(4));
    }
    /// <summary>
    /// Checks input before opening a connection. It then checks permission, resolves the source,
    /// takes the sale and product locks, and re-reads the source. Next come the idempotency and
    /// balance checks, then the action-specific stock or supplier checks. Finally it records the
    /// decision and its audit event in one transaction. Hold and WriteOff change no stock here;
    /// only Release adds stock back. Returns the caller-supplied OperationId.
    /// </summary>
    public Guid ResolveQuarantine(QuarantineDecision decision)
    {
        var inspection=decision.Inspection;
        // OperationId acts as the idempotency key, so an empty Guid is refused. Quantity must be
        // positive, at most 1,000,000, and have no more than two decimals: 2.50 passes, while
        // 1.005 rounds to 1.00, differs from itself and is refused.
        if(decision.OperationId==Guid.Empty || decision.Quantity<=0 || decimal.Round(decision.Quantity,2)!=decision.Quantity || decision.Quantity>1000000) throw new QuarantineRuleException("QuantityError");
        // Action and the three inspection fields are closed vocabularies. Any other spelling, or a
        // missing inspection, is rejected as "InspectionError".
        if(!new[]{"Hold","Release","Supplier","WriteOff"}.Contains(decision.Action) || inspection==null || !new[]{"Intact","Damaged","Doubtful"}.Contains(inspection.Physical) || !new[]{"Closed","Open","NA"}.Contains(inspection.Seal) || !new[]{"Yes","No","NA"}.Contains(inspection.Complete)) throw new QuarantineRuleException("InspectionError");
        // The reason comes from the inspection and the evidence from the decision itself. Null
        // values become empty strings before trimming.
        string reason=(inspection.Reason??"").Trim(), evidence=(decision.Evidence??"").Trim();
        // The reason must be 1 to 1000 characters after trimming. Evidence may be empty here (up
        // to 200 characters), but the Supplier branch below requires it.
        if(reason.Length<1||reason.Length>1000||evidence.Length>200) throw new QuarantineRuleException("ReasonError");
        using var c=Open(); using var t=c.BeginTransaction(); QuarantinePermission(c,t,true); var source=QuarantineSource(c,t,decision.RequestId,decision.DetailId);
        // Locking the sale row first, then the product row, keeps the lock order used elsewhere in
        // this workflow, which reduces deadlock risk between concurrent writers.
        LockSale(c,t,source.SaleId);
        // The scalar result is discarded; the statement exists only to hold an update/range lock
        // on the product row until commit.
        using(var p=Cmd(c,t,"SELECT ProductoId FROM Productos WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Product",("@Product",source.ProductId))) p.ExecuteScalar();
        // Re-read under the same locks that serialize posted returns for this origin.
        source=QuarantineSource(c,t,decision.RequestId,decision.DetailId);
        // The range lock on OperationId means two concurrent submissions with the same id
        // serialize. The second one then sees the first committed row and fails with "Duplicate"
        // instead of posting stock twice.
        using(var k=Cmd(c,t,"SELECT COUNT(*) FROM QuarantineDecisions WITH(UPDLOCK,HOLDLOCK) WHERE OperationId=@Operation",("@Operation",decision.OperationId))) if(Convert.ToInt32(k.ExecuteScalar())>0) throw new QuarantineRuleException("Duplicate");
        using(var k=Cmd(c,t,"SELECT Quantity FROM ReturnQuarantineAvailable WHERE RequestId=@Id AND SaleDetailId=@Detail",("@Id",decision.RequestId),("@Detail",decision.DetailId))){
            // A missing availability row, a NULL, or a balance below the request all fail. For
            // example, 3 units available and a request for 4 throws "BalanceError".
            var v=k.ExecuteScalar(); if(v==null||v==DBNull.Value||Convert.ToDecimal(v)<decision.Quantity) throw new QuarantineRuleException("BalanceError"); }
        // Release returns goods to sellable stock. The product must still be active, inspected as
        // Intact, with a seal that is not Open (Closed or NA), not marked incomplete, and flagged
        // resalable.
        if(decision.Action=="Release"){
            if(!source.Active||inspection.Physical!="Intact"||inspection.Seal=="Open"||inspection.Complete=="No"||!inspection.Resalable) throw new QuarantineRuleException("NotResalable");
            // Tracked goods need trace verification and an explicit lot. The pattern match both
            // checks that LotId is present and binds it to returnedLotId.
            if(source.Tracked){
                if(!inspection.TraceVerified || decision.LotId is not {} returnedLotId) throw new QuarantineRuleException("TraceError");
                // Returns a row only when all of these hold. The lot belongs to the product, is in
                // this branch or has no branch, is active with a non-negative quantity, has an
                // expiry date if the product needs one, and is not expired by the server date.
                // Also, the quantity sold from that lot on this detail must cover this release
                // plus earlier releases to it: with 5 sold and 3 already released, 2 passes and 3
                // fails.
                using var k=Cmd(c,t,@"SELECT l.Cantidad FROM Lotes l WITH(UPDLOCK,HOLDLOCK)
WHERE l.LoteId=@Lot AND l.ProductoId=@Product AND (l.SucursalId=@Branch OR l.SucursalId IS NULL)
AND l.Activo=1 AND l.Cantidad>=0
AND (@Expiry=0 OR l.FechaVencimiento IS NOT NULL)
AND (l.FechaVencimiento IS NULL OR l.FechaVencimiento>=CAST(SYSDATETIME() AS date))
AND (SELECT ISNULL(SUM(v.Cantidad),0) FROM VentaDetalleLotes v WHERE v.VentaDetalleId=@Detail AND v.LoteId=@Lot)
    >=@Qty+(SELECT ISNULL(SUM(d.Quantity),0) FROM QuarantineDecisions d WHERE d.SaleDetailId=@Detail AND d.LotId=@Lot AND d.Action='Release')",
("@Lot",returnedLotId),("@Product",source.ProductId),("@Branch",SessionService.SucursalId),("@Expiry",source.Expiry),("@Detail",decision.DetailId),("@Qty",decision.Quantity));
                // ExecuteScalar returns null when the filter leaves no row, so any of the lot
                // conditions failing surfaces as "LotError".
                if(k.ExecuteScalar()==null) throw new QuarantineRuleException("LotError");
                // The lot row was locked by the previous SELECT, so its quantity cannot change
                // between the check and this increment.
                using var u=Cmd(c,t,"UPDATE Lotes SET Cantidad=Cantidad+@Qty WHERE LoteId=@Lot",("@Qty",decision.Quantity),("@Lot",returnedLotId)); u.ExecuteNonQuery();
            }else if(decision.LotId!=null)throw new QuarantineRuleException("TraceError");
            // The branch inventory row is read under lock, so the opening balance written to
            // Kardex matches the value this transaction updates.
            using var w=Cmd(c,t,"SELECT Existencia FROM Inventario WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Product AND SucursalId=@Branch",("@Product",source.ProductId),("@Branch",SessionService.SucursalId));
            // A missing inventory row or a negative opening balance stops the release as
            // "StockError" rather than creating or adding to a bad balance.
            var before=w.ExecuteScalar(); if(before==null||before==DBNull.Value) throw new QuarantineRuleException("StockError"); decimal opening=Convert.ToDecimal(before); if(opening<0)throw new QuarantineRuleException("StockError");
            // Adds the quantity to branch stock and writes an 'Entrada' Kardex line from opening
            // to opening+quantity. The reference "Quarantine <OperationId>" links the movement to
            // the decision.
            using var s=Cmd(c,t,@"UPDATE Inventario SET Existencia=Existencia+@Qty WHERE ProductoId=@Product AND SucursalId=@Branch;
INSERT Kardex(ProductoId,TipoMovimiento,Referencia,Entrada,Salida,ExistenciaAnterior,ExistenciaNueva,UsuarioId,Fecha)
VALUES(@Product,'Entrada',@Ref,@Qty,0,@Before,@Before+@Qty,@Actor,SYSDATETIME());",
("@Product",source.ProductId),("@Branch",SessionService.SucursalId),("@Qty",decision.Quantity),("@Before",opening),("@Actor",SessionService.UsuarioId),("@Ref","Quarantine "+decision.OperationId)); s.ExecuteNonQuery();
        }
        // Supplier decisions require a supplier id and non-empty evidence. Both this and the
        // lookup below report "SupplierError".
        if(decision.Action=="Supplier"){ if(decision.SupplierId is not {} supplier||evidence.Length==0)throw new QuarantineRuleException("SupplierError");
            // The supplier must exist and be active. HOLDLOCK keeps that row unchanged until
            // commit.
            using var k=Cmd(c,t,"SELECT COUNT(*) FROM Proveedores WITH(HOLDLOCK) WHERE ProveedorId=@Id AND Activo=1",("@Id",supplier)); if(Convert.ToInt32(k.ExecuteScalar())!=1) throw new QuarantineRuleException("SupplierError"); }
        // Every action writes one decision row. LotId is stored only for Release and SupplierId
        // only for Supplier; other actions store NULL for them even if the caller filled them in.
        using var ins=Cmd(c,t,"INSERT QuarantineDecisions(OperationId,RequestId,SaleDetailId,Quantity,Action,Physical,Seal,Complete,TraceVerified,Resalable,Reason,LotId,SupplierId,Evidence,ActorId)\nVALUES(@Operation,@Id,@Detail,@Qty,@Action,@Physical,@Seal,@Complete,@Trace,@Resalable,@Reason,@Lot,@Supplier,@Evidence,@Actor)",
 ("@Operation",decision.OperationId),("@Id",decision.RequestId),("@Detail",decision.DetailId),("@Qty",decision.Quantity),("@Action",decision.Action),("@Physical",inspection.Physical),("@Seal",inspection.Seal),("@Complete",inspection.Complete),("@Trace",inspection.TraceVerified),("@Resalable",inspection.Resalable),("@Reason",reason),
 ("@Lot",decision.Action=="Release"?(object?)decision.LotId??DBNull.Value:DBNull.Value),("@Supplier",decision.Action=="Supplier"?(object?)decision.SupplierId??DBNull.Value:DBNull.Value),("@Evidence",evidence),("@Actor",SessionService.UsuarioId));
        ins.ExecuteNonQuery();
        // The audit event uses module Inventario and action "Quarantine.<Action>", and is keyed by
        // OperationId. It is persisted with the same transaction, so it commits or rolls back with
        // the decision.
        AuditOutbox.Persist(c,new PendingAuditEvent(Guid.NewGuid(),SessionService.UsuarioId,"Inventario","Quarantine."+decision.Action,$"{decision.OperationId}; request={decision.RequestId}; detail={decision.DetailId}; qty={decision.Quantity}; {reason}",decision.OperationId.ToString(),Environment.MachineName,DateTime.UtcNow),t);
        t.Commit(); return decision.OperationId;
    }
    /// <summary>
    /// Read-only lookup. RequireRead accepts either the Ventas or the Caja permission, and
    /// RequireCase limits it to cases of the session branch. Returns null when the request was
    /// never compensated.
    /// </summary>
    public ReturnCompensation? Compensation(Guid requestId)
    {
        using var c=Open(); using var t=c.BeginTransaction(); RequireRead(c,t); RequireCase(c,t,requestId); var result=ReadCompensation(c,t,requestId); t.Commit(); return result;
    }

    /// <summary>
    /// All joins are inner, so a compensation row is returned only together with its case,
    /// resolution and actor name. Otherwise the method returns null.
    /// </summary>
    private static ReturnCompensation? ReadCompensation(SqlConnection c,SqlTransaction t,Guid requestId)
    {
        using var k=Cmd(c,t,@"SELECT cp.CompensationId,rc.SaleId,z.ReturnId,cp.CashId,u.Nombre,cp.Reason,
    cp.PaymentEvidence,cp.DebtRestored,cp.CashRecovered,cp.CreatedUtc
FROM ReturnCompensations cp JOIN ReturnCases rc ON rc.RequestId=cp.RequestId
JOIN ReturnResolutions z ON z.RequestId=cp.RequestId JOIN Usuarios u ON u.UsuarioId=cp.ActorId
WHERE cp.RequestId=@Id",("@Id",requestId));
        using var d=k.ExecuteReader();
        return !d.Read()?null:new ReturnCompensation(d.GetGuid(0),requestId,d.GetInt64(1),d.GetInt64(2),d.GetInt64(3),d.GetString(4),d.GetString(5),d.GetString(6),d.GetDecimal(7),d.GetDecimal(8),DateTime.SpecifyKind(d.GetDateTime(9),DateTimeKind.Utc));
    }
    /// <summary>
    /// Reverses a confirmed return. It takes back 'Disponible' stock, restores the credit debt
    /// (exactly one receivable row, status not 'Anulada', result not above MontoOriginal, Estado
    /// back to 'Pendiente' unless 'Vencida'), and records recovered cash as an inflow. Every guard
    /// runs before the first write, and a failure later leaves the transaction uncommitted, so
    /// nothing is kept.
    /// </summary>
    internal ReturnCompensation CompensateFromCaja(Guid requestId,long cashId,string reason,string paymentEvidence)
    {
        // Both texts are checked before any connection opens: the reason must be 1 to 1000
        // characters and the evidence 1 to 200.
        reason=ValidateText(reason,1000); paymentEvidence=ValidateText(paymentEvidence,200);
        using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,"Caja","Abrir","CobrarPreventa"); var saleId=RequireCase(c,t,requestId); LockSale(c,t,saleId);
        // Once any quarantine decision other than Hold exists, stock has moved outside this
        // return, so automatic compensation is refused.
        using(var k=Cmd(c,t,"SELECT COUNT(*) FROM QuarantineDecisions WHERE RequestId=@Id AND Action<>'Hold'",("@Id",requestId))) if(Convert.ToInt32(k.ExecuteScalar())>0) throw new InvalidOperationException("Quarantine disposition requires linked reconciliation before compensation.");
        // Matches the request as the returned half of an exchange, or its sale as the new sale of
        // one. Either way, compensating only one side would leave the exchange unbalanced.
        using(var k=Cmd(c,t,"SELECT COUNT(*) FROM ReturnExchanges WHERE RequestId=@Id OR NewSaleId=@Sale",("@Id",requestId),("@Sale",saleId))) if(Convert.ToInt32(k.ExecuteScalar())>0) throw new InvalidOperationException("La devolucion pertenece a un cambio vinculado. No se puede compensar una mitad del cambio de forma independiente.");
        SecurityAuthorization.RequireAdministrator(c,t);
        // The drawer must be the caller's own, open, and in this branch. It is locked so it cannot
        // close while the inflow is being recorded.
        using(var n=Cmd(c,t,"SELECT COUNT(*) FROM Caja WITH(UPDLOCK,HOLDLOCK) WHERE CajaId=@Cash AND UsuarioId=@Actor AND SucursalId=@Branch AND Estado='Abierta'",("@Cash",cashId),("@Actor",SessionService.UsuarioId),("@Branch",SessionService.SucursalId))) if(Convert.ToInt32(n.ExecuteScalar())!=1) throw new InvalidOperationException("Se requiere su caja abierta en esta sucursal.");
        var sale=ReadSale(c,t,saleId); if(sale.Status.Equals("Anulada",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La venta esta anulada; requiere conciliacion.");
        // Only one compensation per request is allowed. Its existence also turns the request into
        // 'Compensada' in History.
        if(ReadCompensation(c,t,requestId)!=null) throw new InvalidOperationException("Esta devolucion ya fue compensada. Consulte su comprobante.");
        long returnId; decimal debt,refund;
        // DebtReduction and Refund are the amounts recorded at confirmation; Refund there holds
        // the cash part only.
        using(var k=Cmd(c,t,"SELECT ReturnId,DebtReduction,Refund FROM ReturnResolutions WHERE RequestId=@Id",("@Id",requestId))) { using var d=k.ExecuteReader(); if(!d.Read()) throw new InvalidOperationException("Solo se compensan devoluciones confirmadas."); returnId=d.GetInt64(0); debt=d.GetDecimal(1); refund=d.GetDecimal(2); }
        // The sum of the request's line totals must equal DebtReduction+Refund and also the posted
        // Devoluciones.Total. For example, lines of 60 and 40 with debt 70 and refund 30 give 100
        // = 100 = 100 and pass. A request with no lines fails through COUNT(*)>0.
        using(var ok=Cmd(c,t,@"SELECT CASE WHEN COUNT(*)>0 AND SUM(l.Total)=@Total
    AND SUM(l.Total)=(SELECT d.Total FROM Devoluciones d WHERE d.DevolucionId=@Return)
    THEN 1 ELSE 0 END FROM ReturnCaseLines l WHERE l.RequestId=@Id",("@Id",requestId),("@Return",returnId),("@Total",debt+refund))) if(Convert.ToInt32(ok.ExecuteScalar())!=1) throw new InvalidOperationException("Los importes originales no concilian. No se puede compensar automaticamente.");
        // Only the latest return can be corrected. Any other uncompensated request on the sale
        // that is still open (unresolved and not cancelled), or that was resolved into a later
        // ReturnId, blocks this one.
        using(var k=Cmd(c,t,"SELECT COUNT(*) FROM ReturnCases rc\nLEFT JOIN ReturnResolutions z ON z.RequestId=rc.RequestId\nWHERE rc.SaleId=@Sale AND rc.RequestId<>@Id\nAND NOT EXISTS(SELECT 1 FROM ReturnCompensations cp WHERE cp.RequestId=rc.RequestId)\nAND ((z.RequestId IS NULL AND NOT EXISTS(SELECT 1 FROM ReturnCaseEvents e WHERE e.RequestId=rc.RequestId AND e.Kind='Cancelada')) OR z.ReturnId>@Return)",("@Sale",saleId),("@Id",requestId),("@Return",returnId))) if(Convert.ToInt32(k.ExecuteScalar())!=0) throw new InvalidOperationException("Primero resuelva solicitudes pendientes o compense las devoluciones posteriores. Solo se corrige la ultima devolucion vigente.");
        // Also checks Devoluciones rows posted for the sale after this one that are not 'Anulada'
        // and not compensated. This covers returns that have no ReturnResolutions row linking them
        // to a request.
        using(var k=Cmd(c,t,@"SELECT COUNT(*) FROM Devoluciones d WHERE d.VentaId=@Sale AND d.DevolucionId>@Return
AND d.TipoDevolucion='Venta' AND ISNULL(d.Estado,'Registrada')<>'Anulada'
AND NOT EXISTS(SELECT 1 FROM ReturnResolutions z JOIN ReturnCompensations cp ON cp.RequestId=z.RequestId WHERE z.ReturnId=d.DevolucionId)",
("@Sale",saleId),("@Return",returnId))) if(Convert.ToInt32(k.ExecuteScalar())!=0) throw new InvalidOperationException("Existe una devolucion posterior vigente. Corrija primero la mas reciente para conservar cantidades y centavos.");
        // A locked electronic-invoice row or a non-blank NumeroComprobante on the sale counts as a
        // fiscal document and blocks the reversal before any balance or stock changes.
        using(var k=Cmd(c,t,@"SELECT (SELECT COUNT(*) FROM FacturasElectronicas WITH(UPDLOCK,HOLDLOCK) WHERE VentaId=@Sale)
    +(SELECT COUNT(*) FROM Ventas WHERE VentaId=@Sale AND NULLIF(LTRIM(RTRIM(NumeroComprobante)),'') IS NOT NULL)",("@Sale",saleId)))
            if(Convert.ToInt32(k.ExecuteScalar())!=0) throw new InvalidOperationException("Documento fiscal: la correccion requiere una contrapartida fiscal homologada. No se cambiaron saldos ni inventario.");
        // Only 'Disponible' lines entered branch stock at confirmation; quarantine lines never
        // did, so they are left out.
        var products=new List<(int ProductId,decimal Quantity)>();
        // Quantities are summed per product and ordered by ProductoId, so the product locks in the
        // loop are always taken in the same order.
        using(var k=Cmd(c,t,@"SELECT d.ProductoId,SUM(l.Quantity)
FROM ReturnCaseLines l JOIN VentaDetalles d ON d.VentaDetalleId=l.SaleDetailId
WHERE l.RequestId=@Id AND l.Destination='Disponible'
GROUP BY d.ProductoId ORDER BY d.ProductoId",("@Id",requestId))) using(var d=k.ExecuteReader()) while(d.Read()) products.Add((d.GetInt32(0),d.GetDecimal(1)));
        // For each product, the batch checks three things: the product still has no lot or expiry
        // control, stock covers the quantity, and the removal writes a 'Salida' Kardex line. A
        // failed check raises 51021, which ExecuteCompensationCommand turns into
        // InvalidOperationException.
        foreach(var p in products){ using var k=Cmd(c,t,@"DECLARE @Before decimal(18,2);
IF NOT EXISTS(SELECT 1 FROM Productos WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Product AND ManejaLote=0 AND ManejaVencimiento=0)
    THROW 51021,'El producto ahora requiere trazabilidad por lote; no se puede retirar automaticamente.',1;
SELECT @Before=Existencia FROM Inventario WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Product AND SucursalId=@Branch;
IF @Before IS NULL OR @Before<@Qty THROW 51021,'Existencia insuficiente para compensar sin stock negativo.',1;
UPDATE Inventario SET Existencia=Existencia-@Qty WHERE ProductoId=@Product AND SucursalId=@Branch;
INSERT Kardex(ProductoId,TipoMovimiento,Referencia,Entrada,Salida,ExistenciaAnterior,ExistenciaNueva,UsuarioId,Fecha)
VALUES(@Product,'Salida',@Reference,0,@Qty,@Before,@Before-@Qty,@Actor,SYSDATETIME());",("@Product",p.ProductId),("@Qty",p.Quantity),("@Branch",SessionService.SucursalId),("@Reference","Compensacion devolucion #"+returnId),("@Actor",SessionService.UsuarioId)); ExecuteCompensationCommand(k); }
        // The sale and original cash movement are immutable. Recover only the balance created inside the posted return.
        if(debt>0){ using var k=Cmd(c,t,@"IF (SELECT COUNT(*) FROM CuentasPorCobrar WITH(UPDLOCK,HOLDLOCK) WHERE VentaId=@Sale)<>1
    THROW 51021,'Cuenta por cobrar ausente o duplicada; requiere conciliacion.',1;
UPDATE CuentasPorCobrar SET MontoPendiente=MontoPendiente+@Debt,Estado=CASE WHEN Estado='Vencida' THEN Estado ELSE 'Pendiente' END
WHERE VentaId=@Sale AND Estado<>'Anulada' AND MontoPendiente>=0 AND MontoPendiente+@Debt<=MontoOriginal;
IF @@ROWCOUNT<>1 THROW 51021,'No es seguro restablecer la deuda; requiere conciliacion.',1;",("@Sale",saleId),("@Debt",debt)); ExecuteCompensationCommand(k); }
        // The compensation id is generated before the cash movement so that movement's Referencia
        // can carry it.
        var compensation=Guid.NewGuid();
        // The refund originally left the drawer as a 'Salida'; recovering it is an 'Entrada' into
        // the drawer given here.
        if(refund>0) using(var k=Cmd(c,t,"INSERT MovimientosCaja(CajaId,TipoMovimiento,Monto,Concepto,Referencia,Fecha) VALUES(@Cash,'Entrada',@Amount,@Concept,@Reference,SYSDATETIME())",("@Cash",cashId),("@Amount",refund),("@Concept",$"Recuperacion reembolso devolucion #{returnId}"),("@Reference",compensation.ToString()))) k.ExecuteNonQuery();
        using(var k=Cmd(c,t,"INSERT ReturnCompensations(CompensationId,RequestId,CashId,ActorId,Reason,PaymentEvidence,DebtRestored,CashRecovered)\nVALUES(@Compensation,@Id,@Cash,@Actor,@Reason,@Evidence,@Debt,@Refund)",("@Compensation",compensation),("@Id",requestId),("@Cash",cashId),("@Actor",SessionService.UsuarioId),("@Reason",reason),("@Evidence",paymentEvidence),("@Debt",debt),("@Refund",refund))) k.ExecuteNonQuery();
        Audit(c,t,"CompensarCaja",requestId,$"Compensacion {compensation}; devolucion #{returnId}; deuda restablecida {debt}; reembolso recuperado {refund}; {reason}; {paymentEvidence}");
        // Re-reading picks up database-filled values such as CreatedUtc and the actor name. The
        // row was inserted in this transaction, so the result is not null.
        var result=ReadCompensation(c,t,requestId)!; t.Commit(); return result;
    }
    /// <summary>
    /// Only error 51021, the number the T-SQL batches in this class throw, becomes an
    /// InvalidOperationException that carries the server message. Every other SqlException
    /// propagates unchanged.
    /// </summary>
    private static void ExecuteCompensationCommand(SqlCommand command)
    {
        try{command.ExecuteNonQuery();}catch(SqlException ex) when(ex.Number==51021){throw new InvalidOperationException(ex.Message,ex);}
    }
    private string _connectionString
    {
        get { return _connection.Invoke(); }
    }
    /// <summary>
    /// A null connectionString is passed straight to DatabaseService.BindConnection, which chooses
    /// the connection source.
    /// </summary>
    public ReturnWorkflowService(string? connectionString = null) { _connection = DatabaseService.BindConnection(connectionString); }
    /// <summary>
    /// Matches "RD" followed by 20 uppercase hex characters (22 in total). That is the shape
    /// produced from 10 random bytes by Convert.ToHexString, so lowercase hex is rejected.
    /// </summary>
    public static bool IsReturnCode(string value) =>
        value.Length==22 && value.StartsWith("RD",StringComparison.Ordinal) &&
        value.AsSpan(2).IndexOfAnyExcept("0123456789ABCDEF") == -1;
    /// <summary>
    /// Freezes the sale's return terms the first time it is called for a sale; later calls return
    /// at once. When no company policy exists, default terms with Configured false are stored, and
    /// Request will refuse the sale until AuthorizeLegacySale runs.
    /// </summary>
    internal static void CaptureSale(SqlConnection c, SqlTransaction t, long saleId)
    {
        using var exists=Cmd(c,t,"SELECT COUNT(*) FROM ReturnSaleSnapshots WHERE SaleId=@Sale",("@Sale",saleId));
        if(Convert.ToInt32(exists.ExecuteScalar())>0) return;
        var terms=new SaleReturnTerms();
        // Takes the highest Version of the policy for the company of the sale's branch. HOLDLOCK
        // keeps that policy from changing until the snapshot is written.
        using(var k=Cmd(c,t,@"SELECT TOP 1 p.PolicyId,p.AcceptReturns,p.Days,p.AllowPartial,p.RequireAuthorization,p.ReceiptText,p.RulesJson
FROM Ventas v JOIN Sucursales s ON s.SucursalId=v.SucursalId
JOIN CompanyReturnPolicies p WITH(HOLDLOCK) ON p.CompanyId=s.EmpresaId
WHERE v.VentaId=@Sale ORDER BY p.Version DESC",("@Sale",saleId))){
            using var d=k.ExecuteReader();
            if(d.Read()){
                terms=new SaleReturnTerms{PolicyId=d.GetInt64(0),Configured=true,Accept=d.GetBoolean(1),Days=d.GetInt32(2),Partial=d.GetBoolean(3),Authorization=d.GetBoolean(4),Text=d.GetString(5)};
                // RulesJson is a list of product or category exceptions. A JSON null becomes an
                // empty list.
                var rules=JsonSerializer.Deserialize<List<ReturnRule>>(d.GetString(6))??new();
                // The reader must be closed before another command runs on this connection,
                // because a connection without multiple active result sets allows only one open
                // reader.
                d.Close();
                using var l=Cmd(c,t,"SELECT DISTINCT d.ProductoId,ISNULL(p.CategoriaId,0),p.Nombre FROM VentaDetalles d JOIN Productos p ON p.ProductoId=d.ProductoId WHERE d.VentaId=@Sale",("@Sale",saleId));
                using var i=l.ExecuteReader();
                while(i.Read()){ var product=i.GetInt32(0);var category=i.GetInt32(1);var matched=rules.SingleOrDefault(r=>r.Scope=="Producto"&&r.TargetId==product)??rules.SingleOrDefault(r=>r.Scope=="Categoria"&&r.TargetId==category);
                 // Stores the rule per product and builds its printed exception line: the product
                 // name, then either "<Days> dias" or "sin devolucion comercial", then the rule
                 // conditions.
                 if(matched!=null){terms.Products[product]=matched; terms.PrintedExceptions[product]=$"{i.GetString(2)}: {(matched.Accept?$"{matched.Days} dias":"sin devolucion comercial")}. {matched.Conditions}";}}
            }
        }
        // Draws a random code and checks it under a range lock, retrying on a collision. A
        // concurrent insert of the same code is blocked until this transaction ends.
        string code; while(true){ code="RD"+Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10));
            using var check=Cmd(c,t,"SELECT COUNT(*) FROM ReturnSaleSnapshots WITH(UPDLOCK,HOLDLOCK) WHERE Code=@Code",("@Code",code));
            if(Convert.ToInt32(check.ExecuteScalar())==0) break; }
        // INSERT…SELECT takes SoldAt from the sale's Fecha. If the sale row does not exist,
        // nothing is inserted.
        using var snap=Cmd(c,t,"INSERT ReturnSaleSnapshots(SaleId,Code,SoldAt,TermsJson) SELECT VentaId,@Code,Fecha,@Terms FROM Ventas WHERE VentaId=@Sale",("@Sale",saleId),("@Code",code),("@Terms",JsonSerializer.Serialize(terms))); snap.ExecuteNonQuery();
    }
    public ReturnSaleView Load(string code)
    {
        // The code format is checked before any connection opens, so malformed input never reaches
        // the database.
        if(!IsReturnCode(code)) throw new ArgumentException("Codigo de devolucion invalido.");
        // ExecuteScalar returns null for an unknown code, which raises the not-found message.
        // ReadSale then still enforces the branch check.
        using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,"Ventas","Ver","Devolver"); using var k=Cmd(c,t,"SELECT SaleId FROM ReturnSaleSnapshots WHERE Code=@Code",("@Code",code)); var saleId=Convert.ToInt64(k.ExecuteScalar()??throw new InvalidOperationException("No se encontro la factura en esta base de datos.")); var result=ReadSale(c,t,saleId); t.Commit(); return result;
    }
    public ReturnSaleView Load(long saleId)
    {
        // Same permission and branch checks as the code overload, but the sale is looked up
        // directly by id.
        using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,"Ventas","Ver","Devolver"); var result=ReadSale(c,t,saleId); t.Commit(); return result;
    }
    /// <summary>
    /// Grants return terms to a sale whose snapshot has no configured policy. The
    /// ReturnLegacyReviews row takes precedence over the snapshot terms in ReadSale because of
    /// COALESCE(a.TermsJson,s.TermsJson).
    /// </summary>
    public ReturnSaleView AuthorizeLegacySale(long saleId,int days,bool allowPartial,string conditions,string reason)
    {
        // Days must be in 0..3650; both texts are trimmed and limited to 1 to 1000 characters.
        if(days<0||days>3650) throw new ArgumentOutOfRangeException(nameof(days),"El plazo debe estar entre 0 y 3650 dias.");
        conditions=ValidateText(conditions,1000); reason=ValidateText(reason,1000);
        using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,"Ventas","Devolver");
        var sale=ReadSale(c,t,saleId);
        SecurityAuthorization.RequireAdministrator(c,t);
        // Terms that are already configured, from a policy snapshot or an earlier review, cannot
        // be replaced here.
        if(sale.Terms.Configured) throw new InvalidOperationException("La factura ya tiene condiciones guardadas; no se pueden reemplazar mediante esta revision.");
        if(sale.Status.Equals("Anulada",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("No se puede autorizar una venta anulada.");
        using(var dateQuery=Cmd(c,t,"SELECT CAST(SYSDATETIME() AS date)")){
            var today=Convert.ToDateTime(dateQuery.ExecuteScalar());
            // The window always starts at the original sale date and is measured against the
            // server date. A sale on day D with days=10 is rejected from day D+11 onward, and a
            // sale dated after today is rejected too.
            if(sale.Date.Date>today || sale.Date.Date.AddDays(days)<today)
                throw new InvalidOperationException("La fecha original queda fuera del plazo indicado. La autorizacion no reinicia la fecha de compra.");
            // A sale with no snapshot gets one here, with default unconfigured terms and its
            // original date, so the sale has a return code. The review row then supplies the
            // effective terms.
            if(string.IsNullOrEmpty(sale.Code))
            {
                var code="RD"+Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10));
                using var insert=Cmd(c,t,"INSERT ReturnSaleSnapshots(SaleId,Code,SoldAt,TermsJson) VALUES(@Sale,@Code,@Date,@Terms)",
                    ("@Sale",saleId),("@Code",code),("@Date",sale.Date),("@Terms",JsonSerializer.Serialize(new SaleReturnTerms())));
                insert.ExecuteNonQuery();
            }
            // Authorization=true means every later Request on this sale requires an administrator.
            var terms=new SaleReturnTerms{Configured=true,AdministrativeReview=true,Accept=true,Days=days,Partial=allowPartial,Authorization=true,Text=conditions};
            using var review=Cmd(c,t,"INSERT ReturnLegacyReviews(SaleId,ActorId,Reason,TermsJson) VALUES(@Sale,@Actor,@Reason,@Terms)",
                ("@Sale",saleId),("@Actor",SessionService.UsuarioId),("@Reason",reason),("@Terms",JsonSerializer.Serialize(terms))); review.ExecuteNonQuery();
        }
        // No request exists yet, so the audit entry gets a fresh Guid as its key and names the
        // sale in its detail text.
        Audit(c,t,"AutorizarAnterior",Guid.NewGuid(),$"Factura #{saleId}; plazo desde fecha original: {days} dias; parciales: {allowPartial}; {reason}");
        var result=ReadSale(c,t,saleId); t.Commit(); return result;
    }
    /// <summary>
    /// Locks the sale row and fails with UnauthorizedAccessException when the sale is missing or in
    /// another branch. The date comes from the snapshot's SoldAt, falling back to Ventas.Fecha.
    /// Terms come from the legacy review, then the snapshot, or default to unconfigured when
    /// neither exists.
    /// </summary>
    private static ReturnSaleView ReadSale(SqlConnection c, SqlTransaction t, long saleId)
    {
        using var k=Cmd(c,t,@"SELECT COALESCE(s.SoldAt,v.Fecha),v.Estado,ISNULL(cl.Nombre,'Cliente general'),u.Nombre,s.Code,COALESCE(a.TermsJson,s.TermsJson),v.Total,v.Descuento,v.Impuesto,a.ActorId,a.CreatedUtc,a.Reason
FROM Ventas v WITH(UPDLOCK,HOLDLOCK)
LEFT JOIN ReturnSaleSnapshots s ON s.SaleId=v.VentaId
LEFT JOIN ReturnLegacyReviews a ON a.SaleId=v.VentaId
LEFT JOIN Clientes cl ON cl.ClienteId=v.ClienteId JOIN Usuarios u ON u.UsuarioId=v.UsuarioId
WHERE v.VentaId=@Sale AND v.SucursalId=@Branch",("@Sale",saleId),("@Branch",SessionService.SucursalId));
        using var d=k.ExecuteReader(); if(!d.Read()) throw new UnauthorizedAccessException("La venta no existe o pertenece a otra sucursal.");
        // A row with NULL terms gets default terms. Stored JSON that deserializes to null is
        // treated as unreadable and throws.
        var result=new ReturnSaleView{SaleId=saleId,Date=d.GetDateTime(0),Status=d.GetString(1),Customer=d.GetString(2),Cashier=d.GetString(3),Code=d.IsDBNull(4)?"":d.GetString(4),
            Terms=d.IsDBNull(5)?new SaleReturnTerms():JsonSerializer.Deserialize<SaleReturnTerms>(d.GetString(5))?? throw new InvalidOperationException("Politica ilegible."),Total=d.GetDecimal(6),Discount=d.GetDecimal(7),Tax=d.GetDecimal(8),
            LegacyReview=d.IsDBNull(9)?null:new LegacyReturnReview(d.GetInt32(9),DateTime.SpecifyKind(d.GetDateTime(10),DateTimeKind.Utc),d.GetString(11))};
        // Closed before the line query because the connection allows only one open reader.
        d.Close();
        // Returned counts posted Devoluciones quantities for each line, excluding 'Anulada'
        // returns (a NULL Estado counts as 'Registrada') and compensated ones. Reserved counts
        // quantities on requests that are neither resolved nor cancelled. Both feed the
        // remaining-quantity checks.
        using var l=Cmd(c,t,@"SELECT d.VentaDetalleId,d.ProductoId,p.Nombre,ISNULL(p.CodigoBarra,p.Codigo),d.Cantidad,d.Precio,d.Descuento,d.Impuesto,d.TotalLinea,
    CAST(CASE WHEN p.ManejaLote=1 OR EXISTS(SELECT 1 FROM VentaDetalleLotes vl WHERE vl.VentaDetalleId=d.VentaDetalleId) THEN 1 ELSE 0 END AS bit),p.ManejaVencimiento,
    ISNULL((SELECT SUM(dd.Cantidad) FROM DevolucionDetalles dd JOIN Devoluciones dv ON dv.DevolucionId=dd.DevolucionId
        WHERE dv.VentaId=d.VentaId AND dd.VentaDetalleId=d.VentaDetalleId AND ISNULL(dv.Estado,'Registrada')<>'Anulada'
        AND NOT EXISTS(SELECT 1 FROM ReturnResolutions rz JOIN ReturnCompensations cp ON cp.RequestId=rz.RequestId WHERE rz.ReturnId=dv.DevolucionId)),0),
    ISNULL((SELECT SUM(l.Quantity) FROM ReturnCaseLines l JOIN ReturnCases rc ON rc.RequestId=l.RequestId
        WHERE rc.SaleId=d.VentaId AND l.SaleDetailId=d.VentaDetalleId
        AND NOT EXISTS(SELECT 1 FROM ReturnResolutions z WHERE z.RequestId=rc.RequestId)
        AND NOT EXISTS(SELECT 1 FROM ReturnCaseEvents e WHERE e.RequestId=rc.RequestId AND e.Kind='Cancelada')),0)
FROM VentaDetalles d JOIN Productos p ON p.ProductoId=d.ProductoId
WHERE d.VentaId=@Sale ORDER BY d.VentaDetalleId",("@Sale",saleId)); using var i=l.ExecuteReader();
        while(i.Read())
        {
            int productId=i.GetInt32(1);
            // rule stays null when the policy has no exception for this product, and the
            // policy-wide values below are used instead.
            result.Terms.Products.TryGetValue(productId,out var rule);
            // A line is accepted only when terms are configured; a product rule overrides Accept,
            // Days and Conditions. Tracked combines the lot bit with the expiry flag. Deadline is
            // the sale date plus the chosen Days, so a 15-day rule on a sale of day D ends on
            // D+15.
            result.Lines.Add(new ReturnLineView{DetailId=i.GetInt64(0),ProductId=productId,Product=i.GetString(2),Barcode=i.GetString(3),Bought=i.GetDecimal(4),Price=i.GetDecimal(5),Discount=i.GetDecimal(6),Tax=i.GetDecimal(7),OriginalTotal=i.GetDecimal(8),Tracked=i.GetBoolean(9)||i.GetBoolean(10),Returned=i.GetDecimal(11),Reserved=i.GetDecimal(12),Accepted=result.Terms.Configured&&(rule?.Accept??result.Terms.Accept),Deadline=result.Date.Date.AddDays(rule?.Days??result.Terms.Days),Conditions=rule?.Conditions??result.Terms.Text});
        }
        return result;
    }
    /// <summary>
    /// Records a request and its prorated lines without touching stock or money; Caja posts it
    /// later through ConfirmInTransaction. Returns the new request id.
    /// </summary>
    public Guid Request(long saleId,string reason,IReadOnlyCollection<ReturnSelection> selections)
    {
        // Between 1 and 500 selections are allowed, and each must refer to a different sale
        // detail.
        reason=ValidateText(reason,1000); if(selections.Count==0) throw new ArgumentException("Marque al menos un articulo para devolver."); if(selections.Count>500||selections.GroupBy(x=>x.SaleDetailId).Any(x=>x.Count()>1)) throw new ArgumentException("Seleccione lineas distintas de la factura.");
        using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,"Ventas","Devolver"); var sale=ReadSale(c,t,saleId); if(sale.Status.Equals("Anulada",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La venta esta anulada.");
        // Unconfigured sales need AuthorizeLegacySale first, so current policy terms are never
        // applied retroactively.
        if(!sale.Terms.Configured) throw new InvalidOperationException("Esta venta no tiene una politica comercial guardada. Requiere revision administrativa; no se aplican condiciones nuevas retroactivamente.");
        // Only one open request per sale is allowed. This keeps Reserved quantities simple and
        // ensures each confirmation sees every earlier reservation settled.
        using(var pending=Cmd(c,t,@"SELECT COUNT(*) FROM ReturnCases r WHERE SaleId=@Sale
AND NOT EXISTS(SELECT 1 FROM ReturnResolutions z WHERE z.RequestId=r.RequestId)
AND NOT EXISTS(SELECT 1 FROM ReturnCaseEvents e WHERE e.RequestId=r.RequestId AND e.Kind='Cancelada')",("@Sale",saleId))) if(Convert.ToInt32(pending.ExecuteScalar())>0) throw new InvalidOperationException("Esta factura tiene una solicitud pendiente de Caja. Confirme o cancele esa solicitud antes de preparar otra.");
        // Terms that require authorization, including every legacy review, make this request
        // administrator-only.
        if(sale.Terms.Authorization) SecurityAuthorization.RequireAdministrator(c,t);
        using var dateQuery=Cmd(c,t,"SELECT CAST(SYSDATETIME() AS date)"); var today=Convert.ToDateTime(dateQuery.ExecuteScalar());
        // Without partial returns, the request must include every line that still has a remaining
        // quantity, each at exactly that remaining amount; anything less is refused.
        if(!sale.Terms.Partial && (selections.Count!=sale.Lines.Count(l=>l.Remaining>0) || selections.Any(s=>s.Quantity!=sale.Lines.SingleOrDefault(l=>l.DetailId==s.SaleDetailId)?.Remaining))) throw new InvalidOperationException("Esta politica requiere devolver todas las cantidades pendientes.");
        var id=Guid.NewGuid();
        using var hdr=Cmd(c,t,"INSERT ReturnCases(RequestId,SaleId,BranchId,ActorId,Reason) VALUES(@Id,@Sale,@Branch,@Actor,@Reason)",("@Id",id),("@Sale",saleId),("@Branch",SessionService.SucursalId),("@Actor",SessionService.UsuarioId),("@Reason",reason)); hdr.ExecuteNonQuery();
        // Lines are processed in SaleDetailId order, so inserts follow a stable order.
        foreach(var selected in selections.OrderBy(x=>x.SaleDetailId))
        {
            var line=sale.Lines.SingleOrDefault(x=>x.DetailId==selected.SaleDetailId)?? throw new ArgumentException("El articulo no pertenece a esta factura.");
            ValidateSelection(line,selected,today);
            // Passing Returned+Reserved as the previous quantity makes each request take the
            // rounded increment of a cumulative share. Over successive returns the shares add up
            // to the line's original amounts.
            var discount=Allocate(line.Discount,line.Returned+line.Reserved,selected.Quantity,line.Bought);
            var tax=Allocate(line.Tax,line.Returned+line.Reserved,selected.Quantity,line.Bought);
            var total=Allocate(line.OriginalTotal,line.Returned+line.Reserved,selected.Quantity,line.Bought);
            using var ln=Cmd(c,t,"INSERT ReturnCaseLines(RequestId,SaleDetailId,Quantity,Destination,Discount,Tax,Total) VALUES(@Id,@Line,@Qty,@Dest,@Discount,@Tax,@Total)",("@Id",id),("@Line",line.DetailId),("@Qty",selected.Quantity),("@Dest",selected.Destination),("@Discount",discount),("@Tax",tax),("@Total",total)); ln.ExecuteNonQuery();
        }
        // Reservation only; branch stock and return posting remain in Caja verification.
        Audit(c,t,"Solicitar",id,reason); t.Commit(); return id;
    }
    /// <summary>
    /// Prorates an amount by rounding cumulative shares and taking their difference. For original
    /// 10.00 and bought 3, returning one unit at a time gives 3.33, then 6.67-3.33=3.34, then
    /// 10.00-6.67=3.33, which sum exactly to 10.00.
    /// </summary>
    public static decimal Allocate(decimal original,decimal previous,decimal quantity,decimal bought)
    {
        // Rejects a non-positive bought or quantity, a negative previous quantity, and any return
        // that would exceed the quantity bought.
        if(bought<=0||previous<0||quantity<=0||previous+quantity>bought) throw new ArgumentOutOfRangeException(nameof(quantity));
        return Math.Round(original*(previous+quantity)/bought,2,MidpointRounding.AwayFromZero)-Math.Round(original*previous/bought,2,MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Checks in this order: eligibility, deadline (date only), quantity, then destination. The
    /// first failure wins. ConfirmInTransaction repeats the eligibility and deadline checks at
    /// confirmation time.
    /// </summary>
    public static void ValidateSelection(ReturnLineView line,ReturnSelection selection,DateTime today)
    {
        if(!line.Accepted) throw new InvalidOperationException(line.Product+": no admite devolucion comercial. Revise si corresponde una reclamacion por defecto o garantia.");
        if(today.Date>line.Deadline) throw new InvalidOperationException($"Plazo de devolucion vencido: {line.Product}. Fecha limite: {line.Deadline:dd/MM/yyyy}.");
        // Quantity must be positive, have at most two decimals, and not exceed the line's
        // remaining quantity.
        if(selection.Quantity<=0||decimal.Round(selection.Quantity,2)!=selection.Quantity||selection.Quantity>line.Remaining) throw new InvalidOperationException("Cantidad no disponible para "+line.Product+".");
        if(selection.Destination is not ("Disponible" or "Cuarentena")) throw new ArgumentException("Destino no valido.");
        // Goods with a lot or expiry must go to 'Cuarentena'. Only ResolveQuarantine puts them
        // back on sale, with a lot chosen.
        if(selection.Destination=="Disponible"&&line.Tracked) throw new InvalidOperationException("Los articulos con lote o vencimiento deben quedar en cuarentena hasta verificar su trazabilidad; no se reactivan lotes automaticamente.");
    }
    /// <summary>
    /// With pendingOnly true, the list shows only open requests and requires the Caja permission;
    /// otherwise it requires Ventas. Status precedence is Compensada, Cambio, Confirmada,
    /// Cancelada, then pending. Requests without a snapshot or without lines drop out because of
    /// the inner joins, and the amount is the sum of line totals.
    /// </summary>
    public List<ReturnCaseSummary> History(bool pendingOnly=false)
    {
        using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,pendingOnly?"Caja":"Ventas",pendingOnly?"Abrir":"Ver",pendingOnly?"CobrarPreventa":"Devolver");
        using var k=Cmd(c,t,@"SELECT r.RequestId,r.SaleId,s.Code,r.Reason,SUM(l.Total),r.CreatedUtc,
    CASE WHEN EXISTS(SELECT 1 FROM ReturnCompensations cp WHERE cp.RequestId=r.RequestId) THEN 'Compensada' WHEN EXISTS(SELECT 1 FROM ReturnExchanges x WHERE x.RequestId=r.RequestId) THEN 'Cambio' WHEN z.RequestId IS NOT NULL THEN 'Confirmada' WHEN EXISTS(SELECT 1 FROM ReturnCaseEvents e WHERE e.RequestId=r.RequestId AND e.Kind='Cancelada') THEN 'Cancelada' ELSE 'Pendiente de caja' END
FROM ReturnCases r JOIN ReturnSaleSnapshots s ON s.SaleId=r.SaleId JOIN ReturnCaseLines l ON l.RequestId=r.RequestId
LEFT JOIN ReturnResolutions z ON z.RequestId=r.RequestId
WHERE r.BranchId=@Branch AND (@Pending=0 OR (z.RequestId IS NULL AND NOT EXISTS(SELECT 1 FROM ReturnCaseEvents e WHERE e.RequestId=r.RequestId AND e.Kind='Cancelada')))
GROUP BY r.RequestId,r.SaleId,s.Code,r.Reason,r.CreatedUtc,z.RequestId ORDER BY r.CreatedUtc DESC",("@Branch",SessionService.SucursalId),("@Pending",pendingOnly));
        var result=new List<ReturnCaseSummary>(); using var d=k.ExecuteReader(); while(d.Read()) result.Add(new ReturnCaseSummary(d.GetGuid(0),d.GetInt64(1),d.GetString(2),d.GetString(3),d.GetDecimal(4),d.GetDateTime(5),d.GetString(6))); t.Commit(); return result;
    }
    /// <summary>
    /// Lists every event for the case in insertion order, including the 'Cancelada' event written
    /// by Comment.
    /// </summary>
    public List<ReturnComment> Comments(Guid id)
    { using var c=Open(); using var t=c.BeginTransaction(); RequireRead(c,t); RequireCase(c,t,id); using var k=Cmd(c,t,"SELECT e.CreatedUtc,u.Nombre,e.Text FROM ReturnCaseEvents e JOIN Usuarios u ON u.UsuarioId=e.ActorId WHERE e.RequestId=@Id ORDER BY e.EventId",("@Id",id)); var r=new List<ReturnComment>(); using var d=k.ExecuteReader(); while(d.Read()) r.Add(new ReturnComment(d.GetDateTime(0),d.GetString(1),d.GetString(2))); t.Commit(); return r; }
    /// <summary>
    /// Builds a plain-text summary: a header from the first row, one line per returned item, then
    /// compensation and exchange blocks when they exist.
    /// </summary>
    public string Details(Guid id)
    {
        using var c=Open(); using var t=c.BeginTransaction(); RequireRead(c,t); RequireCase(c,t,id);
        using var k=Cmd(c,t,@"SELECT p.Nombre,l.Quantity,l.Destination,l.Total,v.Fecha,u.Nombre,ISNULL(cl.Nombre,'Cliente general')
FROM ReturnCaseLines l JOIN VentaDetalles d ON d.VentaDetalleId=l.SaleDetailId
JOIN Productos p ON p.ProductoId=d.ProductoId JOIN Ventas v ON v.VentaId=d.VentaId
JOIN Usuarios u ON u.UsuarioId=v.UsuarioId LEFT JOIN Clientes cl ON cl.ClienteId=v.ClienteId
WHERE l.RequestId=@Id ORDER BY l.SaleDetailId",("@Id",id)); var lines=new List<string>(); using var d=k.ExecuteReader();
        // The header is added only once, before the first item line, because sale, cashier and
        // customer are the same on every row.
        while(d.Read()) { if(lines.Count==0)lines.Add($"Venta: {d.GetDateTime(4):dd/MM/yyyy HH:mm} | Cajero original: {d.GetString(5)} | Cliente: {d.GetString(6)}"); lines.Add($"{d.GetString(0)} | {d.GetDecimal(1):0.##} | {d.GetString(2)} | {d.GetDecimal(3):N2}"); }
        // Closed before ReadCompensation and the exchange query open their own readers on this
        // connection.
        d.Close();
        var compensation=ReadCompensation(c,t,id);
        if(compensation!=null)
            lines.Add($"\nCOMPENSACION {compensation.CompensationId}\n{compensation.CreatedUtc:dd/MM/yyyy HH:mm} UTC | {compensation.Actor} | Caja #{compensation.CashId}\nDeuda restablecida: {compensation.DebtRestored:N2} | Reembolso recuperado: {compensation.CashRecovered:N2}\nMotivo: {compensation.Reason}\nConstancia: {compensation.PaymentEvidence}");
        using var exchange=Cmd(c,t,"SELECT NewSaleId,AppliedCredit,Collected,Refunded,PaymentEvidence FROM ReturnExchanges WHERE RequestId=@Id",("@Id",id));
        using var ex=exchange.ExecuteReader(); if(ex.Read()) lines.Add($"\nCAMBIO DE MERCANCIA · Nueva factura #{ex.GetInt64(0)}\nSaldo aplicado: {ex.GetDecimal(1):N2} · Cobrado: {ex.GetDecimal(2):N2} · Reembolso real: {ex.GetDecimal(3):N2}\nConstancia: {ex.GetString(4)}");
        ex.Close();
        t.Commit(); return string.Join("\n",lines);
    }
    /// <summary>
    /// Tries the Ventas permission first and falls back to the Caja permission. If both fail, the
    /// second UnauthorizedAccessException propagates.
    /// </summary>
    private static void RequireRead(SqlConnection c,SqlTransaction t)
    {
        try{Require(c,t,"Ventas","Ver","Devolver");}catch(UnauthorizedAccessException){Require(c,t,"Caja","Abrir","CobrarPreventa");}
    }
    /// <summary>
    /// Adds a comment, or cancels the request when cancel is true. A 'Cancelada' event is what
    /// every pending check in this class treats as cancellation.
    /// </summary>
    public void Comment(Guid id,string text,bool cancel=false)
    {
        text=ValidateText(text,2000); using var c=Open(); using var t=c.BeginTransaction(); Require(c,t,"Ventas","Devolver"); var sale=RequireCase(c,t,id);
        // Locking the sale makes a cancellation and a cash confirmation of the same request run
        // one after the other, so EnsurePending sees the other's result.
        LockSale(c,t,sale);
        // Cancelling requires an administrator and a request that is neither confirmed nor already
        // cancelled.
        if(cancel){ SecurityAuthorization.RequireAdministrator(c,t); EnsurePending(c,t,id); }
        using var k=Cmd(c,t,"INSERT ReturnCaseEvents(RequestId,ActorId,Kind,Text) VALUES(@Id,@Actor,@Kind,@Text)",("@Id",id),("@Actor",SessionService.UsuarioId),("@Kind",cancel?"Cancelada":"Comentario"),("@Text",text)); k.ExecuteNonQuery(); Audit(c,t,cancel?"CancelarSolicitud":"Comentar",id,text); t.Commit();
    }
    /// <summary>
    /// Runs a normal confirmation in its own transaction (exchange false, so any cash refund is
    /// paid out) and commits only if the whole posting succeeds.
    /// </summary>
    internal ReturnResolution ConfirmFromCaja(Guid id,long cashId,string paymentEvidence)
    {
        using var c=Open(); using var t=c.BeginTransaction(); var result=ConfirmInTransaction(c,t,id,cashId,paymentEvidence); t.Commit(); return result;
    }
    /// <summary>
    /// Checks, without writing, that a pending request can still be confirmed as part of an
    /// exchange. It leaves the sale lock held in the caller's transaction.
    /// </summary>
    internal static void ValidatePendingExchange(SqlConnection c,SqlTransaction t,Guid id)
    {
        var saleId=RequireCase(c,t,id); LockSale(c,t,saleId); EnsurePending(c,t,id);
        var sale=ReadSale(c,t,saleId);
        if(!sale.Terms.Configured || sale.Status.Equals("Anulada",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La factura no admite este cambio.");
        using var dateQuery=Cmd(c,t,"SELECT CAST(SYSDATETIME() AS date)");
        var today=Convert.ToDateTime(dateQuery.ExecuteScalar());
        using var lines=Cmd(c,t,"SELECT SaleDetailId,Quantity,Destination FROM ReturnCaseLines WHERE RequestId=@Id",("@Id",id));
        using var reader=lines.ExecuteReader();
        int count=0;
        while(reader.Read())
        {
            count++;
            // Single throws when a stored detail is no longer a line of the sale.
            var line=sale.Lines.Single(l=>l.DetailId==reader.GetInt64(0));
            // Reserved already includes this request's own quantities because it is still
            // unresolved, so Returned+Reserved>Bought means the sale is over-committed.
            if(!line.Accepted||today>line.Deadline||line.Returned+line.Reserved>line.Bought||reader.GetDecimal(1)<=0)
                throw new InvalidOperationException("La devolucion esta fuera de plazo o sus cantidades requieren revision.");
            if(line.Tracked&&reader.GetString(2)=="Disponible")
                throw new InvalidOperationException("La mercancia controlada debe revisarse en cuarentena.");
        }
        // A request with no lines cannot back an exchange.
        if(count==0) throw new InvalidOperationException("Solicitud sin articulos.");
    }
    /// <summary>
    /// Posts a pending request inside the caller's transaction; the caller commits. With exchange
    /// true the cash part is recognized as credit for the new sale instead of being paid out of the
    /// drawer.
    /// </summary>
    internal ReturnResolution ConfirmInTransaction(SqlConnection c,SqlTransaction t,Guid id,long cashId,string paymentEvidence,bool exchange=false)
    {
        paymentEvidence=ValidateText(paymentEvidence,200);
        // Permission, case branch, sale lock and pending state are checked in that order before
        // any posting.
        Require(c,t,"Caja","Abrir","CobrarPreventa"); var saleId=RequireCase(c,t,id); LockSale(c,t,saleId); EnsurePending(c,t,id);
        // The drawer must belong to the caller, be open, and be in this branch. It is locked until
        // commit.
        using var cash=Cmd(c,t,"SELECT COUNT(*) FROM Caja WITH(UPDLOCK,HOLDLOCK) WHERE CajaId=@Cash AND UsuarioId=@Actor AND SucursalId=@Branch AND Estado='Abierta'",("@Cash",cashId),("@Actor",SessionService.UsuarioId),("@Branch",SessionService.SucursalId));
        if(Convert.ToInt32(cash.ExecuteScalar())!=1) throw new InvalidOperationException("Se requiere su caja abierta en esta sucursal.");
        var sale=ReadSale(c,t,saleId);
        if(sale.Status.Equals("Anulada",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Venta anulada: no se puede confirmar.");
        using var dateQuery=Cmd(c,t,"SELECT CAST(SYSDATETIME() AS date)");
        var today=Convert.ToDateTime(dateQuery.ExecuteScalar());
        var selected=new List<(ReturnLineView Line,decimal Quantity,string Destination,decimal Discount,decimal Tax,decimal Total)>();
        // Reuses the discount, tax and total computed at request time, so confirmation does not
        // re-prorate.
        using(var lines=Cmd(c,t,"SELECT SaleDetailId,Quantity,Destination,Discount,Tax,Total FROM ReturnCaseLines WHERE RequestId=@Id",("@Id",id)))
        using(var r=lines.ExecuteReader()) while(r.Read()){
            var line=sale.Lines.Single(x=>x.DetailId==r.GetInt64(0));
             if(!line.Accepted || today.Date>line.Deadline) throw new InvalidOperationException($"Plazo de devolucion vencido o articulo no elegible: {line.Product}. Fecha limite {line.Deadline:dd/MM/yyyy}.");
             if(line.Returned+line.Reserved>line.Bought) throw new InvalidOperationException("Las cantidades pendientes exceden la factura. Requiere revision.");
             selected.Add((line,r.GetDecimal(1),r.GetString(2),r.GetDecimal(3),r.GetDecimal(4),r.GetDecimal(5)));
        }
        // refund is the full credit value of the returned lines; on a credit sale part of it goes
        // to debt first.
        decimal refund=selected.Sum(x=>x.Total), debtReduction=0m;
        using(var isCredit=Cmd(c,t,"SELECT ISNULL(TipoVenta,'Contado') FROM Ventas WHERE VentaId=@Sale",("@Sale",saleId))){
        // Both spellings of the credit sale type are accepted; any other value is treated as a
        // cash sale.
        var saleType=Convert.ToString(isCredit.ExecuteScalar())??""; if(saleType=="Credito"||saleType=="Crédito"){
        using var q=Cmd(c,t,"SELECT CuentaCobrarId,MontoPendiente FROM CuentasPorCobrar WITH(UPDLOCK,HOLDLOCK) WHERE VentaId=@Sale AND Estado<>'Anulada'",("@Sale",saleId));
        long accountId; decimal pending;
        // Exactly one receivable row that is not 'Anulada' must exist; zero or several rows abort
        // the confirmation.
        using(var a=q.ExecuteReader()){ if(!a.Read()) throw new InvalidOperationException("No se encontro la cuenta por cobrar de esta venta."); accountId=a.GetInt64(0); pending=a.GetDecimal(1); if(a.Read()) throw new InvalidOperationException("Cuenta por cobrar duplicada; requiere revision."); }
        // Debt is paid down first. With refund 100 and pending 30, debt drops by 30 and 70 goes
        // out as cash; with pending 0 everything is cash.
        debtReduction=Math.Min(refund,pending);
        if(pending<0) throw new InvalidOperationException("Saldo de credito invalido; requiere conciliacion.");
        // The account becomes 'Pagada' when its pending amount reaches exactly zero; otherwise
        // Estado keeps its value.
        using var update=Cmd(c,t,"UPDATE CuentasPorCobrar SET MontoPendiente=MontoPendiente-@Amount,Estado=CASE WHEN MontoPendiente-@Amount=0 THEN 'Pagada' ELSE Estado END WHERE CuentaCobrarId=@Account",("@Amount",debtReduction),("@Account",accountId)); update.ExecuteNonQuery();
        }} var cashRefund=refund-debtReduction;
        // The return header takes the sale and reason from the case. Its Total is the full refund
        // (debt part plus cash), which is the figure CompensateFromCaja reconciles against.
        using var ret=Cmd(c,t,@"INSERT Devoluciones(VentaId,CompraId,UsuarioId,TipoDevolucion,Motivo,Total,Fecha,Estado)
OUTPUT INSERTED.DevolucionId
SELECT SaleId,NULL,@Actor,'Venta',Reason,@Total,SYSDATETIME(),'Registrada' FROM ReturnCases WHERE RequestId=@Id",("@Actor",SessionService.UsuarioId),("@Total",refund),("@Id",id));
        var returnId=Convert.ToInt64(ret.ExecuteScalar());
        foreach(var item in selected)
        {
            using var det=Cmd(c,t,"INSERT DevolucionDetalles(DevolucionId,VentaDetalleId,ProductoId,ProductoNombre,Cantidad,PrecioUnitario,Descuento,Impuesto,Total)\nVALUES(@Return,@Detail,@Product,@Name,@Qty,@Price,@Discount,@Tax,@Total)",
              ("@Return",returnId),("@Detail",item.Line.DetailId),("@Product",item.Line.ProductId),("@Name",item.Line.Product),("@Qty",item.Quantity),("@Price",item.Line.Price),("@Discount",item.Discount),("@Tax",item.Tax),("@Total",item.Total)); det.ExecuteNonQuery();
            // Quarantined lines do not touch stock; they only become available quantities that
            // ResolveQuarantine can release or dispose of.
            if(item.Destination=="Cuarentena") using(var q=Cmd(c,t,"INSERT ReturnQuarantine(RequestId,SaleDetailId,Quantity) VALUES(@Id,@Detail,@Qty)",
                ("@Id",id),("@Detail",item.Line.DetailId),("@Qty",item.Quantity))) q.ExecuteNonQuery();
            else{
                // Repeats the request-time rule in case the product became tracked after the
                // request was made.
                if(item.Line.Tracked) throw new InvalidOperationException("No se permite reingresar lotes sin verificar trazabilidad.");
                // Adds stock and writes an 'Entrada' Kardex line. A missing branch inventory row
                // raises 51021, which reaches the caller as a SqlException because this call is
                // not wrapped by ExecuteCompensationCommand.
                using var s=Cmd(c,t,"DECLARE @Before decimal(18,2);\nSELECT @Before=Existencia FROM Inventario WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Product AND SucursalId=@Branch;\nIF @Before IS NULL THROW 51021,'Falta inventario de la sucursal; revise antes de confirmar.',1;\nUPDATE Inventario SET Existencia=Existencia+@Qty WHERE ProductoId=@Product AND SucursalId=@Branch;\nINSERT Kardex(ProductoId,TipoMovimiento,Referencia,Entrada,Salida,ExistenciaAnterior,ExistenciaNueva,UsuarioId,Fecha)\nVALUES(@Product,'Entrada',@Reference,@Qty,0,@Before,@Before+@Qty,@Actor,SYSDATETIME());",
                  ("@Product",item.Line.ProductId),("@Branch",SessionService.SucursalId),("@Qty",item.Quantity),("@Reference","Devolucion #"+returnId),("@Actor",SessionService.UsuarioId)); s.ExecuteNonQuery();
            }
        }
        // Cash leaves the drawer only when some part was not absorbed by debt and this is not an
        // exchange.
        if(cashRefund>0 && !exchange)
        {
            using var m=Cmd(c,t,"INSERT MovimientosCaja(CajaId,TipoMovimiento,Monto,Concepto,Referencia,Fecha) VALUES(@Cash,'Salida',@Refund,@Concept,@Reference,SYSDATETIME())",("@Cash",cashId),("@Refund",cashRefund),("@Concept","Devolucion venta #"+saleId+": "+paymentEvidence),("@Reference",returnId.ToString())); m.ExecuteNonQuery();
        }
        // Refund stores the cash part only, so DebtReduction+Refund equals the Devoluciones total
        // used in compensation.
        using var res=Cmd(c,t,"INSERT ReturnResolutions(RequestId,ReturnId,CashId,ActorId,DebtReduction,Refund,PaymentEvidence) VALUES(@Id,@Return,@Cash,@Actor,@Debt,@Refund,@Evidence)",
            ("@Id",id),("@Return",returnId),("@Cash",cashId),("@Actor",SessionService.UsuarioId),("@Debt",debtReduction),("@Refund",cashRefund),("@Evidence",paymentEvidence)); res.ExecuteNonQuery();
        // Passes the sale, the new return id, the full refund and the case reason to
        // DevolucionService for the fiscal credit note.
        using(var reason=Cmd(c,t,"SELECT Reason FROM ReturnCases WHERE RequestId=@Id",("@Id",id))) DevolucionService.CrearNotaCreditoFiscalSiAplica(c,t,saleId,returnId,refund,Convert.ToString(reason.ExecuteScalar())??"");
        Audit(c,t,"ConfirmarCaja",id,$"Devolucion #{returnId}; deuda {debtReduction}; {(exchange?"saldo reconocido para cambio":"reembolso")} {cashRefund}; {paymentEvidence}"); return new ReturnResolution(returnId,debtReduction,cashRefund);
    }
    /// <summary>
    /// A resolution row or a 'Cancelada' event means the request is closed; the sum of both counts
    /// must be zero.
    /// </summary>
    private static void EnsurePending(SqlConnection c,SqlTransaction t,Guid id)
    { using var k=Cmd(c,t,"SELECT (SELECT COUNT(*) FROM ReturnResolutions WHERE RequestId=@Id)+(SELECT COUNT(*) FROM ReturnCaseEvents WHERE RequestId=@Id AND Kind='Cancelada')",("@Id",id)); if(Convert.ToInt32(k.ExecuteScalar())!=0) throw new InvalidOperationException("La solicitud ya fue confirmada o cancelada."); }
    /// <summary>
    /// Returns the case's sale id, and hides cases from other branches behind the same
    /// UnauthorizedAccessException as missing ones.
    /// </summary>
    private static long RequireCase(SqlConnection c,SqlTransaction t,Guid id)
    { using var k=Cmd(c,t,"SELECT SaleId FROM ReturnCases WHERE RequestId=@Id AND BranchId=@Branch",("@Id",id),("@Branch",SessionService.SucursalId)); return Convert.ToInt64(k.ExecuteScalar()??throw new UnauthorizedAccessException("Solicitud no disponible en esta sucursal.")); }
    /// <summary>
    /// The result is discarded; the statement holds an update/range lock on the sale until commit,
    /// so writers on one sale run one at a time.
    /// </summary>
    private static void LockSale(SqlConnection c,SqlTransaction t,long sale)
    { using var k=Cmd(c,t,"SELECT VentaId FROM Ventas WITH(UPDLOCK,HOLDLOCK) WHERE VentaId=@Id",("@Id",sale)); k.ExecuteScalar(); }

    internal static void Require(SqlConnection c,SqlTransaction t,string module,params string[] actions)
    {
        string permission=string.Join(",",actions.Select((_,i)=>"@A"+i)); using var k=Cmd(c,t,@"SELECT COUNT(*) FROM Usuarios u WITH(HOLDLOCK)
JOIN UsuarioRoles ur WITH(HOLDLOCK) ON ur.UsuarioId=u.UsuarioId
JOIN Roles r WITH(HOLDLOCK) ON r.RolId=ur.RolId AND r.Activo=1
JOIN RolPermisos rp WITH(HOLDLOCK) ON rp.RolId=r.RolId JOIN Permisos p WITH(HOLDLOCK) ON p.PermisoId=rp.PermisoId AND p.Activo=1
WHERE u.UsuarioId=@Actor AND u.Activo=1 AND ISNULL(u.RequiereCambioPassword,0)=0
AND (p.Modulo=@Module OR p.Modulo='*') AND (p.Accion IN ('*','Administrar') OR p.Accion IN ("+permission+"))",("@Actor",SessionService.UsuarioId),("@Module",module));
        for(int i=0;i<actions.Length;i++) k.Parameters.AddWithValue("@A"+i,actions[i]); if(Convert.ToInt32(k.ExecuteScalar())==0) throw new UnauthorizedAccessException("No tiene permiso vigente para esta operacion.");
    }
    /// <summary>
    /// Audit events use module Devoluciones and are keyed by the request id. They share the
    /// caller's transaction, so they commit together with the change.
    /// </summary>
    private static void Audit(SqlConnection c,SqlTransaction t,string action,Guid id,string detail)
    {
        AuditOutbox.Persist(c,new PendingAuditEvent(Guid.NewGuid(),SessionService.UsuarioId,"Devoluciones",action,detail,id.ToString(),Environment.MachineName,DateTime.UtcNow),t);
    }
    /// <summary>
    /// Returns the trimmed text, and throws when it is empty or longer than the limit. Callers must
    /// use the returned value, because the trimmed copy is what they store.
    /// </summary>
    private static string ValidateText(string value,int length) { value=value.Trim(); if(value.Length==0||value.Length>length) throw new ArgumentException($"Escriba un motivo/comentario de 1 a {length} caracteres."); return value; }
    private SqlConnection Open() { var c=new SqlConnection(_connectionString); c.Open(); return c; }
    /// <summary>
    /// Every command joins the given transaction. AddWithValue infers each parameter's SQL type
    /// from its .NET value.
    /// </summary>
    private static SqlCommand Cmd(SqlConnection c,SqlTransaction t,string sql,params (string,object)[] args)
    { var k=new SqlCommand(sql,c,t); foreach(var (n,v) in args) k.Parameters.AddWithValue(n,v); return k; }
}
