/*
 * Records point-of-sale sales against an open cash register, voids them, and prices and confirms
 * merchandise exchanges tied to return requests, doing each operation inside one SQL Server
 * transaction. A sale is registered in fixed steps: session and item checks, an optional
 * fiscal-number reservation, the header insert, then per line a stock check, lot consumption in
 * expiry order, an inventory decrement and a kardex row, and finally a receivable or payments plus
 * a cash movement. An exchange runs in two steps: PreviewExchange returns a quote carrying a
 * SHA-256 fingerprint, and RegistrarCambioDesdeCaja rebuilds that quote under locks and proceeds
 * only if the fingerprint is unchanged. UltimaVentaId exposes the id of the last sale this
 * instance committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;
/// <summary>
/// Each instance creates its own DatabaseService and ClientePrecioCreditoService, so instances
/// share no in-memory state besides what they read from the session and the database.
/// </summary>
public class VentaService
{
 /// <summary>
 /// Supplies the fallback connection string. ObtenerFaltantesInventario and ObtenerVentas also open
 /// their connections through it directly rather than through ConnectionString.
 /// </summary>
 private readonly DatabaseService _databaseService=new();
 private readonly ClientePrecioCreditoService _clientePrecioCreditoService=new();
 /// <summary>
 /// Passed to AuditoriaService by RegistrarAuditoria and may be null.
 /// </summary>
 private readonly string _auditDirectory;
 private readonly string _connectionString;
 /// <summary>
 /// Leaves _connectionString null, so ConnectionString falls back to the DatabaseService connection
 /// string.
 /// </summary>
 public VentaService() { }
 public VentaService(string connectionString,string? auditDirectory=null){_connectionString=connectionString;_auditDirectory=auditDirectory;}
 /// <summary>
 /// Trims the input. An empty string returns an empty list and more than 100 characters throws. It
 /// first looks for an exact code, barcode or generated-code match. More than one exact row is
 /// rejected as ambiguous, exactly one is returned as is, and none falls through to a substring
 /// search.
 /// </summary>
 public List<ExchangeProduct> BuscarProductosCambio(string text)
 {
  text=text.Trim(); if(text.Length==0)return[]; if(text.Length>100)throw new ArgumentException("El codigo o nombre es demasiado largo.");
  using var c=new SqlConnection(ConnectionString); c.Open();
  using var t=c.BeginTransaction();
  // Permission check inside the transaction, using the same module and action names as the other
  // register operations in this class.
  ReturnWorkflowService.Require(c,t,"Caja","Abrir","CobrarPreventa");
  List<ExchangeProduct> Find(bool exact){
   // The generated code pads ProductoId with zeros and keeps the last eight characters. For
   // example, ProductoId 42 gives CONCAT '0000000042', RIGHT keeps '00000042', and the query
   // matches 'TRI-PROD-00000042'.
   var match=exact?"(p.Codigo=@Text OR p.CodigoBarra=@Text OR CONCAT('TRI-PROD-',RIGHT(CONCAT('00000000',p.ProductoId),8))=@Text)":"(p.Nombre LIKE @Name OR p.Codigo LIKE @Name OR p.CodigoBarra LIKE @Name)";
   using var q=new SqlCommand($"SELECT TOP 100 p.ProductoId,p.Codigo,p.Nombre FROM Productos p WHERE p.Activo=1 AND {match} ORDER BY p.Nombre,p.ProductoId",c,t);
   // Both parameters are always added. Each query text references only the one it needs, and @Name
   // wraps the text in % for a contains-style match.
   q.Parameters.AddWithValue("@Text",text);q.Parameters.AddWithValue("@Name",$"%{text}%");
   var r=new List<ExchangeProduct>();using var d=q.ExecuteReader();
   while(d.Read())r.Add(new ExchangeProduct(d.GetInt32(0),d.GetString(1),d.GetString(2),exact));
   return r;
  }
  var exact=Find(true);if(exact.Count>1)throw new InvalidOperationException("Codigo ambiguo. Revise el catalogo antes de agregar el articulo.");
  // The transaction performs only reads here, so its commit just ends it after the permission
  // check.
  var result=exact.Count==1?exact:Find(false);t.Commit();return result;
 }
 /// <summary>
 /// Builds the quote in its own transaction and commits at once, which releases every lock taken
 /// while building it. Nothing is reserved, so the confirmation step has to rebuild and compare.
 /// </summary>
 public ExchangeQuote PreviewExchange(Guid requestId,long cashId,IReadOnlyList<ExchangeSelection> selections,string type)
 {
  using var c=new SqlConnection(ConnectionString); c.Open();
  using var t=c.BeginTransaction();
  var q=BuildExchangeQuote(c,t,requestId,cashId,selections,type); t.Commit(); return q;
 }

 /// <summary>
 /// Confirms a previewed exchange in one transaction. It rebuilds the quote, checks the
 /// fingerprint, confirms the linked return, registers the new sale with the applied credit,
 /// records any cash refund, writes the ReturnExchanges link and an audit event, and then commits.
 /// </summary>
 internal ExchangeResult RegistrarCambioDesdeCaja(ExchangeQuote expected,string evidence)
 {
  // Reset first so that a failed call leaves 0 instead of the id of an earlier sale.
  UltimaVentaId=0; evidence=evidence.Trim();
  if(evidence.Length is<1 or>200)throw new ArgumentException("Indique una constancia de 1 a 200 caracteres.");
  using var c=new SqlConnection(ConnectionString); c.Open();
  using var t=c.BeginTransaction();
  // Rebuilt from the product ids and quantities on the expected quote's lines. Prices, taxes and
  // balances are read again from the database under locks.
  var q=BuildExchangeQuote(c,t,expected.RequestId,expected.CashId,expected.Lines.Select(l=>new ExchangeSelection(l.ProductId,l.Quantity)).ToArray(),expected.NewSaleType);
  // The fingerprint covers every computed amount, each line, and the acting user and branch. A
  // change in any of them between preview and confirmation makes the hashes differ.
  if(q.Fingerprint!=expected.Fingerprint)throw new InvalidOperationException("Los precios, saldos o cantidades cambiaron. Recalcule el cambio antes de confirmar.");
  // Runs on the same connection and transaction, so the return confirmation rolls back with the
  // rest of the exchange on any later failure.
  var r=new ReturnWorkflowService(ConnectionString).ConfirmInTransaction(c,t,q.RequestId,q.CashId,"Cambio vinculado; saldo aplicado segun comprobante de cambio.",true);
  // The confirmed debt reduction and refund must equal the quote's DebtReduction and
  // AvailableCredit exactly.
  if(r.DebtReduction!=q.DebtReduction||r.Refund!=q.AvailableCredit)throw new InvalidOperationException("El saldo de devolucion cambio; revise la operacion.");
  // Tax is already an amount rounded per line by BuildExchangeQuote. Descuento keeps its default
  // value.
  var items=q.Lines.Select(l=>new VentaItemModel{ProductoId=l.ProductId,Producto=l.Product,Precio=l.Price,Cantidad=l.Quantity,Impuesto=l.Tax}).ToList();
  // Passing AppliedCredit as exchangeCredit switches RegistrarVentaEnTransaccion into exchange
  // mode: line-rounded subtotal, a payment-method label derived from the credit, and a payment
  // under "Saldo de devolucion". No fiscal sequence, quotation or due date is passed.
  var sale=RegistrarVentaEnTransaccion(c,t,q.CustomerId,SessionService.UsuarioId,SessionService.SucursalId,items,q.NewSaleType,"Efectivo",q.CashId,null,null,null,q.AppliedCredit);
  // A refund is paid from the register as a "Salida" referencing the request id. Refund is
  // positive when the credit exceeds a cash new total, or for a credit exchange, where the whole
  // remaining credit is refunded.
  if(q.Refund>0)RegistrarMovimientoCaja(c,t,q.CashId,"Salida",$"Diferencia cambio devolucion #{r.ReturnId}",q.Refund,q.RequestId.ToString());
  // This link row is also what AnularVenta checks to refuse voiding a sale created by an exchange.
  using(var link=new SqlCommand(@"INSERT ReturnExchanges(RequestId,NewSaleId,CashId,ActorId,NewSaleType,NewTotal,AppliedCredit,Collected,Refunded,PaymentEvidence)
VALUES(@Id,@New,@Cash,@Actor,@Type,@Total,@Applied,@Collected,@Refunded,@Evidence)",c,t)){
   link.Parameters.AddWithValue("@Id",q.RequestId);link.Parameters.AddWithValue("@New",sale);link.Parameters.AddWithValue("@Cash",q.CashId);link.Parameters.AddWithValue("@Actor",SessionService.UsuarioId);link.Parameters.AddWithValue("@Type",q.NewSaleType);link.Parameters.AddWithValue("@Total",q.NewTotal);link.Parameters.AddWithValue("@Applied",q.AppliedCredit);link.Parameters.AddWithValue("@Collected",q.Collect);link.Parameters.AddWithValue("@Refunded",q.Refund);link.Parameters.AddWithValue("@Evidence",evidence);
   link.ExecuteNonQuery();
  }
  // Persisted with the transaction, so the audit event commits or rolls back together with the
  // exchange.
  AuditOutbox.Persist(c,new PendingAuditEvent(Guid.NewGuid(),SessionService.UsuarioId,"Caja","Cambio mercancia",$"Factura original #{q.OriginalSaleId}; devolucion #{r.ReturnId}; nueva #{sale}; aplicado {q.AppliedCredit}; cobrar {q.Collect}; reembolsar {q.Refund}; {evidence}",q.RequestId.ToString(),Environment.MachineName,DateTime.UtcNow),t);
  t.Commit();
  // Set only after a successful commit.
  UltimaVentaId=sale;
  // The new credit amount is reported only for "Credito" exchanges; a cash exchange reports 0.
  return new ExchangeResult(q.RequestId,q.OriginalSaleId,r.ReturnId,sale,q.DebtReduction,q.NewSaleType=="Credito"?q.NewTotal:0,q.AppliedCredit,q.Collect,q.Refund);
 }

 /// <summary>
 /// Validates the selection and session, locks the original sale, register, receivable, client,
 /// products and client prices, and computes the amounts. Line order and the hash are
 /// deterministic, so two builds over unchanged data yield the same fingerprint.
 /// </summary>
 static ExchangeQuote BuildExchangeQuote(SqlConnection c,SqlTransaction t,Guid id,long cashId,IReadOnlyList<ExchangeSelection> selections,string type)
 {
  if(type is not("Contado" or "Credito"))throw new ArgumentException("Tipo de venta invalido.");
  // Allows 1 to 100 distinct product ids, each with a quantity above 0 and up to 1,000,000, and at
  // most two decimals. For example, 1.255 is rejected because decimal.Round gives a different
  // value. The permission check runs only after these checks pass.
  if(selections.Count is<1 or>100||selections.Any(l=>l.ProductId<=0||l.Quantity<=0||decimal.Round(l.Quantity,2)!=l.Quantity||l.Quantity>1000000)||selections.Select(l=>l.ProductId).Distinct().Count()!=selections.Count)throw new ArgumentException("Seleccione de 1 a 100 productos distintos, con cantidades positivas de hasta dos decimales.");ReturnWorkflowService.Require(c,t,"Caja","Abrir","CobrarPreventa");
  long original;int? clientId;decimal originalTotal;
  // Finds the return request's original sale in the session branch, provided it is not voided, and
  // sums the request's line totals. The sale row stays locked with UPDLOCK and HOLDLOCK until the
  // transaction ends.
  using(var q=new SqlCommand(@"SELECT v.VentaId,v.ClienteId,(SELECT SUM(l.Total) FROM ReturnCaseLines l WHERE l.RequestId=r.RequestId)
FROM ReturnCases r JOIN Ventas v WITH(UPDLOCK,HOLDLOCK) ON v.VentaId=r.SaleId
WHERE r.RequestId=@Id AND r.BranchId=@Branch AND v.SucursalId=@Branch AND v.Estado<>'Anulada'",c,t)){
   q.Parameters.AddWithValue("@Id",id);q.Parameters.AddWithValue("@Branch",SessionService.SucursalId);
   using var r=q.ExecuteReader();if(!r.Read())throw new UnauthorizedAccessException("Factura no disponible en esta sucursal.");
   original=r.GetInt64(0);clientId=r.IsDBNull(1)?null:r.GetInt32(1);
   // SUM over no lines yields NULL, which is treated as a request with no items.
   if(r.IsDBNull(2))throw new InvalidOperationException("Solicitud sin articulos.");originalTotal=r.GetDecimal(2);
  }
  // The register must be open and belong to the session user and branch. It is locked so it cannot
  // close while the quote is built.
  using(var q=new SqlCommand(@"SELECT COUNT(*) FROM Caja WITH(UPDLOCK,HOLDLOCK) WHERE CajaId=@Cash AND UsuarioId=@Actor AND SucursalId=@Branch AND Estado='Abierta'",c,t)){
   q.Parameters.AddWithValue("@Cash",cashId);q.Parameters.AddWithValue("@Actor",SessionService.UsuarioId);q.Parameters.AddWithValue("@Branch",SessionService.SucursalId);
   if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("Se requiere su caja abierta en esta sucursal.");
  }
  ReturnWorkflowService.ValidatePendingExchange(c,t,id);
  // Sums four counts: resolutions, cancellation events, electronic invoices for the original sale,
  // and a non-blank fiscal number on that sale. Any nonzero total blocks the exchange.
  using(var q=new SqlCommand(@"SELECT (SELECT COUNT(*) FROM ReturnResolutions WHERE RequestId=@Id)
    +(SELECT COUNT(*) FROM ReturnCaseEvents WHERE RequestId=@Id AND Kind='Cancelada')
    +(SELECT COUNT(*) FROM FacturasElectronicas WHERE VentaId=@Sale)
    +(SELECT COUNT(*) FROM Ventas WHERE VentaId=@Sale AND NULLIF(LTRIM(RTRIM(NumeroComprobante)),'') IS NOT NULL)",c,t)){
   q.Parameters.AddWithValue("@Id",id);q.Parameters.AddWithValue("@Sale",original);
   if(Convert.ToInt32(q.ExecuteScalar())!=0)throw new InvalidOperationException("La devolucion ya fue resuelta/cancelada o requiere contrapartida fiscal. No se puede usar para este cambio.");
  }
  decimal ar=0;
  // At most one non-voided receivable may exist, and its balance must not be negative. ar is
  // capped at the returned total. For example, return total 300 and pending 500 give ar 300. With
  // no receivable, ar stays 0.
  using(var q=new SqlCommand("SELECT MontoPendiente FROM CuentasPorCobrar WITH(UPDLOCK,HOLDLOCK) WHERE VentaId=@Sale AND Estado<>'Anulada'",c,t)){
   q.Parameters.AddWithValue("@Sale",original);using var r=q.ExecuteReader();
   if(r.Read()){var p=r.GetDecimal(0);if(p<0||r.Read())throw new InvalidOperationException("Cuenta por cobrar invalida o duplicada.");ar=Math.Min(originalTotal,p);}
  }
  if(clientId.HasValue)
  {
   // The original client must still exist and be active. This read takes HOLDLOCK without UPDLOCK.
   using var q=new SqlCommand("SELECT COUNT(*) FROM Clientes WITH(HOLDLOCK) WHERE ClienteId=@Id AND Activo=1",c,t);q.Parameters.AddWithValue("@Id",clientId.Value);
   if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("El cliente original esta inactivo o no existe.");
  }
  if(type=="Credito"&&!clientId.HasValue)throw new InvalidOperationException("El cambio a credito requiere un cliente original identificado.");
  var lines=new List<ExchangeLine>();
  // Products are processed in ascending id order, so locks are taken in a consistent sequence and
  // the line list, and therefore the hash, does not depend on selection order.
  foreach(var s in selections.OrderBy(l=>l.ProductId))
  {
   string product;decimal price,tax;
   using(var q=new SqlCommand("SELECT Nombre,Precio,ITBIS FROM Productos WITH(UPDLOCK,HOLDLOCK) WHERE ProductoId=@Id AND Activo=1",c,t)){
    q.Parameters.AddWithValue("@Id",s.ProductId);using var r=q.ExecuteReader();
    if(!r.Read())throw new InvalidOperationException("Producto inexistente o inactivo.");product=r.GetString(0);price=r.GetDecimal(1);tax=r.GetDecimal(2);
   }
   // An active client-specific price replaces the catalog price. More than one active row for the
   // same client and product is rejected.
   if(clientId.HasValue){
    using var q=new SqlCommand("SELECT Precio FROM ClientePrecios WITH(UPDLOCK,HOLDLOCK) WHERE ClienteId=@Client AND ProductoId=@Product AND Activo=1",c,t);
    q.Parameters.AddWithValue("@Client",clientId.Value);q.Parameters.AddWithValue("@Product",s.ProductId);using var r=q.ExecuteReader();
    if(r.Read()){price=r.GetDecimal(0);if(r.Read())throw new InvalidOperationException("Precio por cliente duplicado; requiere revision.");}
   }
   // ITBIS is treated as a percentage between 0 and 100.
   if(price<0||tax<0||tax>100)throw new InvalidOperationException("Precio o impuesto invalido en el catalogo.");
   // Rounds half away from zero at two decimals. For example, 2.5 at 10.99 gives 27.475, rounded
   // to 27.48. At 18 percent tax that is 4.9464, rounded to 4.95, for a line total of 32.43.
   var sub=Math.Round(s.Quantity*price,2,MidpointRounding.AwayFromZero);var taxQty=Math.Round(sub*tax/100m,2,MidpointRounding.AwayFromZero);
   lines.Add(new ExchangeLine(s.ProductId,product,s.Quantity,price,taxQty,sub+taxQty));
  }
  // Example with originalTotal 300 and ar 100, so dueAfter is 200. Cash with new total 150 gives
  // applied 150, collect 0 and refund 50. New total 250 gives applied 200, collect 50 and refund
  // 0. Credit gives applied 0, collect 0 and refund 200.
  var newTotal=lines.Sum(l=>l.Total);var dueAfter=originalTotal-ar;var applied=type=="Contado"?Math.Min(newTotal,dueAfter):0;var collect=type=="Contado"?newTotal-applied:0;var refund=dueAfter-applied;
  // The fingerprint is the hex SHA-256 of the JSON of an anonymous object whose property order is
  // fixed by its declaration. It includes the session user and branch, so another cashier cannot
  // confirm this preview.
  var hash=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{id,cashId,original,clientId,type,originalTotal,ar,dueAfter,newTotal,applied,collect,refund,actor=SessionService.UsuarioId,branch=SessionService.SucursalId,lines})));
  return new ExchangeQuote(id,cashId,original,clientId,type,originalTotal,ar,dueAfter,newTotal,applied,collect,refund,hash,lines);
 }
 /// <summary>
 /// The constructor's connection string wins when given; otherwise DatabaseService supplies it.
 /// </summary>
 private string ConnectionString=>_connectionString??_databaseService.ObtenerConnectionString();
 /// <summary>
 /// Holds 0 while a registration is in progress or after it fails, and the new id after a commit.
 /// </summary>
 public long UltimaVentaId{get;private set;}
 /// <summary>
 /// Groups items by product and sums their quantities, then compares the sum with sellable
 /// availability, returning one message per shortfall. An empty list means everything fits. It runs
 /// without a transaction, so sale registration checks availability again per line.
 /// </summary>
 public List<string> ObtenerFaltantesInventario(int sucursalId,IEnumerable<VentaItemModel> items)
 {var p=new List<string>();using var c=new SqlConnection(_databaseService.ObtenerConnectionString());c.Open();foreach(var g in items.GroupBy(x=>x.ProductoId)){var d=ObtenerDisponibilidadVenta(c,null,g.Key,sucursalId);var q=d.DisponibleParaVenta;var n=g.Sum(x=>x.Cantidad);if(q<n)p.Add($"{g.First().Producto}: disponible venta {q:0.##}, solicitado {n:0.##}. {d.Diagnostico}");}return p;}
 /// <summary>
 /// An empty filter becomes "%%" and matches every sale. Otherwise a sale matches on client name
 /// (with the default label for no client), state, or any line's product code, barcode or name.
 /// Newest sales come first.
 /// </summary>
 public List<VentaModel> ObtenerVentas(string filtro="")
 {
  var lista=new List<VentaModel>();
  using var c=new SqlConnection(_databaseService.ObtenerConnectionString());
  c.Open();
  var sql=@"
            SELECT
                v.VentaId,
                v.ClienteId,
                ISNULL(c.Nombre, 'Cliente general') AS Cliente,
                v.UsuarioId,
                v.SucursalId,
                v.Fecha,
                v.Subtotal,
                v.Impuesto,
                v.Descuento,
                v.Total,
                v.Estado
            FROM Ventas v
            LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
            WHERE ISNULL(c.Nombre, 'Cliente general') LIKE @Filtro
               OR v.Estado LIKE @Filtro
               OR EXISTS (SELECT 1 FROM VentaDetalles d INNER JOIN Productos a ON a.ProductoId=d.ProductoId
                          WHERE d.VentaId=v.VentaId AND (a.Codigo LIKE @Filtro OR ISNULL(a.CodigoBarra,'') LIKE @Filtro OR a.Nombre LIKE @Filtro))
            ORDER BY v.VentaId DESC;
        ";
  using var cmd=new SqlCommand(sql,c);
  cmd.Parameters.AddWithValue("@Filtro","%"+filtro+"%");
  using var dr=cmd.ExecuteReader();
  while(dr.Read())
  {
   lista.Add(new VentaModel
   {
    VentaId=dr.GetInt64(0),
    ClienteId=dr.IsDBNull(1)?null:dr.GetInt32(1),
    Cliente=dr.GetString(2),
    UsuarioId=dr.GetInt32(3),
    SucursalId=dr.GetInt32(4),
    Fecha=dr.GetDateTime(5),
    Subtotal=dr.GetDecimal(6),
    Impuesto=dr.GetDecimal(7),
    Descuento=dr.GetDecimal(8),
    Total=dr.GetDecimal(9),
    Estado=dr.GetString(10)
   });
  }
  return lista;
 }

 /// <summary>
 /// Resets UltimaVentaId, registers the sale in its own transaction, and sets the id only after the
 /// commit. It returns true or throws; there is no false path.
 /// </summary>
 internal bool RegistrarVentaDesdeCaja(int? clienteId,int usuarioId,int sucursalId,List<VentaItemModel>items,string tipoVenta,string metodoPago,long cajaId,DateTime? fechaVencimientoCredito=null,int? comprobanteId=null,long? cotizacionId=null)
 {UltimaVentaId=0;using var con=new SqlConnection(ConnectionString);con.Open();using var trx=con.BeginTransaction();var id=RegistrarVentaEnTransaccion(con,trx,clienteId,usuarioId,sucursalId,items,tipoVenta,metodoPago,cajaId,fechaVencimientoCredito,comprobanteId,cotizacionId);trx.Commit();UltimaVentaId=id;return true;}
 /// <summary>
 /// The caller owns the connection, the transaction and the commit. A non-null exchangeCredit marks
 /// an exchange sale, which changes subtotal rounding, the stored payment-method label and how
 /// payments are split.
 /// </summary>
 private long RegistrarVentaEnTransaccion(SqlConnection connection,SqlTransaction transaction,int? clienteId,int usuarioId,int sucursalId,List<VentaItemModel> items,string tipoVenta,string metodoPago,long cajaId,DateTime? fechaVencimientoCredito=null,int? comprobanteId=null,long? cotizacionId=null,decimal? exchangeCredit=null)
 {
  if(cajaId<=0)throw new InvalidOperationException("Toda venta debe confirmarse desde una caja abierta.");
  // The sale must belong to the current session's user and branch. The permission check runs only
  // after those identity checks.
  if(usuarioId<=0 || usuarioId!=SessionService.UsuarioId || sucursalId!=SessionService.SucursalId)throw new UnauthorizedAccessException("La venta debe pertenecer al cajero y sucursal de la sesion actual.");ReturnWorkflowService.Require(connection,transaction,"Caja","Abrir","CobrarPreventa");
  if(items==null||items.Count==0) throw new Exception("La venta no tiene productos.");
  if(items.Any(x=>x.Cantidad<=0||x.Precio<0||x.Descuento<0||x.Impuesto<0)) throw new ArgumentException("La venta contiene cantidades o importes inválidos.");
  // Any type other than Credito or Crédito becomes Contado, and a blank payment method becomes
  // Efectivo.
  tipoVenta=NormalizarTipoVenta(tipoVenta);metodoPago=string.IsNullOrWhiteSpace(metodoPago)?"Efectivo":metodoPago.Trim();
  // Called for non-credit sales before any insert. Its result is not kept here and is computed
  // again when the cash movement is written.
  if(tipoVenta!="Credito")SalePaymentAccounting.CollectionMovement(metodoPago);
  if(tipoVenta=="Credito" && clienteId==null) throw new ArgumentException("Las ventas a crédito requieren un cliente seleccionado.");long ventaId=0;
  string? ncf=null; long? cajaAbiertaId=null;
  // The application lock is exclusive, owned by the transaction and released at commit or
  // rollback. It waits up to 5000 ms, and sp_getapplock returns a negative value when it cannot
  // grant the lock.
  if(comprobanteId.HasValue)
  {
   using var ncfLock=new SqlCommand("DECLARE @Result int;\nEXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Fiscal.Preparation',\n    @LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;\nSELECT @Result;",connection,transaction);
   if(Convert.ToInt32(ncfLock.ExecuteScalar())<0)throw new InvalidOperationException("Otra operacion fiscal esta en curso. Intente nuevamente.");
  }
  // Confirms that the given register is open for this user and branch, throwing otherwise.
  cajaAbiertaId=ObtenerCajaAbiertaId(connection,transaction,usuarioId,sucursalId,cajaId);
  if(cotizacionId.HasValue)
  {
   // The quotation must be open, in this branch, unconverted, and not yet expired, where today
   // still counts. The lock holds it until the conversion update near the end.
   using var command=new SqlCommand("SELECT COUNT(*) FROM Cotizaciones WITH (UPDLOCK,HOLDLOCK) WHERE CotizacionId=@Id AND SucursalId=@Sucursal AND Estado='Abierta' AND FechaVencimiento>=CAST(SYSDATETIME() AS date) AND VentaId IS NULL",connection,transaction);
   command.Parameters.AddWithValue("@Id",cotizacionId.Value);command.Parameters.AddWithValue("@Sucursal",sucursalId);if(Convert.ToInt32(command.ExecuteScalar())!=1)throw new InvalidOperationException("La cotizacion ya fue convertida, esta vencida o no pertenece a esta sucursal.");
  }
  // Discounts and taxes are summed as amounts given on each item, not as rates. The total is
  // subtotal minus discount plus tax.
  decimal subtotal=items.Sum(x=>x.Cantidad*x.Precio),descuento=items.Sum(x=>x.Descuento),impuesto=items.Sum(x=>x.Impuesto),total=subtotal-descuento+impuesto;
  // Exchange sales round each line before summing, so they match the quote. For example, 2.5 at
  // 10.99 contributes 27.48 here instead of 27.475.
  if(exchangeCredit is not null)subtotal=items.Sum(x=>Math.Round(x.Cantidad*x.Precio,2,MidpointRounding.AwayFromZero));
  total=subtotal-descuento+impuesto;
  DateTime? fechaVencimientoFinal=fechaVencimientoCredito;
  // Credit sales must fit the client's available credit. The due date is today plus the policy's
  // days, or 30 when the policy has 0 or fewer, and this replaces any fechaVencimientoCredito
  // passed in.
  if(tipoVenta=="Credito" && clienteId.HasValue)
  {_clientePrecioCreditoService.ValidarCreditoDisponible(connection,transaction,clienteId.Value,total);var politica=_clientePrecioCreditoService.ObtenerPoliticaCredito(connection,transaction,clienteId.Value);fechaVencimientoFinal=DateTime.Today.AddDays(politica.DiasCredito<=0?30:politica.DiasCredito);}
  // The fiscal number is reserved inside the transaction before the header insert, so a later
  // failure also rolls back the reservation and the sequence increment.
  ncf=comprobanteId.HasValue?ReservarNCF(connection,transaction,comprobanteId.Value):null;
  using var cmd=new SqlCommand("""
                INSERT INTO Ventas
                (
                    ClienteId,
                    UsuarioId,
                    SucursalId,
                    Fecha,
                    Subtotal,
                    Impuesto,
                    Descuento,
                    Total,
                    Estado,
                    TipoVenta,
                    MetodoPago,
                    CajaId,
                    NumeroComprobante
                )
                OUTPUT INSERTED.VentaId
                VALUES
                (
                    @ClienteId,
                    @UsuarioId,
                    @SucursalId,
                    GETDATE(),
                    @Subtotal,
                    @Impuesto,
                    @Descuento,
                    @Total,
                    'Registrada',
                    @TipoVenta,
                    @MetodoPago,
                    @CajaId,
                    @NumeroComprobante
                );
            """,connection,transaction);
  cmd.Parameters.AddWithValue("@ClienteId",clienteId.HasValue?clienteId.Value:DBNull.Value);
  cmd.Parameters.AddWithValue("@UsuarioId",usuarioId);
  cmd.Parameters.AddWithValue("@SucursalId",sucursalId);
  cmd.Parameters.AddWithValue("@Subtotal",subtotal);
  cmd.Parameters.AddWithValue("@Impuesto",impuesto);
  cmd.Parameters.AddWithValue("@Descuento",descuento);
  cmd.Parameters.AddWithValue("@Total",total);
  cmd.Parameters.AddWithValue("@TipoVenta",tipoVenta);
  // For exchange sales the label is "Credito" on credit sales. On cash sales it is "Saldo de
  // devolucion" when the credit covers the total, "Saldo de devolucion / Efectivo" when it covers
  // part, and "Efectivo" when no credit applies.
  cmd.Parameters.AddWithValue("@MetodoPago",exchangeCredit is null?metodoPago:(tipoVenta=="Credito"?"Credito":(exchangeCredit.Value>0?(exchangeCredit.Value>=total?"Saldo de devolucion":"Saldo de devolucion / Efectivo"):"Efectivo")));
  cmd.Parameters.AddWithValue("@CajaId",cajaAbiertaId.HasValue?cajaAbiertaId.Value:DBNull.Value);
  cmd.Parameters.AddWithValue("@NumeroComprobante",string.IsNullOrWhiteSpace(ncf)?DBNull.Value:ncf);
  // OUTPUT INSERTED.VentaId returns the new key through ExecuteScalar.
  ventaId=Convert.ToInt64(cmd.ExecuteScalar());
  foreach(var item in items)
  {
   // Availability is re-read under locks for each line after earlier lines have already reduced
   // stock and lots in this transaction. Repeated items of one product are therefore checked
   // against what remains, and a shortfall rolls back the whole sale.
   var availability=ObtenerDisponibilidadVenta(connection,transaction,item.ProductoId,sucursalId);
   var existenciaAnterior=availability.ExistenciaInventario;
   if(availability.DisponibleParaVenta<item.Cantidad) throw new InvalidOperationException($"Inventario insuficiente para {item.Producto}. "+$"Solicitado {item.Cantidad:0.##}. {availability.Diagnostico}");
   using var detailCmd=new SqlCommand("""
                    INSERT INTO VentaDetalles
                    (
                        VentaId,
                        ProductoId,
                        Cantidad,
                        Precio,
                        Descuento,
                        Impuesto,
                        TotalLinea
                    )
                    OUTPUT INSERTED.VentaDetalleId
                    VALUES
                    (
                        @VentaId,
                        @ProductoId,
                        @Cantidad,
                        @Precio,
                        @Descuento,
                        @Impuesto,
                        @TotalLinea
                    );
                """,connection,transaction);
  detailCmd.Parameters.AddWithValue("@VentaId",ventaId);
  detailCmd.Parameters.AddWithValue("@ProductoId",item.ProductoId);
  detailCmd.Parameters.AddWithValue("@Cantidad",item.Cantidad);
  detailCmd.Parameters.AddWithValue("@Precio",item.Precio);
  detailCmd.Parameters.AddWithValue("@Descuento",item.Descuento);
  detailCmd.Parameters.AddWithValue("@Impuesto",item.Impuesto);
  // Exchange sales store the line total rounded to two decimals, half away from zero.
  detailCmd.Parameters.AddWithValue("@TotalLinea",exchangeCredit is null?item.TotalLinea:Math.Round(item.TotalLinea,2,MidpointRounding.AwayFromZero));
  long ventaDetalleId=Convert.ToInt64(detailCmd.ExecuteScalar());
  // Lots are consumed against this detail id, which is what lets AnularVenta restore exactly the
  // same lots.
  ProcesarSalidaLotes(connection,transaction,ventaId,ventaDetalleId,item.ProductoId,sucursalId,item.Cantidad);
  using var stockCmd=new SqlCommand("""
                    UPDATE Inventario
                    SET Existencia = Existencia - @Cantidad
                    WHERE ProductoId = @ProductoId
                      AND SucursalId = @SucursalId;
                """,connection,transaction);
  stockCmd.Parameters.AddWithValue("@Cantidad",item.Cantidad);
  stockCmd.Parameters.AddWithValue("@ProductoId",item.ProductoId);
  stockCmd.Parameters.AddWithValue("@SucursalId",sucursalId);
  stockCmd.ExecuteNonQuery();
  // The kardex balance is computed from the locked value read before the decrement, not re-read
  // from the table.
  decimal existenciaNueva=existenciaAnterior-item.Cantidad;
  RegistrarKardex(connection,transaction,item.ProductoId,"Salida",$"Venta #{ventaId}",0,item.Cantidad,existenciaAnterior,existenciaNueva,usuarioId);
  }
  if(tipoVenta=="Credito")
  {
   if(clienteId is null) throw new InvalidOperationException("Las ventas a crédito requieren un cliente.");
   // The receivable starts with its full total pending. A missing due date falls back to 30 days
   // from today.
   RegistrarCuentaPorCobrar(connection,transaction,clienteId.Value,ventaId,total,fechaVencimientoFinal ?? DateTime.Today.AddDays(30));
  }else{
   // Returned-merchandise credit must lie between 0 and the total. It is paid under the "Saldo de
   // devolucion" method, whose row is created if it does not exist.
   decimal applied=exchangeCredit??0;
   if(applied<0||applied>total)throw new InvalidOperationException("Saldo de cambio invalido.");
   if(applied>0){var creditMethod=ObtenerMetodoPagoId(connection,transaction,"Saldo de devolucion");RegistrarPagoVenta(connection,transaction,ventaId,creditMethod,applied,$"Saldo aplicado a cambio venta #{ventaId}");}
   decimal collect=total-applied;
   // Normal sales always record a payment and a cash movement, even for a zero total. Exchange
   // sales do so only when some amount remains to collect after the credit.
   if(collect>0||exchangeCredit is null)
   {var metodoId=ObtenerMetodoPagoId(connection,transaction,metodoPago);RegistrarPagoVenta(connection,transaction,ventaId,metodoId,collect,$"Venta #{ventaId} - {metodoPago}");RegistrarMovimientoCaja(connection,transaction,cajaId,SalePaymentAccounting.CollectionMovement(metodoPago),$"Venta #{ventaId} - {metodoPago}",collect,ventaId.ToString());}
  }
  if(cotizacionId.HasValue)
  {
   // Repeats the availability conditions in the update and requires exactly one affected row, so a
   // concurrent conversion makes this sale fail.
   using var convert=new SqlCommand("UPDATE Cotizaciones SET Estado='Convertida',VentaId=@Venta,FechaConversion=SYSDATETIME(),ActualizadoPorUsuarioId=@Actor WHERE CotizacionId=@Id AND Estado='Abierta' AND VentaId IS NULL",connection,transaction);
   convert.Parameters.AddWithValue("@Venta",ventaId);convert.Parameters.AddWithValue("@Actor",usuarioId);convert.Parameters.AddWithValue("@Id",cotizacionId.Value);
   if(convert.ExecuteNonQuery()!=1)throw new InvalidOperationException("La cotizacion ya no esta disponible para cobrar.");
  }
  // When a fiscal sequence was used, its consumption is recorded as a change in the same
  // transaction.
  ReturnWorkflowService.CaptureSale(connection,transaction,ventaId);if(comprobanteId.HasValue)SecurityAuthorization.RecordChange(connection,transaction,"FacturacionElectronica","ConsumirNCFDesdeCaja",ventaId.ToString(),$"Comprobante de secuencia #{comprobanteId.Value} consumido por venta #{ventaId} desde Caja.");
  AuditOutbox.Persist(connection,new PendingAuditEvent(Guid.NewGuid(),usuarioId,"Ventas","Registrar",$"Venta #{ventaId} registrada",ventaId.ToString(),Environment.MachineName,DateTime.UtcNow),transaction);
  return ventaId;
 }

 // La reserva del comprobante debe quedar atomica con el documento fiscal.
 private static string ReservarNCF(SqlConnection connection,SqlTransaction transaction,int comprobanteId)
 {
  // Locks the sequence row, builds the next number, and marks it used while advancing the
  // sequence, all within the caller's transaction. The database date is read along with the row so
  // the expiry check uses the server's clock.
  using var cmd=new SqlCommand("""
            SELECT TOP 1
                TipoComprobante,
                Serie,
                SecuenciaActual,
                SecuenciaFinal,
                FechaVencimiento,
                ISNULL(SecuenciaInicial,1),
                CAST(GETDATE() AS date)
            FROM Comprobantes WITH (UPDLOCK, HOLDLOCK)
            WHERE ComprobanteId = @ComprobanteId
              AND Activo = 1;
        """,connection,transaction);
  cmd.Parameters.AddWithValue("@ComprobanteId",comprobanteId);
  using var dr=cmd.ExecuteReader();
  if(!dr.Read()) throw new InvalidOperationException("La secuencia fiscal seleccionada no existe o está inactiva.");
  var serie=dr.GetString(0);
  var prefijo=dr.GetString(1);
  long actual=dr.GetInt64(2);
  long final=dr.GetInt64(3);
  var vencimiento=dr.IsDBNull(4)?(DateTime?)null:dr.GetDateTime(4);
  var inicial=dr.GetInt64(5);
  var fechaOperacion=dr.GetDateTime(6);
  // Closed before the next command runs on the same connection.
  dr.Close();
  // A sequence is still valid on its expiry date itself. It counts as exhausted once the current
  // number exceeds the final number.
  if(vencimiento.HasValue && vencimiento.Value.Date<fechaOperacion.Date) throw new InvalidOperationException($"La secuencia fiscal {serie} / {prefijo} está vencida.");
  if(actual>final) throw new InvalidOperationException($"La secuencia fiscal {serie} / {prefijo} está agotada.");
  prefijo=prefijo.Trim().ToUpperInvariant();
  // Rejects a non-positive id or start, a current number below the start or above ten digits, and
  // a prefix that is empty, longer than 20 characters or not ASCII letters and digits.
  if(comprobanteId<=0||inicial<=0||actual<inicial||actual>9999999999L||prefijo.Length is<1 or>20||prefijo.Any(c=>!char.IsAsciiLetterOrDigit(c)))throw new InvalidOperationException("La configuracion de secuencia fiscal requiere revision.");
  // The prefix is followed by the current number padded to ten digits. For example, prefix "AB"
  // with 123 gives "AB0000000123".
  var ncf=$"{prefijo}{actual:D10}";
  // Rejects the number if a sale or electronic invoice already carries it (ignoring case and
  // surrounding spaces), if it belongs to another sequence, or if it is already marked used. It
  // then marks it used or inserts it as used, and advances SecuenciaActual only if it still equals
  // the value read.
  using var marker=new SqlCommand("""
            IF EXISTS(SELECT 1 FROM Ventas WITH(UPDLOCK,HOLDLOCK) WHERE UPPER(LTRIM(RTRIM(NumeroComprobante)))=@NCF)
                THROW 51000, 'El NCF ya esta vinculado a una venta.', 1;
            IF EXISTS(SELECT 1 FROM FacturasElectronicas WITH(UPDLOCK,HOLDLOCK) WHERE UPPER(LTRIM(RTRIM(NCF)))=@NCF)
                THROW 51000, 'El NCF ya esta vinculado a un documento fiscal.', 1;
            IF EXISTS(SELECT 1 FROM SecuenciasFiscales WITH(UPDLOCK,HOLDLOCK) WHERE NCF=@NCF AND ComprobanteId<>@ComprobanteId)
                THROW 51000, 'El NCF pertenece a otra secuencia.', 1;
            IF EXISTS (SELECT 1 FROM SecuenciasFiscales WITH (UPDLOCK, HOLDLOCK) WHERE NCF = @NCF AND Usado = 1)
            BEGIN
                THROW 51000, 'El NCF ya fue usado. Revise la secuencia fiscal antes de continuar.', 1;
            END;

            IF EXISTS (SELECT 1 FROM SecuenciasFiscales WHERE NCF = @NCF)
            BEGIN
                UPDATE SecuenciasFiscales
                SET Usado = 1, FechaUso = SYSDATETIME()
                WHERE NCF = @NCF AND ComprobanteId=@ComprobanteId AND Usado=0;
                IF @@ROWCOUNT<>1 THROW 51000, 'No se pudo reservar exactamente un NCF.', 1;
            END
            ELSE
            BEGIN
                INSERT INTO SecuenciasFiscales (ComprobanteId, NCF, Usado, FechaUso)
                VALUES (@ComprobanteId, @NCF, 1, SYSDATETIME());
            END;

            UPDATE Comprobantes
            SET SecuenciaActual = SecuenciaActual + 1
            WHERE ComprobanteId = @ComprobanteId AND SecuenciaActual=@Esperada AND Activo=1
                AND SecuenciaActual<=SecuenciaFinal
                AND (FechaVencimiento IS NULL OR FechaVencimiento>=CAST(GETDATE() AS date));
            IF @@ROWCOUNT<>1 THROW 51000, 'La secuencia fiscal cambio o ya no esta disponible.', 1;
        """,connection,transaction);
  // @Esperada carries the number read earlier, so a concurrent advance makes the final UPDATE
  // affect no rows and the batch throws.
  marker.Parameters.AddWithValue("@ComprobanteId",comprobanteId);marker.Parameters.AddWithValue("@NCF",ncf);marker.Parameters.AddWithValue("@Esperada",actual);marker.ExecuteNonQuery();
  return ncf;
 }

 public bool AnularVenta(long ventaId,int usuarioId,int sucursalId)
 {
  // The session generation is captured before any work and compared again just before commit.
  var generation=SessionService.Generation;if(usuarioId!=SessionService.UsuarioId||sucursalId!=SessionService.SucursalId)throw new UnauthorizedAccessException("La anulacion debe pertenecer al usuario y sucursal actuales.");
  using var connection=new SqlConnection(ConnectionString);
  connection.Open();
  using var transaction=connection.BeginTransaction();
  decimal total=0;
  string tipoVenta="Contado";
  try
  {
   ReturnWorkflowService.Require(connection,transaction,"Ventas","Anular");
   // The sale must be in the given branch. Its row stays locked, and a missing type or method
   // reads as Contado or Efectivo.
   using var getCmd=new SqlCommand("""
                SELECT Estado, Total, ISNULL(TipoVenta, 'Contado'), ISNULL(MetodoPago,'Efectivo')
                FROM Ventas WITH(UPDLOCK,HOLDLOCK)
                WHERE VentaId = @VentaId AND SucursalId=@Sucursal;
            """,connection,transaction);
   getCmd.Parameters.AddWithValue("@VentaId",ventaId);getCmd.Parameters.AddWithValue("@Sucursal",sucursalId);
   using var reader=getCmd.ExecuteReader();
   if(!reader.Read()) throw new Exception("La venta no existe.");
   var estado=reader.GetString(0); total=reader.GetDecimal(1); tipoVenta=reader.GetString(2);var metodo=reader.GetString(3);
   // The ternary groups to the right. Credit gives "Salida". Otherwise a method whose collection
   // movement is "Entrada" is reversed with "Salida", and any other method gets
   // "ReversoNoEfectivo".
   var movement=tipoVenta=="Credito"?"Salida":SalePaymentAccounting.CollectionMovement(metodo)=="Entrada"?"Salida":"ReversoNoEfectivo";
   reader.Close();
   // The register the sale was recorded on must still be open in this branch. Sales on closed
   // registers go through the return workflow instead.
   using(var openCmd=new SqlCommand("SELECT COUNT(*) FROM Ventas v INNER JOIN Caja c WITH(UPDLOCK,HOLDLOCK) ON c.CajaId=v.CajaId\nWHERE v.VentaId=@Sale AND c.Estado='Abierta' AND c.SucursalId=@Branch;",connection,transaction))
   {
    openCmd.Parameters.AddWithValue("@Sale",ventaId);openCmd.Parameters.AddWithValue("@Branch",sucursalId);
    if(Convert.ToInt32(openCmd.ExecuteScalar())!=1)throw new InvalidOperationException("La caja original ya esta cerrada. Utilice el flujo de devolucion para conservar el cierre.");
   }
   // Sales with return cases, and sales created by an exchange, cannot be voided here.
   using(var q=new SqlCommand("SELECT (SELECT COUNT(*) FROM ReturnCases WHERE SaleId=@Sale)+(SELECT COUNT(*) FROM ReturnExchanges WHERE NewSaleId=@Sale)",connection,transaction)){
    q.Parameters.AddWithValue("@Sale",ventaId);if(Convert.ToInt32(q.ExecuteScalar())>0)throw new InvalidOperationException("Esta venta tiene solicitudes de devolucion. No se anula sin conciliar su historial.");
   }
   if(estado=="Anulada") throw new Exception("La venta ya está anulada.");
   using var detailCmd=new SqlCommand("""
                SELECT
                    vd.ProductoId,
                    ISNULL(p.Nombre, ''),
                    vd.Cantidad
                FROM VentaDetalles vd
                INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
                WHERE vd.VentaId = @VentaId;
            """,connection,transaction);
   detailCmd.Parameters.AddWithValue("@VentaId",ventaId);
   var detalles=new List<(int ProductoId,string Producto,decimal Cantidad)>();
   // Every detail is read into memory first, because the reader must close before the restore and
   // update commands run.
   using(var r=detailCmd.ExecuteReader())
   {
    while(r.Read()) detalles.Add((r.GetInt32(0),r.GetString(1),r.GetDecimal(2)));
   }
   // Returns lot quantities recorded in VentaDetalleLotes, reactivates those lots, and deletes the
   // link rows.
   RestaurarLotesVenta(connection,transaction,ventaId);
   foreach(var detalle in detalles)
   {
    // Locked per product so the kardex before and after values match the increment that follows.
    var existenciaAnterior=ObtenerExistenciaInventario(connection,transaction,detalle.ProductoId,sucursalId);
    using var stockCmd=new SqlCommand("""
                    UPDATE Inventario
                    SET Existencia = Existencia + @Cantidad
                    WHERE ProductoId = @ProductoId
                      AND SucursalId = @SucursalId;
                """,connection,transaction);
    stockCmd.Parameters.AddWithValue("@Cantidad",detalle.Cantidad);
    stockCmd.Parameters.AddWithValue("@ProductoId",detalle.ProductoId);
    stockCmd.Parameters.AddWithValue("@SucursalId",sucursalId);
    stockCmd.ExecuteNonQuery();
    decimal existenciaNueva=existenciaAnterior+detalle.Cantidad;
    RegistrarKardex(connection,transaction,detalle.ProductoId,"Entrada",$"Anulación venta #{ventaId}",detalle.Cantidad,0,existenciaAnterior,existenciaNueva,usuarioId);
   }
   // Paid receivables are left untouched; any other receivable for the sale drops to zero pending
   // and becomes voided.
   AnularCuentaPorCobrar(connection,transaction,ventaId);
   using var cmd=new SqlCommand("""
                UPDATE Ventas
                SET Estado = 'Anulada'
                WHERE VentaId = @VentaId;
            """,connection,transaction);
   cmd.Parameters.AddWithValue("@VentaId",ventaId);
   cmd.ExecuteNonQuery();
   // The reversal produces a movement only when this sale produced one.
   if(NormalizarTipoVenta(tipoVenta)!="Credito")
   {
    // Picks the highest-id register currently open for this user and branch.
    var cajaId=ObtenerCajaAbiertaId(connection,transaction,usuarioId,sucursalId,null);
    // The reversal uses the sale's full recorded total.
    RegistrarMovimientoCaja(connection,transaction,cajaId,movement,$"Anulación venta #{ventaId}",total,ventaId.ToString());
   }
   AuditOutbox.Persist(connection,new PendingAuditEvent(Guid.NewGuid(),usuarioId,"Ventas","Anular",$"Venta #{ventaId} anulada",ventaId.ToString(),Environment.MachineName,DateTime.UtcNow),transaction);
   // Aborts if the user logged out, switched, or changed branch while the void was running.
   if(!SessionService.IsCurrent(generation)||SessionService.UsuarioId!=usuarioId||SessionService.SucursalId!=sucursalId)throw new UnauthorizedAccessException("La sesion cambio durante la anulacion.");
   transaction.Commit();
  }
  catch
  {
   transaction.Rollback();
   throw;
  }
  // Runs after the commit, so the void is already saved when this event is sent.
  new SmartVideoPosService().RegisterPosEvent("ANULACION_VENTA",$"Venta #{ventaId}",total,"Tipo: "+tipoVenta+".");return true;
 }
 /// <summary>
 /// Holds one product's flags and quantities. InventoryLotRules decides whether a current lot is
 /// required and how much is sellable.
 /// </summary>
 private sealed record InventoryAvailabilitySnapshot(bool ManejaLote,bool ManejaVencimiento,decimal ExistenciaInventario,decimal LotesDisponibles)
 {
  public bool RequiereLoteVigente=>InventoryLotRules.RequiresLot(ManejaLote,ManejaVencimiento);
  public decimal DisponibleParaVenta=>InventoryLotRules.Available(ExistenciaInventario,LotesDisponibles,ManejaLote,ManejaVencimiento);
  public string Diagnostico=>RequiereLoteVigente
   ?$"Inventario: {ExistenciaInventario:0.##}. Lotes vigentes/no vencidos: {LotesDisponibles:0.##}. Disponible para venta: {DisponibleParaVenta:0.##}. Los lotes vencidos, agotados o en cuarentena no se permiten en Caja."
   :$"Inventario: {ExistenciaInventario:0.##}. Disponible para venta: {DisponibleParaVenta:0.##}.";
 }

 /// <summary>
 /// Returns a single row for the product. Lots count when active, positive, in this branch or
 /// global, and not expired; when expiry tracking is on, undated lots are excluded. An unknown
 /// product gives false flags and zero quantities. The transaction may be null.
 /// </summary>
 private static InventoryAvailabilitySnapshot ObtenerDisponibilidadVenta(SqlConnection connection,SqlTransaction transaction,int productoId,int sucursalId)
 {
  // Reads, in one canonical order, the product flags, branch stock, and
  // sellable lots so that Caja and the finalized sale cannot disagree.
  using var cmd=new SqlCommand("""
SELECT
    p.ManejaLote,
    ISNULL(p.ManejaVencimiento, 0) AS ManejaVencimiento,
    ISNULL(i.Existencia, 0) AS ExistenciaInventario,
    ISNULL(l.LotesDisponibles, 0) AS LotesDisponibles
FROM Productos p
LEFT JOIN Inventario i WITH (UPDLOCK, HOLDLOCK)
    ON i.ProductoId = p.ProductoId
   AND i.SucursalId = @SucursalId
OUTER APPLY
(
    SELECT SUM(lx.Cantidad) AS LotesDisponibles
    FROM Lotes lx WITH (UPDLOCK, HOLDLOCK)
    WHERE lx.ProductoId = p.ProductoId
      AND (lx.SucursalId = @SucursalId OR lx.SucursalId IS NULL)
      AND lx.Activo = 1
      AND lx.Cantidad > 0
      AND (p.ManejaVencimiento = 0 OR lx.FechaVencimiento IS NOT NULL)
      AND (lx.FechaVencimiento IS NULL OR lx.FechaVencimiento >= CAST(GETDATE() AS date))
) l
WHERE p.ProductoId = @ProductoId;
""",connection,transaction);
  cmd.Parameters.AddWithValue("@ProductoId",productoId);
  cmd.Parameters.AddWithValue("@SucursalId",sucursalId);
  using var reader=cmd.ExecuteReader();
  return reader.Read()
   ?new InventoryAvailabilitySnapshot(reader.GetBoolean(0),reader.GetBoolean(1),reader.GetDecimal(2),reader.GetDecimal(3))
   :new InventoryAvailabilitySnapshot(false,false,0m,0m);
 }
 /// <summary>
 /// A missing inventory row reads as zero. The row is locked until the transaction ends.
 /// </summary>
 private decimal ObtenerExistenciaInventario(SqlConnection connection,SqlTransaction transaction,int productoId,int sucursalId)
 {
  using var cmd=new SqlCommand("""
            SELECT ISNULL(Existencia, 0)
            FROM Inventario
            WITH (UPDLOCK, HOLDLOCK)
            WHERE ProductoId = @ProductoId
              AND SucursalId = @SucursalId;
        """,connection,transaction);
  cmd.Parameters.AddWithValue("@ProductoId",productoId);
  cmd.Parameters.AddWithValue("@SucursalId",sucursalId);
  var result=cmd.ExecuteScalar();
  return result==null||result==DBNull.Value?0:Convert.ToDecimal(result);
 }
 /// <summary>
 /// Writes one kardex row. Callers pass the quantity in the entrada or salida column and zero in
 /// the other, together with the before and after balances.
 /// </summary>
 private void RegistrarKardex(SqlConnection connection,SqlTransaction transaction,int productoId,string tipoMovimiento,string referencia,decimal entrada,decimal salida,decimal existenciaAnterior,decimal existenciaNueva,int usuarioId)
 {
  using var cmd=new SqlCommand("""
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
        """,connection,transaction);
  cmd.Parameters.AddWithValue("@ProductoId",productoId);
  cmd.Parameters.AddWithValue("@TipoMovimiento",tipoMovimiento);
  cmd.Parameters.AddWithValue("@Referencia",referencia);
  cmd.Parameters.AddWithValue("@Entrada",entrada);
  cmd.Parameters.AddWithValue("@Salida",salida);
  cmd.Parameters.AddWithValue("@ExistenciaAnterior",existenciaAnterior);
  cmd.Parameters.AddWithValue("@ExistenciaNueva",existenciaNueva);
  cmd.Parameters.AddWithValue("@UsuarioId",usuarioId);
  cmd.ExecuteNonQuery();
 }
 /// <summary>
 /// Products that track neither lots nor expiry are skipped. Lots are consumed earliest expiry
 /// first, then undated lots, with ties broken by LoteId. For example, lot A with 3 units expiring
 /// sooner and lot B with 10 units, selling 5, takes 3 from A (which is deactivated) and 2 from B.
 /// </summary>
 private static void ProcesarSalidaLotes(SqlConnection connection,SqlTransaction transaction,long ventaId,long ventaDetalleId,int productoId,int sucursalId,decimal cantidad)
 {
  // The lot vigente test is exactly the shared Desktop rule: no expiry is optional only when vencimiento is off.
  using var productCmd=new SqlCommand("""
            SELECT ManejaLote, ISNULL(ManejaVencimiento, 0)
            FROM Productos
            WHERE ProductoId = @ProductoId;
        """,connection,transaction);
  productCmd.Parameters.AddWithValue("@ProductoId",productoId);
  using var productReader=productCmd.ExecuteReader();
  // A product that is not found consumes nothing.
  if(!productReader.Read()) return;
  bool manejaLote=productReader.GetBoolean(0);
  bool manejaVencimiento=productReader.GetBoolean(1);
  productReader.Close();
  if(!manejaLote && !manejaVencimiento) return;
  // FEFO applies branch lots and global lots (SucursalId IS NULL) alike.
  var lotes=new List<(int LoteId,decimal Cantidad)>();
  using(var lotCmd=new SqlCommand("""
            SELECT LoteId, Cantidad
            FROM Lotes WITH (UPDLOCK, HOLDLOCK)
            WHERE ProductoId = @ProductoId
              AND (SucursalId = @SucursalId OR SucursalId IS NULL)
              AND Activo = 1
              AND Cantidad > 0
              AND (@ManejaVencimiento = 0 OR FechaVencimiento IS NOT NULL)
              AND (FechaVencimiento IS NULL OR FechaVencimiento >= CAST(GETDATE() AS date))
            ORDER BY
                CASE WHEN FechaVencimiento IS NULL THEN 1 ELSE 0 END,
                FechaVencimiento,
                LoteId;
        """,connection,transaction))
  {
  lotCmd.Parameters.AddWithValue("@ProductoId",productoId);
  lotCmd.Parameters.AddWithValue("@SucursalId",sucursalId);
  lotCmd.Parameters.AddWithValue("@ManejaVencimiento",manejaVencimiento);
  using var lotReader=lotCmd.ExecuteReader();
  while(lotReader.Read())
  {
   lotes.Add((lotReader.GetInt32(0),lotReader.GetDecimal(1)));
  }
  }
  // The full quantity is checked before any lot is updated, so a shortfall throws without partial
  // lot changes.
  decimal disponibleLote=lotes.Sum(x=>x.Cantidad);
  if(disponibleLote<cantidad)
  {
   throw new InvalidOperationException(
    $"No existe lote vigente suficiente para completar la venta. "+
    $"Lotes vigentes: {disponibleLote:0.##}, solicitado: {cantidad:0.##}. "+
    "Registre una compra o una entrada rápida con lote vigente antes de cobrar.");
  }
  decimal pendiente=cantidad;
  foreach(var lote in lotes)
  {
   if(pendiente<=0) break;
   int loteId=lote.LoteId;decimal haySet=lote.Cantidad;
   decimal usar=Math.Min(pendiente,haySet);
   // The lot is deactivated when its remaining quantity reaches zero or below.
   using var updateLot=new SqlCommand("""
                UPDATE Lotes
                SET Cantidad = Cantidad - @Cantidad,
                    Activo = CASE WHEN Cantidad - @Cantidad <= 0 THEN 0 ELSE Activo END
                WHERE LoteId = @LoteId;
            """,connection,transaction);
   updateLot.Parameters.AddWithValue("@Cantidad",usar);
   updateLot.Parameters.AddWithValue("@LoteId",loteId);
   updateLot.ExecuteNonQuery();
   // Each consumed portion is linked to the sale detail, and RestaurarLotesVenta reads these links
   // back.
   using var detLot=new SqlCommand("""
            INSERT INTO VentaDetalleLotes
                (VentaId, VentaDetalleId, LoteId, Cantidad)
            VALUES
                (@VentaId, @VentaDetalleId, @LoteId, @Cantidad);
        """,connection,transaction);
   detLot.Parameters.AddWithValue("@VentaId",ventaId);
   detLot.Parameters.AddWithValue("@VentaDetalleId",ventaDetalleId);
   detLot.Parameters.AddWithValue("@LoteId",loteId);
   detLot.Parameters.AddWithValue("@Cantidad",usar);
   detLot.ExecuteNonQuery();
   pendiente-=usar;
  }
 }
 private static void RestaurarLotesVenta(SqlConnection connection,SqlTransaction transaction,long ventaId)
 {
  // Restores nothing when the VentaDetalleLotes table does not exist.
  using var cmd=new SqlCommand("""
IF OBJECT_ID('dbo.VentaDetalleLotes', 'U') IS NOT NULL
BEGIN
    UPDATE l
    SET l.Cantidad = l.Cantidad + vdl.Cantidad,
        l.Activo = 1
    FROM Lotes l
    INNER JOIN VentaDetalleLotes vdl ON vdl.LoteId = l.LoteId
    WHERE vdl.VentaId = @VentaId;

    DELETE FROM VentaDetalleLotes
    WHERE VentaId = @VentaId;
END;
""",connection,transaction);
  cmd.Parameters.AddWithValue("@VentaId",ventaId);
  cmd.ExecuteNonQuery();
 }
 /// <summary>
 /// Compares case-insensitively, with or without the accent. Any other value, including null,
 /// yields Contado.
 /// </summary>
 private static string NormalizarTipoVenta(string tipoVenta)
 {
  if(string.Equals(tipoVenta,"Crédito",StringComparison.OrdinalIgnoreCase)||string.Equals(tipoVenta,"Credito",StringComparison.OrdinalIgnoreCase))
  {
   return "Credito";
  }
  return "Contado";
 }
 /// <summary>
 /// Looks up the method by exact trimmed name, with blank meaning Efectivo. An unknown name is
 /// inserted as a new active method and its new id is returned.
 /// </summary>
 private static int ObtenerMetodoPagoId(SqlConnection connection,
 SqlTransaction transaction,string metodoPago)
 {
  metodoPago=string.IsNullOrWhiteSpace(metodoPago)?"Efectivo":metodoPago.Trim();
  using var cmd=new SqlCommand(@"SELECT MetodoPagoId
FROM MetodosPago
WHERE Nombre = @Nombre;",connection,transaction);
  cmd.Parameters.AddWithValue("@Nombre",metodoPago);
  var id=cmd.ExecuteScalar();
  if(id!=null&&id!=DBNull.Value)
  {
   return Convert.ToInt32(id);
  }
  using var insertCmd=new SqlCommand(@"INSERT INTO MetodosPago (Nombre, Activo)
OUTPUT INSERTED.MetodoPagoId
VALUES (@Nombre, 1);",connection,transaction);
  insertCmd.Parameters.AddWithValue("@Nombre",metodoPago);
  return Convert.ToInt32(insertCmd.ExecuteScalar());
 }
 private static void RegistrarPagoVenta(SqlConnection connection,
 SqlTransaction transaction,long ventaId,int metodoPagoId,
 decimal monto,string referencia)
 {
  using var cmd=new SqlCommand(@"INSERT INTO Pagos
    (MetodoPagoId, VentaId, CompraId, Monto, Fecha, Referencia)
VALUES
    (@MetodoPagoId, @VentaId, NULL, @Monto, SYSDATETIME(), @Referencia);",
  connection,transaction);
  cmd.Parameters.AddWithValue("@MetodoPagoId",metodoPagoId);
  cmd.Parameters.AddWithValue("@VentaId",ventaId);
  cmd.Parameters.AddWithValue("@Monto",monto);
  cmd.Parameters.AddWithValue("@Referencia",referencia);
  cmd.ExecuteNonQuery();
 }
 private static void RegistrarCuentaPorCobrar(SqlConnection connection,
 SqlTransaction transaction,int clienteId,long ventaId,decimal monto,
 DateTime fechaVencimiento)
 {
  // The pending amount starts equal to the original amount, and only the date part of the due date
  // is stored.
  using var cmd=new SqlCommand(@"INSERT INTO CuentasPorCobrar
    (ClienteId, VentaId, MontoOriginal, MontoPendiente,
     FechaVencimiento, Estado)
VALUES
    (@ClienteId, @VentaId, @MontoOriginal, @MontoPendiente,
     @FechaVencimiento, 'Pendiente');",connection,transaction);
  cmd.Parameters.AddWithValue("@ClienteId",clienteId);
  cmd.Parameters.AddWithValue("@VentaId",ventaId);
  cmd.Parameters.AddWithValue("@MontoOriginal",monto);
  cmd.Parameters.AddWithValue("@MontoPendiente",monto);
  cmd.Parameters.AddWithValue("@FechaVencimiento",fechaVencimiento.Date);
  cmd.ExecuteNonQuery();
 }
 private static void AnularCuentaPorCobrar(SqlConnection connection,
 SqlTransaction transaction,long ventaId)
 {
  using var cmd=new SqlCommand(@"UPDATE CuentasPorCobrar
SET MontoPendiente = 0,
    Estado = 'Anulada'
WHERE VentaId = @VentaId
  AND Estado <> 'Pagada';",connection,transaction);
  cmd.Parameters.AddWithValue("@VentaId",ventaId);
  cmd.ExecuteNonQuery();
 }
 /// <summary>
 /// With a register id, it confirms that this register is open for the user and branch. Without
 /// one, it returns the highest-id open register. The filter text is a fixed literal, and it throws
 /// when no register qualifies.
 /// </summary>
 private static long ObtenerCajaAbiertaId(SqlConnection connection,
 SqlTransaction transaction,int usuarioId,int sucursalId,long? cajaId)
 {
  var cajaFiltro=cajaId.HasValue?"AND CajaId = @CajaId":string.Empty;
  using var cmd=new SqlCommand($@"SELECT TOP 1 CajaId
FROM Caja WITH (UPDLOCK, HOLDLOCK)
WHERE UsuarioId = @UsuarioId
  AND SucursalId = @SucursalId
  AND Estado = 'Abierta'
  {cajaFiltro}
ORDER BY CajaId DESC;",connection,transaction);
  cmd.Parameters.AddWithValue("@UsuarioId",usuarioId);
  cmd.Parameters.AddWithValue("@SucursalId",sucursalId);
  if(cajaId.HasValue) cmd.Parameters.AddWithValue("@CajaId",cajaId.Value);
  var value=cmd.ExecuteScalar();
  if(value==null||value==DBNull.Value)
  {
   throw new InvalidOperationException(
    "No hay caja abierta para registrar la operación de venta.");
  }
  return Convert.ToInt64(value);
 }
 private static void RegistrarMovimientoCaja(SqlConnection connection,
 SqlTransaction transaction,long cajaId,string tipo,string concepto,
 decimal monto,string referencia)
 {
  using var cmd=new SqlCommand(@"INSERT INTO MovimientosCaja
    (CajaId, TipoMovimiento, Monto, Concepto, Referencia, Fecha)
VALUES
    (@CajaId, @TipoMovimiento, @Monto, @Concepto, @Referencia, SYSDATETIME());",
  connection,transaction);
  cmd.Parameters.AddWithValue("@CajaId",cajaId);
  cmd.Parameters.AddWithValue("@TipoMovimiento",tipo);
  cmd.Parameters.AddWithValue("@Monto",monto);
  cmd.Parameters.AddWithValue("@Concepto",concepto);
  cmd.Parameters.AddWithValue("@Referencia",referencia);
  cmd.ExecuteNonQuery();
 }
 private void RegistrarAuditoria(int usuarioId,string modulo,
 string accion,string descripcion,string registroId)
 {
  // A new AuditoriaService is created on every call, using the current connection string and audit
  // directory.
  var auditoria=new AuditoriaService(ConnectionString,_auditDirectory);

  auditoria.Registrar(
   usuarioId,
   modulo,
   accion,
   descripcion,
   registroId);
 }
}
