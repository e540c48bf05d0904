/*
 * Data rows for the desktop administration screens: companies, branches, users, roles,
 * permissions, role-permission and user-role links, audit entries, alerts and SMTP settings.
 * Several types extend a core or sibling model to add one column or alias, and one adds nothing.
 * The classes hold values only; the SMTP model's EstaConfigurado is the one check here.
 */
namespace SELNOLIA.Desktop.Models;

// La empresa es la entidad Empresa de SELNOLIA.Core; la tabla Empresas agrega Activo.
public class CompanyModel : SELNOLIA.Core.Entities.Empresa
{
    public bool Activa { get; set; }
}

/// <summary>
/// Branch row with its id, name and active flag.
/// </summary>
public class BranchModel
{
    public int SucursalId { get; set; }
    public string Nombre { get; set; } = "";
    public bool Activo { get; set; }
}

/// <summary>
/// Adds nothing to UserModel; it gives the users grid its own type.
/// </summary>
public class UsuarioGridModel : UserModel
{
}

public class RolGridModel : RoleModel
{
    /// <summary>
    /// Id reads and writes RolId, so both names refer to one value and setting either changes the
    /// other.
    /// </summary>
    public int Id { get => RolId; set => RolId = value; }
}

public class PermissionModel
{
    public int PermisoId { get; set; }
    public string Modulo { get; set; } = "";
    public string Accion { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public bool Activo { get; set; }
}

/// <summary>
/// Asignado marks whether this permission is linked to the role. Modulo, Accion and Descripcion
/// describe the permission alongside the link.
/// </summary>
public class RolePermissionModel
{
    public int RolPermisoId { get; set; }
    public int RolId { get; set; }
    public int PermisoId { get; set; }
    public string Modulo { get; set; } = "";
    public string Accion { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public bool Asignado { get; set; }
}

/// <summary>
/// Asignado marks whether the role is linked to the user; Rol carries the role's name.
/// </summary>
public class UserRoleModel
{
    public int UsuarioRolId { get; set; }
    public int UsuarioId { get; set; }
    public int RolId { get; set; }
    public string Rol { get; set; } = "";
    public bool Asignado { get; set; }
}

/// <summary>
/// AuditoriaId is a long, and Usuario carries the user's name beside UsuarioId.
/// </summary>
public class AuditoriaModel
{
    public long AuditoriaId { get; set; }
    public int UsuarioId { get; set; }
    public string Usuario { get; set; } = "";
    public string Modulo { get; set; } = "";
    public string Accion { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string RegistroAfectado { get; set; } = "";
    public string Equipo { get; set; } = "";
    public DateTime Fecha { get; set; }
}

/// <summary>
/// Same audit row plus the IP column shown in the grid.
/// </summary>
public class AuditoriaGridModel : AuditoriaModel
{
    public string IP { get; set; } = "";
}

/// <summary>
/// Nivel is free text and Leida marks whether the alert has been read.
/// </summary>
public class AlertaGridModel
{
    public long AlertaId { get; set; }
    public string TipoAlerta { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string Nivel { get; set; } = "";
    public DateTime FechaCreacion { get; set; }
    public bool Leida { get; set; }
}

// Misma fila de Alertas, mostrada en el resumen ejecutivo del dashboard.
public class DashboardExecutiveAlertModel : AlertaGridModel
{
}

public class SmtpConfigurationModel
{
    public string Servidor { get; set; } = "";
    /// <summary>
    /// Puerto must be greater than zero for EstaConfigurado, so the default 0 counts as
    /// unconfigured; for example, port 587 with a whitespace-only Password is also unconfigured.
    /// </summary>
    public int Puerto { get; set; }
    public string Usuario { get; set; } = "";
    public string Password { get; set; } = "";

    // Servidor, puerto, usuario y contraseña son obligatorios para enviar correo.
    public bool EstaConfigurado =>
        !string.IsNullOrWhiteSpace(Servidor) &&
        Puerto > 0 &&
        !string.IsNullOrWhiteSpace(Usuario) &&
        !string.IsNullOrWhiteSpace(Password);
}
