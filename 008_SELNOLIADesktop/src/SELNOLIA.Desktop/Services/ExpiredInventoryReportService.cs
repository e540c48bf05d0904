/*
 * Models for actions on expired inventory: a request to act on a product or lot, a log row per
 * action, and summary totals grouped by action type and state.
 */
namespace SELNOLIA.Desktop.Models;

public class ExpiredInventoryActionRequest
{
    /// <summary>
    /// Each new request gets a fresh Guid unless a caller overwrites it, so two requests built
    /// separately never share an id by default.
    /// </summary>
    public Guid OperacionId { get; set; } = Guid.NewGuid();
    public int ProductoId { get; set; }
    /// <summary>
    /// This is null when the action is not tied to a particular lot.
    /// </summary>
    public int? LoteId { get; set; }
    public int SucursalId { get; set; }
    public string Producto { get; set; } = "";
    public string NumeroLote { get; set; } = "";
    public string TipoAccion { get; set; } = "";
    public decimal Cantidad { get; set; }
    public string Motivo { get; set; } = "";
    public string Observacion { get; set; } = "";
    public int UsuarioId { get; set; }
    public bool RetiroAnticipadoConfirmado { get; set; }
}

public class ExpiredInventoryReportSummaryModel
{
    public string TipoAccion { get; set; } = "";
    public string Estado { get; set; } = "";
    public int CantidadAcciones { get; set; }
    public decimal Unidades { get; set; }
    public decimal CostoEstimado { get; set; }
}

public class ExpiredInventoryActionLogModel
{
    public long AccionId { get; set; }
    public string TipoAccion { get; set; } = "";
    public string Producto { get; set; } = "";
    public string NumeroLote { get; set; } = "";
    public string Estado { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal CostoEstimado { get; set; }
    public string Motivo { get; set; } = "";
    public string Usuario { get; set; } = "";
    public DateTime Fecha { get; set; }
}
