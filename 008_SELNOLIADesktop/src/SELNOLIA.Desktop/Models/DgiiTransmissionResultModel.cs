/*
 * Holds the outcome of one transmission attempt, keeping the raw response text next to the parsed
 * code, tracking id and message.
 */
namespace SELNOLIA.Desktop.Models;

public class DgiiTransmissionResultModel
{
    public bool Exitoso { get; set; }

    public long FacturaElectronicaId { get; set; }

    public string Ncf { get; set; } = "";

    public string Ambiente { get; set; } = "";

    public string Evento { get; set; } = "";

    public string Estado { get; set; } = "";

    public string CodigoRespuesta { get; set; } = "";

    public string TrackId { get; set; } = "";

    public string Mensaje { get; set; } = "";

    public string RespuestaCruda { get; set; } = "";

    /// <summary>
    /// Defaults to local time when the object is created, not UTC.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Now;
}
