namespace SELNOLIA.Core.Models;

/// <summary>
/// CertificadoDigital representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class CertificadoDigital
{
    /// <summary>
    /// CertificadoDigitalId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int CertificadoDigitalId { get; set; }

    /// <summary>
    /// EmpresaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int EmpresaId { get; set; }

    /// <summary>
    /// NombreCertificado guarda el nombre para mostrarlo en pantalla o reportes. Facilita identificar el registro sin depender de su identificador interno.
    /// </summary>
    public string NombreCertificado { get; set; } = string.Empty;

    /// <summary>
    /// RutaArchivo guarda una ruta de archivo utilizada por el sistema. Permite cargar, mostrar o guardar soportes, reportes y documentos relacionados.
    /// </summary>
    public string RutaArchivo { get; set; } = string.Empty;

    /// <summary>
    /// PasswordProtegido guarda la clave protegida utilizada por la funcionalidad. Se conserva cifrado o enmascarado para no exponer información sensible.
    /// </summary>
    public string PasswordProtegido { get; set; } = string.Empty;

    /// <summary>
    /// FechaVencimiento guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaVencimiento { get; set; }

    /// <summary>
    /// Activo conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool Activo { get; set; }
}
