namespace SELNOLIA.Core.Models;

/// <summary>
/// Pago representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class Pago
{
    /// <summary>
    /// PagoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long PagoId { get; set; }

    /// <summary>
    /// MetodoPagoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int MetodoPagoId { get; set; }

    /// <summary>
    /// VentaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long? VentaId { get; set; }

    /// <summary>
    /// CompraId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long? CompraId { get; set; }

    /// <summary>
    /// Monto representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal Monto { get; set; }

    /// <summary>
    /// Fecha conserva la fecha relacionada con esta funcionalidad.
    /// Se usa para ordenar, filtrar por periodos o presentar una cronología.
    /// </summary>
    public DateTime Fecha { get; set; }

    /// <summary>
    /// Referencia guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string Referencia { get; set; } = string.Empty;
}
