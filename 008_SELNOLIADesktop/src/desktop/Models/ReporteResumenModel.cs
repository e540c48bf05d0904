/*
 * Holds one module's report result over a date range: an amount Total and a count Cantidad.
 */
namespace SELNOLIA.Desktop.Models;

public class ReporteResumenModel
{
    public string Modulo { get; set; } = "";
    public decimal Total { get; set; }
    public int Cantidad { get; set; }
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
}
