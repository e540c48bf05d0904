namespace SELNOLIA.Core.Models;

/// <summary>
/// LoteProducto representa la entidad o registro administrado por la aplicación.
/// Define los datos mínimos que las consultas, pantallas y procesos utilizan al crear, leer o actualizar esta información.
/// Las propiedades se alinean con los campos persistidos en la base de datos.
/// </summary>
public class LoteProducto
{
    /// <summary>
    /// LoteProductoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int LoteProductoId { get; set; }

    /// <summary>
    /// ProductoId guarda el identificador interno del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public int ProductoId { get; set; }

    /// <summary>
    /// Cantidad guarda un valor numérico de la operación. Se usa en los cálculos, validaciones, inventario o documentos relacionados.
    /// </summary>
    public decimal Cantidad { get; set; }

    /// <summary>
    /// FechaIngreso guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime FechaIngreso { get; set; }

    /// <summary>
    /// FechaVencimiento guarda la fecha de la operación. Se usa para filtrar, ordenar y mantener en cada registro.
    /// </summary>
    public DateTime? FechaVencimiento { get; set; }

    /// <summary>
    /// NumeroLote guarda el identificador del registro. Se usa para localizar y relacionar la información correcta dentro del sistema.
    /// </summary>
    public string NumeroLote { get; set; } = string.Empty;

    /// <summary>
    /// CostoUnitario guarda un valor monetario. Se usa en cálculos, validaciones y relaciones con documentos del sistema.
    /// </summary>
    public decimal CostoUnitario { get; set; }

    /// <summary>
    /// Activo conserva el valor relacionado con esta funcionalidad.
    /// Se usa para mostrarlo, clasificarlo, buscarlo o decidir la secuencia del proceso cuando corresponde.
    /// </summary>
    public bool Activo { get; set; }
}
