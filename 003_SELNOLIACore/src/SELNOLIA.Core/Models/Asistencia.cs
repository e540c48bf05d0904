namespace SELNOLIA.Core.Models;

/// <summary>
/// Asistencia representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class Asistencia
{
    /// <summary>
    /// AsistenciaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long AsistenciaId { get; set; }

    /// <summary>
    /// EmpleadoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int EmpleadoId { get; set; }

    /// <summary>
    /// Estado conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Estado { get; set; } = string.Empty;

    /// <summary>
    /// Fecha conserva la fecha relacionada con esta funcionalidad.
    /// Se usa para ordenar, filtrar por periodos o presentar una cronología.
    /// </summary>
    public DateTime Fecha { get; set; }

    /// <summary>
    /// HoraEntrada conserva la hora relacionada con esta funcionalidad.
    /// Se usa para mostrar turnos, control de asistencia y registro operativo del equipo de trabajo.
    /// </summary>
    public TimeSpan? HoraEntrada { get; set; }

    /// <summary>
    /// HoraSalida conserva la hora relacionada con esta funcionalidad.
    /// Se usa para mostrar turnos, control de asistencia y registro operativo del equipo de trabajo.
    /// </summary>
    public TimeSpan? HoraSalida { get; set; }
}
