/*
 * Holds one module's closure result; the four boolean flags read only the counts, never Estado or
 * Porcentaje.
 */
namespace SELNOLIA.Desktop.Models;

public class ModuleClosureItemModel
{
    public string Modulo { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public decimal Porcentaje { get; set; }
    public int Correctas { get; set; }
    public int Advertencias { get; set; }
    public int Bloqueantes { get; set; }
    public string Diagnostico { get; set; } = string.Empty;
    public string AccionRecomendada { get; set; } = string.Empty;
    public string Prioridad { get; set; } = string.Empty;

    /// <summary>
    /// Blockers decide first: 2 blockers and 3 warnings gives EsCritico; 0 and 3 gives
    /// EsAdvertencia; 0 and 0 gives EsOk.
    /// </summary>
    public bool PuedeCerrar => Bloqueantes == 0;
    public bool EsCritico => Bloqueantes > 0;
    public bool EsAdvertencia => Bloqueantes == 0 && Advertencias > 0;
    public bool EsOk => Bloqueantes == 0 && Advertencias == 0;
}
