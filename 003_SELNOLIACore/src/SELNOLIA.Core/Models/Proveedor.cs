namespace SELNOLIA.Core.Models;

/// <summary>
/// Proveedor representa la entidad o registro administrado por la aplicación (tabla Proveedores).
/// </summary>
public class Proveedor
{
    public int ProveedorId { get; set; }
}
