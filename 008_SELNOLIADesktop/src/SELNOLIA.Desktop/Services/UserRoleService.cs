/*
 * Reads active users and the list of active roles marked as assigned or not for a user, and
 * replaces a user's whole role set inside one SQL transaction. The replacement checks the caller's
 * authorization, locks and validates the user and roles, deletes and reinserts the links, verifies
 * the admin constraint and writes an audit record before committing.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class UserRoleService
{
    /// <summary>
    /// This delegate comes from DatabaseService.BindConnection and is invoked on every read of
    /// _connectionString.
    /// </summary>
    private readonly Func<string> _connection;

    private string _connectionString { get { return _connection(); } }

    public UserRoleService(string? connectionString = null)
    {
        _connection = DatabaseService.BindConnection(connectionString);
    }

    /// <summary>
    /// Only active users are returned, sorted by name. A null EmpresaId stays null, while a null
    /// Correo becomes an empty string.
    /// </summary>
    public List<UserModel> ObtenerUsuarios()
    {
        var lista = new List<UserModel>();

        using var conexion = new SqlConnection(_connectionString);
        conexion.Open();

        var sql = @"
            SELECT UsuarioId, EmpresaId, Nombre, UsuarioLogin, Correo, Activo, FechaCreacion
            FROM Usuarios
            WHERE Activo = 1
            ORDER BY Nombre;
        ";

        using var comando = new SqlCommand(sql, conexion);

        using var reader = comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(new UserModel
            {
                UsuarioId = reader.GetInt32(0),
                EmpresaId = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                Nombre = reader.GetString(2),
                UsuarioLogin = reader.GetString(3),
                Correo = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Activo = reader.GetBoolean(5),
                FechaCreacion = reader.GetDateTime(6)
            });
        }

        return lista;
    }

    /// <summary>
    /// Returns every active role, not just the assigned ones. The LEFT JOIN sets Asignado to true
    /// when a link row exists for this user. UsuarioRolId is always 0 and UsuarioId just echoes the
    /// parameter, so neither is read from the link table.
    /// </summary>
    public List<UserRoleModel> ObtenerRolesPorUsuario(int usuarioId)
    {
        var lista = new List<UserRoleModel>();

        using var conexion = new SqlConnection(_connectionString);
        conexion.Open();

        var sql = @"
            SELECT
                0 AS UsuarioRolId,
                @UsuarioId AS UsuarioId,
                r.RolId,
                r.Nombre,
                CASE
                    WHEN ur.UsuarioId IS NULL THEN CAST(0 AS BIT)
                    ELSE CAST(1 AS BIT)
                END AS Asignado
            FROM Roles r
            LEFT JOIN UsuarioRoles ur
                ON r.RolId = ur.RolId
               AND ur.UsuarioId = @UsuarioId
            WHERE r.Activo = 1
            ORDER BY r.Nombre;
        ";

        using var comando = new SqlCommand(sql, conexion);
        comando.Parameters.AddWithValue("@UsuarioId", usuarioId);

        using var reader = comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(new UserRoleModel
            {
                UsuarioRolId = reader.GetInt32(0),
                UsuarioId = reader.GetInt32(1),
                RolId = reader.GetInt32(2),
                Rol = reader.GetString(3),
                Asignado = reader.GetBoolean(4)
            });
        }

        return lista;
    }

    public bool GuardarRolesUsuario(int usuarioId, List<UserRoleModel> roles)
    {
        using var conexion = new SqlConnection(_connectionString);
        conexion.Open();

        using var tx = conexion.BeginTransaction();
        // Runs before the try, so an exception thrown here reaches the caller instead of producing
        // a false return.
        SecurityAuthorization.RequireAdministrator(conexion, tx);

        try
        {
            // UPDLOCK with HOLDLOCK keeps the user row locked until the transaction ends. The
            // count must be exactly 1, meaning the user exists and is active.
            using (var usuario = new SqlCommand("SELECT COUNT(*) FROM Usuarios WITH (UPDLOCK,HOLDLOCK) WHERE UsuarioId=@Id AND Activo=1", conexion, tx))
            {
                usuario.Parameters.AddWithValue("@Id", usuarioId);
                if (Convert.ToInt32(usuario.ExecuteScalar()) != 1)
                    throw new InvalidOperationException("La cuenta no existe o esta inactiva.");
            }

            // Every role marked as assigned is checked before anything is deleted, so an invalid
            // role leaves the existing links untouched.
            foreach (var rol in roles.Where(r => r.Asignado))
            {
                using var existeRol = new SqlCommand("SELECT COUNT(*) FROM Roles WITH (HOLDLOCK) WHERE RolId=@Id AND Activo=1", conexion, tx);
                existeRol.Parameters.AddWithValue("@Id", rol.RolId);
                if (Convert.ToInt32(existeRol.ExecuteScalar()) != 1)
                    throw new InvalidOperationException("El rol no existe o esta inactivo.");
            }

            // The set is replaced wholesale. Roles not marked as assigned are simply not
            // reinserted, and a list with none assigned leaves the user with no roles.
            using var deleteCmd = new SqlCommand(
                "DELETE FROM UsuarioRoles WHERE UsuarioId = @UsuarioId;",
                conexion, tx);

            deleteCmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
            deleteCmd.ExecuteNonQuery();

            foreach (var item in roles.Where(r => r.Asignado))
            {
                using var insertCmd = new SqlCommand(@"
                    INSERT INTO UsuarioRoles (UsuarioId, RolId)
                    VALUES (@UsuarioId, @RolId);
                ", conexion, tx);

                insertCmd.Parameters.AddWithValue("@UsuarioId", usuarioId);
                insertCmd.Parameters.AddWithValue("@RolId", item.RolId);
                insertCmd.ExecuteNonQuery();
            }

            // Runs after the inserts, inside the same transaction, so it sees the new role set.
            // Any exception it throws rolls back the delete and the inserts.
            SecurityAuthorization.RequireActiveAdministratorRemains(conexion, tx);
            // The audit record shares the transaction and commits only with the change. Its detail
            // lists the assigned role ids, for example "Roles asignados: 1,3".
            SecurityAuthorization.RecordChange(conexion, tx, "UsuarioRoles", "Actualizar", usuarioId.ToString(), "Roles asignados: " + string.Join(",", roles.Where(r => r.Asignado).Select(r => r.RolId)));
            tx.Commit();
            return true;
        }
        catch
        {
            // Every failure inside the try rolls back and returns false without passing on the
            // exception or its message.
            tx.Rollback();
            return false;
        }
    }
}
