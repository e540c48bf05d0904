/*
 * Holds the counts, percentages and status text of a readiness check as settable values. Nothing
 * here derives the percentages from the counts.
 */
namespace SELNOLIA.Desktop.Models;

public class CommercialReadinessSummaryModel
{
    public int Total { get; set; }

    public int Aprobadas { get; set; }

    public int Advertencias { get; set; }

    public int Criticas { get; set; }

    public decimal PorcentajeInterno { get; set; }

    public decimal PorcentajeComercial { get; set; }

    public decimal PorcentajeInstalacion { get; set; }

    public string EstadoGeneral { get; set; } = string.Empty;

    public string SiguienteAccion { get; set; } = string.Empty;
}
