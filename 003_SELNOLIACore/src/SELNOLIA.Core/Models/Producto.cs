namespace SELNOLIA.Core.Models;

/// <summary>
/// Producto representa la entidad o registro administrado por la aplicación (tabla Productos).
/// </summary>
public class Producto
{
    public int ProductoId { get; set; }

    public string Codigo { get; set; } = string.Empty;
}
