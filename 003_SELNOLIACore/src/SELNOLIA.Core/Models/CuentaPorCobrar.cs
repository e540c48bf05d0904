namespace SELNOLIA.Core.Models;

/// <summary>
/// CuentaPorCobrar representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class CuentaPorCobrar
{
    /// <summary>
    /// CuentaCobrarId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long CuentaCobrarId { get; set; }

    /// <summary>
    /// ClienteId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int ClienteId { get; set; }

    /// <summary>
    /// VentaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long? VentaId { get; set; }

    /// <summary>
    /// Estado conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Estado { get; set; } = string.Empty;

    /// <summary>
    /// MontoOriginal conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public decimal MontoOriginal { get; set; }

    /// <summary>
    /// MontoPendiente conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public decimal MontoPendiente { get; set; }

    /// <summary>
    /// FechaVencimiento guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaVencimiento { get; set; }
}
