namespace SELNOLIA.Core.Models;

/// <summary>
/// ConfiguracionSistema representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class ConfiguracionSistema
{
    /// <summary>
    /// ConfiguracionId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int ConfiguracionId { get; set; }

    /// <summary>
    /// EmpresaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int EmpresaId { get; set; }

    /// <summary>
    /// Tema conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Tema { get; set; } = "Oscuro";

    /// <summary>
    /// Idioma conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Idioma { get; set; } = "es-DO";

    /// <summary>
    /// ZonaHoraria conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string ZonaHoraria { get; set; } = "America/Santo_Domingo";

    /// <summary>
    /// SMTPServidor conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string SMTPServidor { get; set; } = string.Empty;

    /// <summary>
    /// SMTPPuerto conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public int? SMTPPuerto { get; set; }

    /// <summary>
    /// SMTPUsuario conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string SMTPUsuario { get; set; } = string.Empty;

    /// <summary>
    /// SMTPPasswordProtegido conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string SMTPPasswordProtegido { get; set; } = string.Empty;

    /// <summary>
    /// ModalidadVenta conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string ModalidadVenta { get; set; } = "Directa";

    /// <summary>
    /// PreventaActiva conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool PreventaActiva { get; set; }

    /// <summary>
    /// MostrarVendedorEnFactura conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool MostrarVendedorEnFactura { get; set; }

    /// <summary>
    /// ReservarInventarioPreventa conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool ReservarInventarioPreventa { get; set; }

    /// <summary>
    /// MinutosVencimientoPreventa conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public int MinutosVencimientoPreventa { get; set; } = 120;

    /// <summary>
    /// FechaActualizacion guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaActualizacion { get; set; }
}
