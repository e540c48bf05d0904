namespace SELNOLIA.Core.Models;

/// <summary>
/// ComisionVenta representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class ComisionVenta
{
    /// <summary>
    /// ComisionVentaId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public long ComisionVentaId { get; set; }
    public long VentaId { get; set; }
    public long? PreventaId { get; set; }
    public int VendedorUsuarioId { get; set; }
    public int? VendedorEmpleadoId { get; set; }
    /// <summary>
    /// PorcentajeComision conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public decimal PorcentajeComision { get; set; }
    /// <summary>
    /// BaseComision representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal BaseComision { get; set; }
    /// <summary>
    /// MontoComision representa el valor monetario registrado en la operación. Se usa en los cálculos, validaciones y documentos de la aplicación.
    /// </summary>
    public decimal MontoComision { get; set; }
    /// <summary>
    /// Estado conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public string Estado { get; set; } = "Pendiente";
    /// <summary>
    /// FechaGeneracion guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaGeneracion { get; set; }
    /// <summary>
    /// FechaPago guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime? FechaPago { get; set; }
    public int CreadoPorUsuarioId { get; set; }
    /// <summary>
    /// Observaciones guarda la nota ingresada por el usuario para dar contexto a la operación. Se usa para facilitar el seguimiento y la trazabilidad de lo realizado.
    /// </summary>
    public string Observaciones { get; set; } = string.Empty;
}
