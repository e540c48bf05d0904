namespace SELNOLIA.Core.Models;

/// <summary>
/// Caja representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class Caja
{
    /// <summary>
    /// CajaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long CajaId { get; set; }

    /// <summary>
    /// SucursalId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int SucursalId { get; set; }

    /// <summary>
    /// UsuarioId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int UsuarioId { get; set; }

    /// <summary>
    /// FechaApertura guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaApertura { get; set; }

    /// <summary>
    /// FechaCierre guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime? FechaCierre { get; set; }

    /// <summary>
    /// MontoInicial guarda un valor monetario. Se usa en cálculos, validaciones y relaciones con documentos del sistema.
    /// </summary>
    public decimal MontoInicial { get; set; }

    /// <summary>
    /// MontoFinal guarda un valor monetario. Se usa en cálculos, validaciones y relaciones con documentos del sistema.
    /// </summary>
    public decimal? MontoFinal { get; set; }

    /// <summary>
    /// Estado conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
}
