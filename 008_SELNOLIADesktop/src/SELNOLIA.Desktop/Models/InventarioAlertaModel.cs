/*
 * Holds one inventory alert row, which can be tied to a lot and carry expiry data.
 */
namespace SELNOLIA.Desktop.Models;

public class InventarioAlertaModel
{
    public int ProductoId { get; set; }

    public int InventarioId { get; set; }

    public int SucursalId { get; set; }

    public int? LoteId { get; set; }

    public string Producto { get; set; } = "";

    public decimal Existencia { get; set; }

    public decimal Minimo { get; set; }

    public string Estado { get; set; } = "";

    public string TipoAlerta { get; set; } = "";

    public string NumeroLote { get; set; } = "";

    public DateTime? FechaVencimiento { get; set; }

    /// <summary>
    /// This is null when there is no expiry to count down to.
    /// </summary>
    public int? DiasParaVencer { get; set; }
}
