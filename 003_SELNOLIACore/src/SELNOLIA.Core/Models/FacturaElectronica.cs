namespace SELNOLIA.Core.Models;

/// <summary>
/// FacturaElectronica representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class FacturaElectronica
{
    /// <summary>
    /// FacturaElectronicaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long FacturaElectronicaId { get; set; }

    /// <summary>
    /// VentaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long VentaId { get; set; }

    /// <summary>
    /// TipoNCFId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int TipoNCFId { get; set; }

    /// <summary>
    /// ECF guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string ECF { get; set; } = string.Empty;

    /// <summary>
    /// TrackId guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string TrackId { get; set; } = string.Empty;

    /// <summary>
    /// EstadoDGII conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string EstadoDGII { get; set; } = string.Empty;

    /// <summary>
    /// FechaEmision guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaEmision { get; set; }

    /// <summary>
    /// XMLGenerado guarda la ruta o contenido relacionado con el documento. Permite consultar o regenerar el soporte guardado en el sistema.
    /// </summary>
    public string XMLGenerado { get; set; } = string.Empty;

    /// <summary>
    /// XMLRespuesta guarda la ruta o contenido relacionado con el documento. Permite consultar o regenerar el soporte guardado en el sistema.
    /// </summary>
    public string XMLRespuesta { get; set; } = string.Empty;
}
