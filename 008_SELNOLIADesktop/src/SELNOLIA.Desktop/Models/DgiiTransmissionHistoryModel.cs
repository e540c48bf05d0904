/*
 * Holds one logged transmission event for an electronic invoice. Each string starts empty rather
 * than null, so display code sees no nulls by default.
 */
namespace SELNOLIA.Desktop.Models;

public class DgiiTransmissionHistoryModel
{
    public long EnvioId { get; set; }

    public long FacturaElectronicaId { get; set; }

    public DateTime Fecha { get; set; }

    public string Evento { get; set; } = "";

    public string Metodo { get; set; } = "";

    public string Estado { get; set; } = "";

    public string CodigoRespuesta { get; set; } = "";

    public string TrackId { get; set; } = "";

    public string Mensaje { get; set; } = "";

    public string Endpoint { get; set; } = "";

    public string Equipo { get; set; } = "";
}
