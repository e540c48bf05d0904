namespace SELNOLIA.Core.Models;

/// <summary>
/// Conciliacion representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class Conciliacion
{
    /// <summary>
    /// ConciliacionId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long ConciliacionId { get; set; }

    /// <summary>
    /// BancoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int BancoId { get; set; }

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
    /// MontoSistema representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal MontoSistema { get; set; }

    /// <summary>
    /// MontoBanco representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal MontoBanco { get; set; }

    /// <summary>
    /// Diferencia resume la diferencia calculada a partir de los datos cargados. Se usa para mostrar totales y validar el resultado.
    /// </summary>
    public decimal Diferencia => MontoSistema - MontoBanco;
}
