/*
 * One operational check result; the Estado string drives three flags through case-insensitive
 * comparison, and Monto is also exposed as currency text.
 */
using System;

namespace SELNOLIA.Desktop.Models;

public class OperationalFlowCheckModel
{
    public string Area { get; set; } = string.Empty;
    public string Prueba { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    public decimal Monto { get; set; }
    /// <summary>
    /// A new RegionalProfileService is built on every read to format Monto.
    /// </summary>
    public string MontoTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(Monto);
    public string Detalle { get; set; } = string.Empty;
    public string Recomendacion { get; set; } = string.Empty;

    public bool EsCorrecto => Estado.Equals("OK", StringComparison.OrdinalIgnoreCase);
    public bool EsAdvertencia => Estado.Equals("Advertencia", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Either "Error" or "Crítico" counts as critical; a status matching none of the listed words
    /// leaves all three flags false.
    /// </summary>
    public bool EsCritico => Estado.Equals("Error", StringComparison.OrdinalIgnoreCase) || Estado.Equals("Crítico", StringComparison.OrdinalIgnoreCase);
}
