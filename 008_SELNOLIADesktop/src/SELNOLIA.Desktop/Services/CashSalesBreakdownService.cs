/*
 * Builds a per-payment-method sales summary for one closed cash register of the session's branch,
 * and refuses to return it if the session changed while it was reading. Read captures the session
 * generation, user and branch first, runs a permission check and one SQL batch inside a single
 * transaction, and maps each grouped row to a CashSalesBreakdown. It commits only after confirming
 * the session is unchanged, so a session switch leaves the transaction to roll back when it is
 * disposed.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Security;

namespace SELNOLIA.Desktop.Services;
public sealed class CashSalesBreakdownService
{
    private readonly string? connectionString;
    public CashSalesBreakdownService(string? connectionString=null)
    {
        this.connectionString=connectionString;
    }
    public IReadOnlyList<CashSalesBreakdown> Read(long cashId)
    {
        // These three values are captured before any database work so they can be compared against
        // the live session after the rows are read.
        long generation=SessionService.Generation;
        int userId=SessionService.UsuarioId;
        int branchId=SessionService.SucursalId;
        using var connection=new SqlConnection(connectionString??new DatabaseService().ObtenerConnectionString());
        connection.Open();
        using var transaction=connection.BeginTransaction();
        // The permission check gets the same connection and transaction, so it runs inside the
        // unit of work that is committed or rolled back below.
        ReturnWorkflowService.Require(connection,transaction,"Caja","Consultar","Ver","Abrir","Cerrar");
        // Either THROW stops the batch before the SELECT, so ExecuteReader raises a SqlException
        // and no rows are read. ISNULL only relabels NULL type and method values for display.
        using var command=new SqlCommand("""
IF NOT EXISTS(SELECT 1 FROM Caja WHERE CajaId=@Id AND SucursalId=@Branch AND Estado='Cerrada')
    THROW 51000,'El desglose requiere un cierre de su sucursal.',1;
IF EXISTS(SELECT 1 FROM MovimientosCaja m INNER JOIN Ventas v
    ON CONVERT(nvarchar(120),v.VentaId)=m.Referencia AND v.CajaId=m.CajaId
    WHERE m.CajaId=@Id AND m.TipoMovimiento='Entrada' AND v.MetodoPago IN ('Tarjeta','Transferencia')
    AND m.Concepto=CONCAT('Venta #',v.VentaId,' - ',v.MetodoPago))
    THROW 51000,'Cobros electronicos historicos requieren conciliacion antes de imprimir el cierre.',1;
SELECT ISNULL(TipoVenta,'Contado'), ISNULL(MetodoPago,'Sin especificar'), COUNT(*), SUM(Total)
FROM Ventas WHERE CajaId=@Id AND SucursalId=@Branch AND Estado<>'Anulada'
GROUP BY TipoVenta, MetodoPago ORDER BY TipoVenta, MetodoPago;
""",connection,transaction);
        command.Parameters.AddWithValue("@Id",cashId);
        command.Parameters.AddWithValue("@Branch",branchId);
        var values=new List<CashSalesBreakdown>();
        using(var reader=command.ExecuteReader())while(reader.Read())values.Add(new(reader.GetString(0),reader.GetString(1),reader.GetInt32(2),reader.GetDecimal(3)));
        // The session is checked again after reading; throwing here skips Commit, and disposing
        // the transaction rolls it back.
        if(!SessionService.IsCurrent(generation)||SessionService.UsuarioId!=userId||SessionService.SucursalId!=branchId)
            throw new UnauthorizedAccessException("La sesion cambio durante la consulta del cierre.");
        transaction.Commit();
        return values;
    }
}
