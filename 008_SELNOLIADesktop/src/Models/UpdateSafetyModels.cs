/*
 * Holds an update safety summary. Its counts, percentage and state are plain settable values that
 * nothing here derives from the Validaciones list.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class UpdateSafetySummaryModel
{
    public int Total { get; set; }
    public int Correctas { get; set; }
    public int Advertencias { get; set; }
    public int Criticas { get; set; }
    public decimal PorcentajeSeguro { get; set; }
    public string EstadoGeneral { get; set; } = "Sin evaluar";
    public string SiguienteAccion { get; set; } = string.Empty;
    public List<UpdateSafetyCheckModel> Validaciones { get; set; } = new();
}
