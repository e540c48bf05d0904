/*
 * Per-product sales quantity and revenue; IngresoTexto formats revenue through a new
 * RegionalProfileService on each read, and callers set BarWidth.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class ProductSalesStatModel
{
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal Ingreso { get; set; }
    public string IngresoTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(Ingreso);
    public double BarWidth { get; set; }
}
