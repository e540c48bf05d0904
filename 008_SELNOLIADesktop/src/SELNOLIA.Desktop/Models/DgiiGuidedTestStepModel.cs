/*
 * Describes one step of a guided test run as settable values. Aprobado and Critico are separate
 * flags and are not tied to the Estado text here.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class DgiiGuidedTestStepModel
{
    public int Orden { get; set; }

    public string Etapa { get; set; } = string.Empty;

    public string Prueba { get; set; } = string.Empty;

    public string Estado { get; set; } = string.Empty;

    public bool Aprobado { get; set; }

    public bool Critico { get; set; }

    public string Evidencia { get; set; } = string.Empty;

    public string AccionRecomendada { get; set; } = string.Empty;
}
