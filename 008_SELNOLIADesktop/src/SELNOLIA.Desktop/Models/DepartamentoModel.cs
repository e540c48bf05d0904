/*
 * Holds a department record with a readable text form.
 */
namespace SELNOLIA.Desktop.Models;

public class DepartamentoModel
{
    public int DepartamentoId { get; set; }

    public string Nombre { get; set; } = "";

    public bool Activo { get; set; }

    /// <summary>
    /// Falls back to the id when Nombre is blank: id 7 gives "Departamento #7".
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Nombre))
        {
            return Nombre;
        }

        return $"Departamento #{DepartamentoId}";
    }
}
