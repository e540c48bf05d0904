/*
 * Holds a user account with login, lockout and access fields. Its display text picks Nombre first,
 * then UsuarioLogin, then a label built from the id.
 */
namespace SELNOLIA.Desktop.Models;

public class UserModel
{
    public int UsuarioId { get; set; }
    public int? EmpresaId { get; set; }
    public string? Correo { get; set; }
    public string UsuarioLogin { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool Activo { get; set; }
    public int IntentosFallidos { get; set; }
    public DateTime? BloqueadoHasta { get; set; }
    public DateTime FechaCreacion { get; set; }
    public bool RequiereCambioPassword { get; set; }
    public bool EsCuentaMaestra { get; set; }
    public string? Telefono { get; set; }
    public DateTime? UltimoAcceso { get; set; }

    /// <summary>
    /// Blank or whitespace-only values are skipped. For example, Nombre " " and an empty
    /// UsuarioLogin with UsuarioId 7 give "Usuario #7".
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Nombre))
            return Nombre;

        if (!string.IsNullOrWhiteSpace(UsuarioLogin))
            return UsuarioLogin;

        return $"Usuario #{UsuarioId}";
    }

    public string Nombre { get; set; } = "";
}
