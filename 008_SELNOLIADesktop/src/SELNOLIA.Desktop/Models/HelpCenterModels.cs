/*
 * Holds one help topic: text sections, a mood label and the pages it relates to, plus keywords for
 * searching.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class HelpCenterTopicModel
{
    public string Categoria { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string Resumen { get; set; } = string.Empty;
    public string Pasos { get; set; } = string.Empty;
    public string Recomendacion { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Antes { get; set; } = string.Empty;
    public string Efectos { get; set; } = string.Empty;
    public string Problemas { get; set; } = string.Empty;
    public string Mood { get; set; } = "Info";
    /// <summary>
    /// This starts as an empty array, not null, so callers can loop over it without a check.
    /// </summary>
    public string[] Pages { get; set; } = Array.Empty<string>();
    public string PalabrasClave { get; set; } = string.Empty;
}
