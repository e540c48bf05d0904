/*
 * Holds one line of a return. It derives how much can still be returned from the sold, already
 * returned and stock quantities, and computes a line total with text forms.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class DevolucionDetalleModel
{
    public long DevolucionDetalleId { get; set; }

    public long DevolucionId { get; set; }

    public long VentaDetalleId { get; set; }

    public long? CompraDetalleId { get; set; }

    public int ProductoId { get; set; }

    public string Producto { get; set; } = "";

    public decimal CantidadVendida { get; set; }

    public decimal CantidadDevueltaAnterior { get; set; }

    /// <summary>
    /// Sold 5 and already returned 2 gives 3. Over-returning gives 0, never a negative value.
    /// </summary>
    public decimal CantidadDisponibleOrigen => Math.Max(0, CantidadVendida - CantidadDevueltaAnterior);

    /// <summary>
    /// Starts at decimal.MaxValue, so until a stock figure is set only the sale limit applies in
    /// CantidadDisponible.
    /// </summary>
    public decimal CantidadDisponibleInventario { get; set; } = decimal.MaxValue;

    /// <summary>
    /// Takes the smaller of the sale limit and stock, floored at 0: an origin of 3 with stock of 2
    /// gives 2.
    /// </summary>
    public decimal CantidadDisponible
        => Math.Max(0, Math.Min(CantidadDisponibleOrigen, CantidadDisponibleInventario));

    public decimal CantidadDevuelta { get; set; }

    public decimal PrecioUnitario { get; set; }

    /// <summary>
    /// This and the other text getters build a new RegionalProfileService on every read to format
    /// the amount.
    /// </summary>
    public string PrecioUnitarioTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(PrecioUnitario);

    public decimal DescuentoUnitario { get; set; }

    public string DescuentoUnitarioTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(DescuentoUnitario);

    public decimal ImpuestoUnitario { get; set; }

    public string ImpuestoUnitarioTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(ImpuestoUnitario);

    /// <summary>
    /// Math.Round uses banker's rounding here: (10.00 − 1.00 + 1.80) × 2 gives 21.60.
    /// </summary>
    public decimal TotalLinea => Math.Round((PrecioUnitario - DescuentoUnitario + ImpuestoUnitario) * CantidadDevuelta, 2);

    public string TotalLineaTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(TotalLinea);
}
