/*
 * Runs a fixed sequence of SQL checks plus a file check and returns the findings as
 * SecurityDiagnosticModel rows. Each check adds a row only when it finds a problem, so if the list
 * is empty at the end, a single OK row is returned. All SQL checks share one connection, and any
 * exception stops the remaining checks. The exception adds a critical SQL Server row and keeps any
 * findings already gathered.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class SecurityDiagnosticService
{
    /// <summary>
    /// Used only to get the connection string; each run opens and disposes its own connection.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    public List<SecurityDiagnosticModel> EjecutarDiagnostico()
    {
        var resultado = new List<SecurityDiagnosticModel>();

        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // The checks run in this order, so if one throws, the later ones, including the file
            // check, are skipped.
            RevisarUsuariosSinRol(connection, resultado);
            RevisarRolesSinPermisos(connection, resultado);
            RevisarUsuariosBloqueados(connection, resultado);
            RevisarUsuariosInactivos(connection, resultado);
            RevisarPermisosAdministrador(connection, resultado);
            RevisarAuditoriaReciente(connection, resultado);
            RevisarIntegridadArchivos(resultado);
        }
        catch (Exception ex)
        {
            // Every exception, including one from the file check, is reported under the SQL Server
            // area.
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "SQL Server",
                Estado = "ERROR",
                Detalle = ex.Message,
                Recomendacion = "Revise la conexión a SQL Server antes de ejecutar el diagnóstico de seguridad.",
                Critico = true
            });
        }

        // An error row or any finding makes the list non-empty, so OK appears only when every
        // check ran and found nothing.
        if (resultado.Count == 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Seguridad",
                Estado = "OK",
                Detalle = "No se encontraron problemas críticos de seguridad.",
                Recomendacion = "Mantenga respaldos frecuentes y revise la auditoría periódicamente.",
                Critico = false
            });
        }

        return resultado;
    }

    private static void RevisarUsuariosSinRol(
        SqlConnection connection,
        List<SecurityDiagnosticModel> resultado)
    {
        // A user linked only to inactive roles counts as having no role.
        var comando = new SqlCommand(
            @"
            SELECT COUNT(*)
            FROM Usuarios u
            WHERE u.Activo = 1
              AND NOT EXISTS
              (
                  SELECT 1
                  FROM UsuarioRoles ur
                  INNER JOIN Roles r ON r.RolId = ur.RolId
                  WHERE ur.UsuarioId = u.UsuarioId
                    AND r.Activo = 1
              );",
            connection);

        var total = Convert.ToInt32(comando.ExecuteScalar());

        if (total > 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Usuarios",
                Estado = "ERROR",
                Detalle = $"{total} usuario(s) activo(s) no tienen rol asignado.",
                Recomendacion = "Asigne un rol activo a cada usuario desde Seguridad > Usuario Roles.",
                Critico = true
            });
        }
    }

    private static void RevisarRolesSinPermisos(
        SqlConnection connection,
        List<SecurityDiagnosticModel> resultado)
    {
        // Counts active roles with no RolPermisos row marked Permitido. The join only needs the
        // permission row to exist, not to be active.
        var comando = new SqlCommand(
            @"
            SELECT COUNT(*)
            FROM Roles r
            WHERE r.Activo = 1
              AND NOT EXISTS
              (
                  SELECT 1
                  FROM RolPermisos rp
                  INNER JOIN Permisos p ON p.PermisoId = rp.PermisoId
                  WHERE rp.RolId = r.RolId
                    AND rp.Permitido = 1
              );",
            connection);

        var total = Convert.ToInt32(comando.ExecuteScalar());

        if (total > 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Roles",
                Estado = "ADVERTENCIA",
                Detalle = $"{total} rol(es) activo(s) no tienen permisos efectivos.",
                Recomendacion = "Revise Seguridad > Rol Permisos para evitar usuarios sin acceso operativo.",
                Critico = false
            });
        }
    }

    private static void RevisarUsuariosBloqueados(
        SqlConnection connection,
        List<SecurityDiagnosticModel> resultado)
    {
        // A lock counts only while BloqueadoHasta is later than the server's current time, so
        // expired locks are ignored.
        var comando = new SqlCommand(
            @"
            SELECT COUNT(*)
            FROM Usuarios
            WHERE BloqueadoHasta IS NOT NULL
              AND BloqueadoHasta > SYSDATETIME();",
            connection);

        var total = Convert.ToInt32(comando.ExecuteScalar());

        if (total > 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Accesos",
                Estado = "ADVERTENCIA",
                Detalle = $"{total} usuario(s) permanecen bloqueados por intentos fallidos.",
                Recomendacion = "Revise intentos de acceso fallidos y desbloquee solo si corresponde.",
                Critico = false
            });
        }
    }

    private static void RevisarUsuariosInactivos(
        SqlConnection connection,
        List<SecurityDiagnosticModel> resultado)
    {
        // A user created 31 days ago who has never logged in is counted. A user with any recorded
        // UltimoAcceso is not.
        var comando = new SqlCommand(
            @"
            SELECT COUNT(*)
            FROM Usuarios
            WHERE Activo = 1
              AND UltimoAcceso IS NULL
              AND FechaCreacion < DATEADD(DAY, -30, SYSDATETIME());",
            connection);

        var total = Convert.ToInt32(comando.ExecuteScalar());

        if (total > 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Usuarios",
                Estado = "ADVERTENCIA",
                Detalle = $"{total} usuario(s) activos no han iniciado sesión en más de 30 días desde su creación.",
                Recomendacion = "Revise si esas cuentas siguen siendo necesarias.",
                Critico = false
            });
        }
    }

    private static void RevisarPermisosAdministrador(
        SqlConnection connection,
        List<SecurityDiagnosticModel> resultado)
    {
        // Counts every permission, active or not, that no role named Administrador grants with
        // Permitido = 1. The name is compared as written, without the trimming and upper-casing
        // SecurityAuthorization applies.
        var comando = new SqlCommand(
            @"
            SELECT COUNT(*)
            FROM Permisos p
            WHERE NOT EXISTS
            (
                SELECT 1
                FROM Roles r
                INNER JOIN RolPermisos rp ON rp.RolId = r.RolId
                WHERE r.Nombre = 'Administrador'
                  AND rp.PermisoId = p.PermisoId
                  AND rp.Permitido = 1
            );",
            connection);

        var total = Convert.ToInt32(comando.ExecuteScalar());

        if (total > 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Permisos",
                Estado = "ERROR",
                Detalle = $"El rol Administrador no tiene {total} permiso(s) asignados.",
                Recomendacion = "Ejecute la verificación del sistema o reasigne permisos al rol Administrador.",
                Critico = true
            });
        }
    }

    private static void RevisarAuditoriaReciente(
        SqlConnection connection,
        List<SecurityDiagnosticModel> resultado)
    {
        // The window is the last seven days by server time, and only zero events gives a warning,
        // so a single event is enough to pass.
        var comando = new SqlCommand(
            @"
            SELECT COUNT(*)
            FROM AuditoriaEventos
            WHERE Fecha >= DATEADD(DAY, -7, SYSDATETIME());",
            connection);

        var total = Convert.ToInt32(comando.ExecuteScalar());

        if (total == 0)
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Auditoría",
                Estado = "ADVERTENCIA",
                Detalle = "No existen eventos de auditoría registrados en los últimos 7 días.",
                Recomendacion = "Confirme que las acciones críticas estén registrando auditoría correctamente.",
                Critico = false
            });
        }
    }

    private static void RevisarIntegridadArchivos(List<SecurityDiagnosticModel> resultado)
    {
        // Its result depends only on whether the listed assemblies exist beside the executable and
        // are non-empty.
        var seguridad = new SecurityHardeningService();

        if (!seguridad.ValidarIntegridad())
        {
            resultado.Add(new SecurityDiagnosticModel
            {
                Area = "Integridad",
                Estado = "ERROR",
                Detalle = "Faltan archivos críticos del sistema o alguno está vacío.",
                Recomendacion = "Reinstale SELNOLIA Enterprise desde un instalador confiable.",
                Critico = true
            });
        }
    }
}
