namespace SELNOLIA.Core.Models;

/// <summary>
/// Licencia representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class Licencia
{
    /// <summary>
    /// LicenciaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int LicenciaId { get; set; }

    /// <summary>
    /// Serial guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string Serial { get; set; } = string.Empty;

    /// <summary>
    /// TipoLicencia guarda el tipo de licencia asignado.
    /// </summary>
    public string TipoLicencia { get; set; } = string.Empty;

    /// <summary>
    /// HardwareId guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string HardwareId { get; set; } = string.Empty;

    /// <summary>
    /// FechaActivacion guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaActivacion { get; set; }

    /// <summary>
    /// FechaExpiracion guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaExpiracion { get; set; }

    /// <summary>
    /// Activa conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool Activa { get; set; }

    /// <summary>
    /// Consumida conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool Consumida { get; set; }
}
