namespace SELNOLIA.Core.Models;

/// <summary>
/// NominaDetalle representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class NominaDetalle
{
    /// <summary>
    /// NominaDetalleId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long NominaDetalleId { get; set; }

    /// <summary>
    /// NominaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long NominaId { get; set; }

    /// <summary>
    /// EmpleadoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int EmpleadoId { get; set; }

    /// <summary>
    /// Salario representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal Salario { get; set; }

    /// <summary>
    /// Deducciones representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal Deducciones { get; set; }

    /// <summary>
    /// Bonificaciones representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal Bonificaciones { get; set; }

    /// <summary>
    /// HorasExtras conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public decimal HorasExtras { get; set; }

    /// <summary>
    /// Neto representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal Neto { get; set; }
}
