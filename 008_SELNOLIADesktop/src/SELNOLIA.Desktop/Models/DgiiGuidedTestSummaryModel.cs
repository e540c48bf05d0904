/*
 * Holds the totals and steps of a guided test run. A new instance starts as "Sin ejecutar" with a
 * prompt to run the guide.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class DgiiGuidedTestSummaryModel
{
    public int Total { get; set; }

    public int Aprobadas { get; set; }

    public int Pendientes { get; set; }

    public int Criticas { get; set; }

    public decimal PorcentajeListo { get; set; }

    public string EstadoGeneral { get; set; } = "Sin ejecutar";

    public string SiguienteAccion { get; set; } = "Ejecute la guía fiscal documental.";

    public List<DgiiGuidedTestStepModel> Pasos { get; set; } = [];
}
