/*
 * Holds dashboard figures as plain settable values, with money amounts as decimal and item or
 * employee counts as int.
 */
namespace SELNOLIA.Desktop.Models;

public class DashboardMetricModel
{
    public decimal VentasHoy { get; set; }
    public decimal ComprasHoy { get; set; }

    public decimal CajaActual { get; set; }

    public int InventarioBajo { get; set; }
    public int ProductosVencidos { get; set; }

    public decimal CuentasPorCobrar { get; set; }
    public decimal CuentasPorPagar { get; set; }

    public int EmpleadosActivos { get; set; }
}
