/*
 * Holds one result row for an installation check, with its area, state, advice and critical flag.
 */
namespace SELNOLIA.Desktop.Models;

public class InstallationDiagnosticItemModel
{
    public string Area { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Recomendacion { get; set; } = string.Empty;
    public bool Critico { get; set; }
}
