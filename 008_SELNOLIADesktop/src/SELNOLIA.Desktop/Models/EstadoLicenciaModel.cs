/*
 * Holds the result of a license check as init-only values, fixed at creation. Nothing here derives
 * DiasRestantes from the dates.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class EstadoLicenciaModel
{
    public bool EsValida { get; init; }

    public string Tipo { get; init; } = "";

    public string Mensaje { get; init; } = "";

    public DateTime FechaInicio { get; init; }

    public DateTime FechaExpiracion { get; init; }

    public bool EsTrialAutomatico { get; init; }

    public int DiasRestantes { get; init; }

    public bool RelojManipulado { get; init; }
}
