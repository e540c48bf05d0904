namespace SELNOLIA.Core.Models;

/// <summary>
/// NotificacionUsuario representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class NotificacionUsuario
{
    /// <summary>
    /// NotificacionUsuarioId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long NotificacionUsuarioId { get; set; }

    /// <summary>
    /// AlertaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long AlertaId { get; set; }

    /// <summary>
    /// UsuarioId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int UsuarioId { get; set; }

    /// <summary>
    /// Leida conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool Leida { get; set; }

    /// <summary>
    /// FechaLectura guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime? FechaLectura { get; set; }
}
