/*
 * Plain data models for choosing a sale and following its electronic invoice through the DGII
 * steps, with read-only properties that turn stored strings and ids into screen labels. Nothing
 * here loads or saves data. Every derived label is recomputed from the current property values
 * each time it is read, so setting a field such as XMLFirmado or EstadoDGII changes the labels
 * straight away.
 */
namespace SELNOLIA.Desktop.Models;

public class FacturaVentaSelectorModel
{
    public long VentaId { get; set; }
    public DateTime Fecha { get; set; }
    public string Cliente { get; set; } = "";
    public string RncCliente { get; set; } = "";
    public decimal Total { get; set; }
    public string TipoVenta { get; set; } = "";
    public string NumeroComprobante { get; set; } = "";
    public string EstadoVenta { get; set; } = "";
    public string EstadoFiscal { get; set; } = "";
    public long? FacturaElectronicaId { get; set; }
    public int Items { get; set; }

    /// <summary>
    /// Whitespace counts as no number, so a comprobante of "  " is treated as missing.
    /// </summary>
    public bool TieneNCF =>
        !string.IsNullOrWhiteSpace(NumeroComprobante);

    public string NumeroComprobanteVisual =>
        string.IsNullOrWhiteSpace(NumeroComprobante)
            ? "Sin NCF/e-NCF"
            : NumeroComprobante;

    /// <summary>
    /// Becomes true once any electronic-invoice id is set, whatever its value.
    /// </summary>
    public bool Preparada =>
        FacturaElectronicaId.HasValue;
}

public class FacturaVentaDetalleModel
{
    public string Codigo { get; set; } = "";
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal Precio { get; set; }
    public decimal Descuento { get; set; }
    public decimal Impuesto { get; set; }
    public decimal TotalLinea { get; set; }
}

public class FacturaElectronicaModel
{
    public long FacturaElectronicaId { get; set; }
    public long VentaId { get; set; }

    public string ENCF { get; set; } = "";
    public string TipoECF { get; set; } = "";
    public string RNCEmisor { get; set; } = "";
    public string RNCComprador { get; set; } = "";

    public string XMLGenerado { get; set; } = "";
    public string XMLFirmado { get; set; } = "";
    public string PDFGenerado { get; set; } = "";

    public string TrackIdDGII { get; set; } = "";
    public string CodigoRespuestaDGII { get; set; } = "";
    public string EstadoDGII { get; set; } = "";
    public string MensajeDGII { get; set; } = "";
    public string CodigoSeguridad { get; set; } = "";

    public DateTime? FechaUltimaConsultaDGII { get; set; }
    public int IntentosEnvioDGII { get; set; }

    /// <summary>
    /// An empty or whitespace EstadoDGII is shown as "Pendiente".
    /// </summary>
    public string EstadoEnvioVisual =>
        string.IsNullOrWhiteSpace(EstadoDGII)
            ? "Pendiente"
            : EstadoDGII;

    public DateTime FechaGeneracion { get; set; }
    public DateTime? FechaEnvio { get; set; }

    public bool TieneXmlGenerado =>
        !string.IsNullOrWhiteSpace(XMLGenerado);

    public bool TieneXmlFirmado =>
        !string.IsNullOrWhiteSpace(XMLFirmado);

    public bool TienePdfGenerado =>
        !string.IsNullOrWhiteSpace(PDFGenerado);

    /// <summary>
    /// This is a case-insensitive substring match, so "Entregado" anywhere in the state counts as
    /// sent. It relies on EstadoDGII not being null, and its initializer sets an empty string.
    /// </summary>
    public bool FueEnviada =>
        EstadoDGII.Contains(
            "Entregado",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A PDF alone also shows "Generado", even when no XML exists.
    /// </summary>
    public string XmlVisual =>
        TieneXmlGenerado || TienePdfGenerado
            ? "Generado"
            : "Pendiente";

    public string FirmaVisual =>
        TieneXmlFirmado
            ? "Firmado"
            : "Pendiente";

    /// <summary>
    /// The checks run in order and the first match wins. For example, "Firmado y Entregado" gives
    /// "Entregado" and "PDF impreso" gives "Preparado". Text with no known word gives "Pendiente".
    /// </summary>
    public string DgiiVisual =>
        EstadoDGII.Contains(
            "Entregado",
            StringComparison.OrdinalIgnoreCase)
            ? "Entregado"
            : EstadoDGII.Contains(
                "Firmado",
                StringComparison.OrdinalIgnoreCase)
              || EstadoDGII.Contains(
                "sellado",
                StringComparison.OrdinalIgnoreCase)
                ? "Firmado/sellado"
                : EstadoDGII.Contains(
                    "Impreso",
                    StringComparison.OrdinalIgnoreCase)
                  || EstadoDGII.Contains(
                    "PDF",
                    StringComparison.OrdinalIgnoreCase)
                    ? "Preparado"
                    : "Pendiente";

    /// <summary>
    /// The checks run from the most advanced step to the least advanced. A signed XML whose state
    /// lacks "Entregado" gives "4. Firmado/sellado". With nothing generated the label is "2.
    /// Preparado", and step 1 is never produced here.
    /// </summary>
    public string FlujoVisual =>
        FueEnviada
            ? "5. Entregado"
            : TieneXmlFirmado
                ? "4. Firmado/sellado"
                : TieneXmlGenerado
                    ? "3. Archivo"
                    : "2. Preparado";
}
