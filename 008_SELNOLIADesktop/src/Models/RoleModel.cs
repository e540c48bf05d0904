/*
 * A role record whose display text is its Nombre; when Nombre is blank it falls back to the type's
 * name.
 */
namespace SELNOLIA.Desktop.Models;

public class RoleModel
{
    public int RolId { get; set; }
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Nombre))
            return Nombre;

        return base.ToString() ?? string.Empty;
    }
}
