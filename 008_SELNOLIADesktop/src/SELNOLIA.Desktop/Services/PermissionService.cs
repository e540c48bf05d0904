/*
 * Reads and changes the Permisos catalogue and answers access questions for a user. Listing runs
 * on a plain connection. Creating or toggling a permission runs inside one transaction that checks
 * for an administrator, applies the change, writes an audit record and then commits. The access
 * checks count rows joined across user roles, roles, role permissions and permissions. Only active
 * roles and permissions count, and only for users who are active and have no pending password
 * change.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class PermissionService : IMenuAccessReader
    {
        private readonly Func<string> _connection;
        /// <summary>
        /// The delegate is invoked on every read, so each method uses the connection string current
        /// at the moment it opens a connection.
        /// </summary>
        private string _connectionString => _connection();

        public PermissionService(string? connectionString = null)
        {
            _connection = DatabaseService.BindConnection(connectionString);
        }

        public List<PermissionModel> ObtenerPermisos(string filtro = "")
        {
            List<PermissionModel> permisos = new();

            using SqlConnection connection =
                new(_connectionString);

            connection.Open();

            string query = @"
            SELECT PermisoId, Modulo, Accion, Descripcion, Activo
            FROM Permisos
            WHERE Modulo LIKE @Filtro
               OR Accion LIKE @Filtro
               OR Descripcion LIKE @Filtro
            ORDER BY Modulo, Accion;
        ";

            using SqlCommand command = new(query,
                connection);

            // The filter is wrapped in % on both sides. An empty filter becomes "%%", which
            // matches every row with a non-null Modulo, Accion or Descripcion.
            command.Parameters.AddWithValue(
                "@Filtro",
                "%" + filtro + "%");

            using SqlDataReader reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // A NULL description comes back as an empty string, while Modulo and Accion are
                // read without a null check.
                permisos.Add(new PermissionModel
                {
                    PermisoId = reader.GetInt32(0),
                    Modulo = reader.GetString(1),
                    Accion = reader.GetString(2),
                    Descripcion = reader.IsDBNull(3)
                        ? ""
                        : reader.GetString(3),
                    Activo = reader.GetBoolean(4)
                });
            }

            return permisos;
        }

        public bool CrearPermiso(
            string modulo,
            string accion,
            string descripcion)
        {
            using SqlConnection connection = new(_connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            // The administrator check uses the same connection and transaction and runs before the
            // insert. If anything throws before Commit, disposing the uncommitted transaction
            // rolls it back.
            SecurityAuthorization.RequireAdministrator(connection, transaction);

            string query = @"
            INSERT INTO Permisos (Modulo, Accion, Descripcion, Activo)
            VALUES (@Modulo, @Accion, @Descripcion, 1);
        ";

            using SqlCommand command =
                new SqlCommand(query, connection, transaction);

            command.Parameters.AddWithValue(
                "@Modulo",
                modulo);

            command.Parameters.AddWithValue(
                "@Accion",
                accion);

            command.Parameters.AddWithValue(
                "@Descripcion",
                descripcion);

            bool result =
                command.ExecuteNonQuery() > 0;

            // The audit entry is written inside the same transaction, so it is committed together
            // with the new permission or not at all.
            if (result)
            {
                SecurityAuthorization.RecordChange(
                    connection,
                    transaction,
                    "Permisos",
                    "Crear",
                    modulo + "/" + accion,
                    "Permiso creado: " + modulo + "/" + accion);
            }
            transaction.Commit();
            return result;
        }

        public bool CambiarEstado(
            int permisoId,
            bool activo)
        {
            using SqlConnection connection =
                new(
                    _connectionString);

            connection.Open();
            using var transaction = connection.BeginTransaction();
            SecurityAuthorization.RequireAdministrator(connection, transaction);

            string query = "UPDATE Permisos SET Activo = @Activo WHERE PermisoId = @PermisoId;";

            using SqlCommand command =
                new(
                    query,
                    connection,
                    transaction);

            command.Parameters.AddWithValue(
                "@Activo",
                activo);

            command.Parameters.AddWithValue(
                "@PermisoId",
                permisoId);

            bool result =
                command.ExecuteNonQuery() > 0;
            // Runs after the update and before Commit, so it evaluates the database as it would
            // stand with the new state.
            SecurityAuthorization.RequireActiveAdministratorRemains(connection, transaction);
            if (result)
            {
                SecurityAuthorization.RecordChange(
                    connection,
                    transaction,
                    "Permisos",
                    activo ? "Activar" : "Desactivar",
                    permisoId.ToString(),
                    "Estado de permiso actualizado.");
            }
            transaction.Commit();
            return result;
        }

        /// <summary>
        /// Module access means any active permission on the module or on '*', whatever its action.
        /// </summary>
        public bool TieneAccesoModulo(int usuarioId, string modulo)
            => TienePermiso(usuarioId, modulo);

        public bool EsAdministradorSistema(int usuarioId)
        {
            // Ids of zero or below return false without touching the database.
            if (usuarioId <= 0) return false;
            using SqlConnection connection = new(_connectionString);
            connection.Open();
            // The LEFT JOINs keep a role row even when the role has no permissions. A user holding
            // an active role named ADMINISTRADOR, compared trimmed and upper-cased, therefore
            // qualifies on the name alone. Otherwise an active '*'/'*' permission is required.
            const string query = @"SELECT COUNT(*)
FROM UsuarioRoles ur
INNER JOIN Roles r
    ON r.RolId = ur.RolId
   AND r.Activo = 1
LEFT JOIN RolPermisos rp ON rp.RolId = ur.RolId
LEFT JOIN Permisos p
    ON p.PermisoId = rp.PermisoId
   AND p.Activo = 1
WHERE ur.UsuarioId = @UsuarioId
  AND EXISTS (SELECT 1 FROM Usuarios actor WHERE actor.UsuarioId = ur.UsuarioId AND actor.Activo = 1 AND ISNULL(actor.RequiereCambioPassword, 0) = 0)
  AND
  (
      UPPER(LTRIM(RTRIM(r.Nombre))) = 'ADMINISTRADOR'
      OR (p.Modulo = '*' AND p.Accion = '*')
  );";
            using SqlCommand command = new(query, connection);
            command.Parameters.AddWithValue("@UsuarioId", usuarioId);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        public bool TienePermiso(int usuarioId, string modulo, params string[] accionesPermitidas)
        {
            if (usuarioId <= 0 || string.IsNullOrWhiteSpace(modulo)) return false;
            using SqlConnection connection = new(_connectionString);
            connection.Open();
            // Each requested action gets its own numbered parameter. For example, ("Ver",
            // "Editar") produces p.Accion IN (@Accion0,@Accion1), and the '*' and 'Administrar'
            // actions satisfy any request. With no actions given, any active permission on the
            // module passes.
            string accionesSql = accionesPermitidas.Length == 0
                ? string.Empty
                : "AND (p.Accion = '*' OR p.Accion = 'Administrar' OR p.Accion IN (" + string.Join(",", accionesPermitidas.Select((_, index) => $"@Accion{index}")) + "))";
            string query = @"SELECT COUNT(*)
FROM UsuarioRoles ur
INNER JOIN Roles r
    ON r.RolId = ur.RolId
   AND r.Activo = 1
INNER JOIN RolPermisos rp ON rp.RolId = ur.RolId
INNER JOIN Permisos p
    ON p.PermisoId = rp.PermisoId
   AND p.Activo = 1
WHERE ur.UsuarioId = @UsuarioId
  AND EXISTS (SELECT 1 FROM Usuarios actor WHERE actor.UsuarioId = ur.UsuarioId AND actor.Activo = 1 AND ISNULL(actor.RequiereCambioPassword, 0) = 0)
  AND (p.Modulo = @Modulo OR p.Modulo = '*')
  " + accionesSql + ";";
            using SqlCommand command = new(query, connection);
            command.Parameters.AddWithValue("@UsuarioId", usuarioId);
            command.Parameters.AddWithValue("@Modulo", modulo);
            // Parameter names must use the same index as the placeholders built above.
            for (int i = 0; i < accionesPermitidas.Length; i++) command.Parameters.AddWithValue($"@Accion{i}", accionesPermitidas[i]);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }
    }
}
