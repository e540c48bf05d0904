namespace SELNOLIA.Core.Models;

/// <summary>
/// Rol representa la entidad o registro administrado por la aplicación (tabla Roles).
/// </summary>
public class Rol
{
    public int RolId { get; set; }
}
