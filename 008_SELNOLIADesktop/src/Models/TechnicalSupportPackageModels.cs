/*
 * Holds the result of building a support package. The Ok, Advertencias and Criticos counts come
 * from matching each item's Estado against OK, ADVERTENCIA and CRITICO, ignoring case.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class TechnicalSupportPackageResultModel
{
    public string Codigo { get; set; } = string.Empty;
    public string RutaZip { get; set; } = string.Empty;
    public string RutaCarpetaTrabajo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; } = DateTime.Now;
    public List<TechnicalSupportItemModel> Items { get; set; } = new();
    public int Total => Items.Count;
    /// <summary>
    /// All counts are recomputed on every read. An item with any other status is counted only in
    /// Total.
    /// </summary>
    public int Ok => Items.Count(x => x.Estado.Equals("OK", StringComparison.OrdinalIgnoreCase));
    public int Advertencias => Items.Count(x => x.Estado.Equals("ADVERTENCIA", StringComparison.OrdinalIgnoreCase));
    public int Criticos => Items.Count(x => x.Estado.Equals("CRITICO", StringComparison.OrdinalIgnoreCase));
}
