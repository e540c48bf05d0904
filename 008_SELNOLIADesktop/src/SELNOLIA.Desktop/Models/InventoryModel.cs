/*
 * One inventory row, with available stock and a stock level worked out through the shared lot
 * rules.
 */
namespace SELNOLIA.Desktop.Models;

public class InventoryModel
{
    public int InventarioId { get; set; }

    public int ProductoId { get; set; }

    public int SucursalId { get; set; }

    public string CodigoProducto { get; set; } = "";
    public string NombreProducto { get; set; } = "";

    public decimal Existencia { get; set; }

    public decimal Minimo { get; set; }

    public decimal Maximo { get; set; }
    public bool ManejaLote { get; set; }
    public bool ManejaVencimiento { get; set; }
    public decimal LotesDisponibles { get; set; }

    /// <summary>
    /// This follows the core lot rule, not ManejaLote alone.
    /// </summary>
    public string ControlLotes => InventoryLotRules.RequiresLot(ManejaLote, ManejaVencimiento) ? "Sí" : "No";
    public string ControlVencimiento => ManejaVencimiento ? "Sí" : "No";

    public decimal DisponibleParaVenta => InventoryLotRules.Available(Existencia, LotesDisponibles, ManejaLote, ManejaVencimiento);

    /// <summary>
    /// A value at or below 0 shows "Agotado", and one at or below Minimo shows "Bajo". For example,
    /// with Minimo 5 an available 5 is "Bajo" and 6 is "Normal".
    /// </summary>
    public string Estado => DisponibleParaVenta <= 0 ? "Agotado" : DisponibleParaVenta <= Minimo ? "Bajo" : "Normal";
}
