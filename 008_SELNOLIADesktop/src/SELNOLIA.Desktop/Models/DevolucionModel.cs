/*
 * Holds the header of a return. VentaId and CompraId are both nullable, and Total has a formatted
 * text form.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class DevolucionModel
{
    public long DevolucionId { get; set; }

    public long? VentaId { get; set; }

    public long? CompraId { get; set; }

    public int UsuarioId { get; set; }

    public decimal Total { get; set; }

    /// <summary>
    /// Formats Total through a new RegionalProfileService on each read.
    /// </summary>
    public string TotalTexto => new SELNOLIA.Desktop.Services.RegionalProfileService().FormatearMoneda(Total);

    public DateTime Fecha { get; set; }

    public string TipoDevolucion { get; set; } = "";

    public string Motivo { get; set; } = "";

    public string ClienteProveedor { get; set; } = "";

    public string Estado { get; set; } = "";
}
