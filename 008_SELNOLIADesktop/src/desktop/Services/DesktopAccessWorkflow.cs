/*
 * Declares contracts only: an asynchronous access check on an owner window that ends in Continue,
 * Blocked or Exit, menu permission queries, and inventory listing, entry and adjustment
 * operations.
 */
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;
namespace SELNOLIA.Desktop.Services;
internal enum DesktopAccessResult{Continue,Blocked,Exit}
internal interface IDesktopAccessWorkflow{Task<DesktopAccessResult> CheckAsync(Window owner,CancellationToken cancellation);}
/// <summary>
/// TienePermiso takes any number of allowed actions through params, including none.
/// </summary>
internal interface IMenuAccessReader{bool EsAdministradorSistema(int usuarioId);bool TieneAccesoModulo(int usuarioId,string modulo);bool TienePermiso(int usuarioId,string modulo,params string[] accionesPermitidas);}
internal enum InventoryReadPermission{View,ForSale,Administration}
/// <summary>
/// Called without arguments, ObtenerInventario asks for an empty filter, page 1 and 500 rows.
/// </summary>
public interface IInventoryPageOperations{List<Models.InventoryModel>ObtenerInventario(string filtro="",int pagina=1,int tamanoPagina=500);void RegistrarEntradaRapida(int inventarioId,decimal cantidad,decimal costoUnitario,string referencia,int usuarioId,string?numeroLote=null,DateTime?fechaVencimiento=null);void AjustarExistencia(int inventarioId,decimal nuevaExistencia,string motivo,int usuarioId);}
public interface IInventoryPageDiagnostics{string GenerarResumen(string filtro="");int RevisarLotesPendientes(int usuarioId);}
