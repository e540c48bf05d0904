namespace SELNOLIA.Core.Models;

/// <summary>
/// Usuario representa la entidad o registro administrado por la aplicación (tabla Usuarios).
/// </summary>
public class Usuario
{
    public int UsuarioId { get; set; }

    public string UsuarioLogin { get; set; } = string.Empty;
}
