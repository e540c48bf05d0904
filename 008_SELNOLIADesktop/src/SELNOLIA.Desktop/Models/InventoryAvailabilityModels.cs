/*
 * Stock and lot figures for a product at a branch. The amount sellable and the status are derived
 * through the shared lot rules, so one product can be handled with or without lot tracking. The
 * diagnostic model adds expired and inactive lots, which appear only in its text and never change
 * its status.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class InventoryAvailabilityModel
{
    public int ProductoId { get; set; }
    public int SucursalId { get; set; }
    public bool ManejaLote { get; set; }
    public bool ManejaVencimiento { get; set; }
    public decimal ExistenciaInventario { get; set; }
    public decimal LotesDisponibles { get; set; }

    /// <summary>
    /// Whether the valid lots limit this figure is decided by the core rules from the two tracking
    /// flags.
    /// </summary>
    public decimal DisponibleParaVenta =>
        InventoryLotRules.Available(ExistenciaInventario, LotesDisponibles, ManejaLote, ManejaVencimiento);

    /// <summary>
    /// The "0.##" format drops trailing zeros, so 12.50 prints as "12.5".
    /// </summary>
    public string Diagnostico =>
        InventoryLotRules.RequiresLot(ManejaLote, ManejaVencimiento)
            ? $"Inventario: {ExistenciaInventario:0.##}. Lotes vigentes: {LotesDisponibles:0.##}. Disponible para venta: {DisponibleParaVenta:0.##}."
            : $"Inventario: {ExistenciaInventario:0.##}. Disponible para venta: {DisponibleParaVenta:0.##}.";
}

public sealed class InventoryDiagnosticModel
{
    public string Codigo { get; set; } = string.Empty;
    public string Producto { get; set; } = string.Empty;
    public int ProductoId { get; set; }
    public int InventarioId { get; set; }
    public int SucursalId { get; set; }
    public bool ManejaLote { get; set; }
    public bool ManejaVencimiento { get; set; }
    public decimal Existencia { get; set; }
    public decimal LotesVigentes { get; set; }
    public decimal LotesVencidos { get; set; }
    public decimal LotesInactivos { get; set; }
    /// <summary>
    /// A positive value means the stock exceeds the valid lots. For example, 10 − 8 = 2.
    /// </summary>
    public decimal Diferencia => Existencia - LotesVigentes;
    public decimal DisponibleVenta => InventoryLotRules.Available(Existencia, LotesVigentes, ManejaLote, ManejaVencimiento);
    /// <summary>
    /// Any Estado text other than exactly "OK" needs attention.
    /// </summary>
    public bool RequiereAtencion => Estado != "OK";

    /// <summary>
    /// Negative stock is checked first, even for products without lot control. For a lot-tracked
    /// product, stock 10 with valid lots 8 gives "Faltan lotes vigentes", and stock 8 with valid
    /// lots 10 gives "Lotes mayores que existencia".
    /// </summary>
    public string Estado
    {
        get
        {
            if (Existencia < 0) return "Existencia negativa";
            if (!InventoryLotRules.RequiresLot(ManejaLote, ManejaVencimiento)) return "OK";
            if (Existencia > LotesVigentes) return "Faltan lotes vigentes";
            if (LotesVigentes > Existencia) return "Lotes mayores que existencia";
            return "OK";
        }
    }

    public string Detalle => InventoryLotRules.RequiresLot(ManejaLote, ManejaVencimiento)
        ? $"Existencia: {Existencia:0.##}. Lotes vigentes: {LotesVigentes:0.##}. Vencidos: {LotesVencidos:0.##}. Inactivos: {LotesInactivos:0.##}. Disponible venta: {DisponibleVenta:0.##}."
        : $"Producto sin control de lote. Disponible venta: {DisponibleVenta:0.##}.";
}
