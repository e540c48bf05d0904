/*
 * Models for checking form rules: one row per rule with its finding count and priority, plus a
 * summary of counts and a percentage supplied elsewhere.
 */
namespace SELNOLIA.Desktop.Models;

public class FormValidationSummaryModel
{
    public string EstadoGeneral { get; set; } = string.Empty;
    public int TotalReglas { get; set; }
    public int Correctas { get; set; }
    public int Advertencias { get; set; }
    public int Criticas { get; set; }
    public decimal Porcentaje { get; set; }
    public string SiguienteAccion { get; set; } = string.Empty;
}

public class FormValidationItemModel
{
    public string Modulo { get; set; } = string.Empty;
    public string Formulario { get; set; } = string.Empty;
    public string Regla { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public int Hallazgos { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string AccionRecomendada { get; set; } = string.Empty;
    public string Prioridad { get; set; } = string.Empty;
    /// <summary>
    /// An item with findings of 0 is correct only when Estado is also "Correcto". Otherwise it
    /// falls into none of the three categories.
    /// </summary>
    public bool EsCorrecto => Hallazgos == 0 && Estado.Equals("Correcto", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Items with findings split on Prioridad. "Alta" in any letter case counts as critical, and
    /// any other priority counts as a warning.
    /// </summary>
    public bool EsAdvertencia => Hallazgos > 0 && !Prioridad.Equals("Alta", StringComparison.OrdinalIgnoreCase);
    public bool EsCritico => Hallazgos > 0 && Prioridad.Equals("Alta", StringComparison.OrdinalIgnoreCase);
}
