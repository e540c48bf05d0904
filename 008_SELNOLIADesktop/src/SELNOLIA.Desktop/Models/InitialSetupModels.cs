/*
 * Models for the initial-setup checklist: ordered steps plus a summary that holds the step list
 * and counts supplied elsewhere.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class InitialSetupSummaryModel
{
    public string EstadoGeneral { get; set; } = string.Empty;
    public string SiguienteAccion { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Completos { get; set; }
    public int Pendientes { get; set; }
    public int Criticos { get; set; }
    public decimal Porcentaje { get; set; }
    /// <summary>
    /// The list starts empty, so adding steps needs no null check.
    /// </summary>
    public List<InitialSetupStepModel> Pasos { get; set; } = new();
}

public sealed class InitialSetupStepModel
{
    public int Orden { get; set; }
    public string Area { get; set; } = string.Empty;
    public string Paso { get; set; } = string.Empty;
    /// <summary>
    /// Estado starts as "Pendiente", and EstaCompleto is a separate flag that is not derived from
    /// it.
    /// </summary>
    public string Estado { get; set; } = "Pendiente";
    public bool EsCritico { get; set; }
    public bool EstaCompleto { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string AccionRecomendada { get; set; } = string.Empty;
}
