/*
 * Holds one purchase line, with lot and expiry data and a computed line total.
 */
namespace SELNOLIA.Desktop.Models;

public class CompraItemModel
{
    public int ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal Costo { get; set; }
    public decimal Impuesto { get; set; }

    /// <summary>
    /// Tax is added once per line and is not multiplied by quantity: 3 × 10.00 + 1.80 gives 31.80.
    /// </summary>
    public decimal TotalLinea => Cantidad * Costo + Impuesto;

    public bool ManejaLote { get; set; }
    public bool ManejaVencimiento { get; set; }

    public string NumeroLote { get; set; } = "";
    public DateTime? FechaVencimiento { get; set; }
}
