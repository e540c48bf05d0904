namespace SELNOLIA.Core.Models;

/// <summary>
/// NotaCredito representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class NotaCredito
{
    /// <summary>
    /// NotaCreditoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long NotaCreditoId { get; set; }

    /// <summary>
    /// FacturaElectronicaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long FacturaElectronicaId { get; set; }

    /// <summary>
    /// ECFNotaCredito guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string ECFNotaCredito { get; set; } = string.Empty;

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
    /// Motivo conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Motivo { get; set; } = string.Empty;
}
