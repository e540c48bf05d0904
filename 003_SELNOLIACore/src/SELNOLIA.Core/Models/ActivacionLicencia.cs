namespace SELNOLIA.Core.Models;

/// <summary>
/// ActivacionLicencia representa los datos de la licencia, actividad o registro del sistema.
/// Mantiene la identidad, fechas y estado para apoyar la operación diaria.
/// </summary>
public class ActivacionLicencia
{
    /// <summary>
    /// ActivacionLicenciaId guarda el identificador interno del registro.
    /// Este dato sirve para ubicar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long ActivacionLicenciaId { get; set; }

    /// <summary>
    /// LicenciaId guarda el identificador interno del registro.
    /// Este dato sirve para ubicar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long LicenciaId { get; set; }

    /// <summary>
    /// HardwareId guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string HardwareId { get; set; } = string.Empty;

    /// <summary>
    /// Equipo guarda el nombre del equipo donde se activó la licencia.
    /// </summary>
    public string Equipo { get; set; } = string.Empty;

    /// <summary>
    /// IP guarda la dirección IP del equipo donde se activó la licencia.
    /// </summary>
    public string IP { get; set; } = string.Empty;

    /// <summary>
    /// FechaActivacion guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaActivacion { get; set; }

    /// <summary>
    /// Constructor de la clase para inicializar sus definiciones predeterminadas.
    /// </summary>
    public ActivacionLicencia()
    {
    }
}
