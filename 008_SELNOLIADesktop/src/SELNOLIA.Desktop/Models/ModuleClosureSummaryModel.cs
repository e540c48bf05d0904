/*
 * Aggregate of module closure results: counts by outcome, an overall percentage, and status and
 * next-action text; it computes nothing itself.
 */
namespace SELNOLIA.Desktop.Models;

public class ModuleClosureSummaryModel
{
    public int TotalModulos { get; set; }
    public int ModulosListos { get; set; }
    public int ConAdvertencias { get; set; }
    public int Bloqueados { get; set; }
    public decimal PorcentajeGeneral { get; set; }
    public string EstadoGeneral { get; set; } = string.Empty;
    public string SiguienteAccion { get; set; } = string.Empty;
}
