/*
 * Models for fiscal receipt sequences, for the outcome of signing an XML and for an XML build with
 * its validation messages. The option model works out the remaining numbers and a status label
 * from its sequence bounds and expiry. A null ComprobanteId stands for the "no fiscal receipt"
 * choice.
 */
namespace SELNOLIA.Desktop.Models;

public class FiscalComprobanteOptionModel
{
    public int? ComprobanteId { get; set; }
    public string TipoComprobante { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public long SecuenciaInicial { get; set; }
    public long SecuenciaActual { get; set; }
    public long SecuenciaFinal { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public bool Activo { get; set; } = true;

    /// <summary>
    /// The range is inclusive. With SecuenciaActual 5 and SecuenciaFinal 10 this gives 6, and with
    /// SecuenciaActual 11 it is clamped to 0. Without an id it is always 0.
    /// </summary>
    public long Disponibles =>
        ComprobanteId.HasValue
            ? Math.Max(0, SecuenciaFinal - SecuenciaActual + 1)
            : 0;

    /// <summary>
    /// The priority is Inactivo, then Vencido, then Disponible, then Agotado. Expiry is compared by
    /// date only, so a sequence that expires today still counts as valid.
    /// </summary>
    public string EstadoVisual =>
        Activo == false
            ? "Inactivo"
            : FechaVencimiento.HasValue
              && FechaVencimiento.Value.Date < DateTime.Today
                ? "Vencido"
                : Disponibles > 0
                    ? "Disponible"
                    : "Agotado";

    /// <summary>
    /// The optional expiry suffix is added only when a date exists, formatted as day/month/year.
    /// </summary>
    public string NombreVisual =>
        ComprobanteId == null
            ? "Sin comprobante fiscal"
            : $"{TipoComprobante} · {Serie} · disponibles {Disponibles:N0}"
              + (FechaVencimiento == null ? string.Empty : $" · vence {FechaVencimiento:dd/MM/yyyy}");

    /// <summary>
    /// Returning NombreVisual means any control that lists this object as text shows the same
    /// label.
    /// </summary>
    public override string ToString()
    {
        return NombreVisual;
    }
}

public class FiscalSigningResultModel
{
    public bool Exitoso { get; set; }
    public long FacturaElectronicaId { get; set; }
    public string RutaXmlOriginal { get; set; } = string.Empty;
    public string RutaXmlFirmado { get; set; } = string.Empty;
    public string CertificadoSubject { get; set; } = string.Empty;
    public string CertificadoThumbprint { get; set; } = string.Empty;
    public DateTime? CertificadoVence { get; set; }
    public string Mensaje { get; set; } = string.Empty;
}

public class FiscalXmlBuildResultModel
{
    public bool TieneErrores { get; set; }
    public string Xml { get; set; } = string.Empty;
    public string ResumenValidacion { get; set; } = string.Empty;
    public List<FiscalXmlValidationResultModel> Validaciones { get; set; } = new List<FiscalXmlValidationResultModel>();
}

public class FiscalXmlValidationResultModel
{
    public string Nivel { get; set; } = "Info";
    public string Campo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    /// <summary>
    /// Nivel is compared case-insensitively. The default "Info" counts as neither an error nor a
    /// warning.
    /// </summary>
    public bool EsError => string.Equals(Nivel, "Error", StringComparison.OrdinalIgnoreCase);
    public bool EsAdvertencia => string.Equals(Nivel, "Advertencia", StringComparison.OrdinalIgnoreCase);
}
