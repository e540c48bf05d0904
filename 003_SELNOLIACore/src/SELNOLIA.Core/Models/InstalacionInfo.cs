namespace SELNOLIA.Core.Models;

/// <summary>
/// InstalacionInfo representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class InstalacionInfo
{
    /// <summary>
    /// Version conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Empresa conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Empresa { get; set; } = string.Empty;

    /// <summary>
    /// FechaInstalacion guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaInstalacion { get; set; }

    /// <summary>
    /// RutaInstalacion guarda una ruta de archivo utilizada por el sistema. Permite cargar, mostrar o guardar soportes, reportes y documentos relacionados.
    /// </summary>
    public string RutaInstalacion { get; set; } = string.Empty;

    /// <summary>
    /// SQLInstalado conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool SQLInstalado { get; set; }

    /// <summary>
    /// LicenciaActiva conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool LicenciaActiva { get; set; }
}
