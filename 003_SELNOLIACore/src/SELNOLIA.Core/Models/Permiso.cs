namespace SELNOLIA.Core.Models;

/// <summary>
/// Permiso representa la entidad o registro administrado por la aplicación (tabla Permisos).
/// </summary>
public class Permiso
{
    public int PermisoId { get; set; }
}
