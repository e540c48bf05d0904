namespace SELNOLIA.Core.Models;

/// <summary>
/// EmpresaConfiguracionFiscal representa la configuración fiscal de la empresa.
/// Guarda datos del RNC, régimen fiscal, certificado digital y ambiente usado para facturación electrónica.
/// </summary>
public class EmpresaConfiguracionFiscal
{
    /// <summary>
    /// EmpresaConfiguracionFiscalId guarda el identificador único del registro fiscal.
    /// </summary>
    public int EmpresaConfiguracionFiscalId { get; set; }

    /// <summary>
    /// EmpresaId guarda el identificador de la empresa asociada.
    /// </summary>
    public int EmpresaId { get; set; }

    /// <summary>
    /// RNC guarda el RNC fiscal de la empresa.
    /// </summary>
    public string RNC { get; set; } = string.Empty;

    /// <summary>
    /// NombreComercial guarda el nombre comercial usado en documentos fiscales.
    /// </summary>
    public string NombreComercial { get; set; } = string.Empty;

    /// <summary>
    /// RegimenFiscal guarda el régimen fiscal asignado a la empresa.
    /// </summary>
    public string RegimenFiscal { get; set; } = string.Empty;

    /// <summary>
    /// CertificadoDigitalRuta guarda la ruta del certificado digital en el equipo.
    /// </summary>
    public string CertificadoDigitalRuta { get; set; } = string.Empty;

    /// <summary>
    /// CertificadoPasswordProtegido guarda la clave del certificado cifrada.
    /// </summary>
    public string CertificadoPasswordProtegido { get; set; } = string.Empty;

    /// <summary>
    /// FacturacionElectronicaActiva indica si la empresa usa facturación electrónica.
    /// </summary>
    public bool FacturacionElectronicaActiva { get; set; }

    /// <summary>
    /// FechaActualizacion guarda la última fecha de actualización del registro fiscal.
    /// </summary>
    public DateTime FechaActualizacion { get; set; }
}
