/*
 * Holds the fiscal setup: environment, issuer, certificate details, endpoints and enable flags,
 * plus two derived checks on the certificate.
 */
namespace SELNOLIA.Desktop.Models;

public class DgiiFiscalConfigurationModel
{
    public int ConfigId { get; set; }

    public string Ambiente { get; set; } = "PreparacionFisica";

    public string RncEmisor { get; set; } = "";

    public string CertificadoRuta { get; set; } = "";

    /// <summary>
    /// Alias for CertificadoRuta. A null assigned through this property becomes an empty string.
    /// </summary>
    public string CertificadoPfxRuta
    {
        get => CertificadoRuta;
        set => CertificadoRuta = value ?? string.Empty;
    }

    public string CertificadoSubject { get; set; } = "";

    public string CertificadoThumbprint { get; set; } = "";

    public DateTime? CertificadoVence { get; set; }

    public string EndpointRecepcion { get; set; } = "";

    public string EndpointConsulta { get; set; } = "";

    public bool FirmaHabilitada { get; set; }

    public bool EnvioHabilitado { get; set; }

    public bool HomologacionConfirmada { get; set; }

    public DateTime? FechaUltimaValidacion { get; set; }

    /// <summary>
    /// True only when both path and thumbprint hold text that is not whitespace. It does not look
    /// at the file or the expiry.
    /// </summary>
    public bool TieneCertificado
        => !string.IsNullOrWhiteSpace(CertificadoRuta) &&
           !string.IsNullOrWhiteSpace(CertificadoThumbprint);

    /// <summary>
    /// Compares dates against the local date, so a certificate that expires today still counts as
    /// current. A null expiry gives false.
    /// </summary>
    public bool CertificadoVigente
        => CertificadoVence.HasValue && CertificadoVence.Value.Date >= DateTime.Today;
}
