/*
 * Carries one sales commission as plain settable values for a grid row. PreventaId and FechaPago
 * may be null.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class ComisionVentaGridModel
{
    public long ComisionVentaId { get; set; }
    public long VentaId { get; set; }
    public long? PreventaId { get; set; }
    public string Vendedor { get; set; } = "";
    public decimal PorcentajeComision { get; set; }
    public decimal BaseComision { get; set; }
    /// <summary>
    /// Stored as given; nothing here derives it from PorcentajeComision and BaseComision.
    /// </summary>
    public decimal MontoComision { get; set; }
    public string Estado { get; set; } = "";
    public DateTime FechaGeneracion { get; set; }
    public DateTime? FechaPago { get; set; }
}
