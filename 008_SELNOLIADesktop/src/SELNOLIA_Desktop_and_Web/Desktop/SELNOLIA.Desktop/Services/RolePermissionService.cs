/*
 * Reads and writes role-to-permission assignments in the SQL Server tables Roles, Permisos and
 * RolPermisos. The two read methods each open their own connection and map rows by column position
 * into model objects. The two write methods each run inside one transaction. That transaction
 * first passes SecurityAuthorization.RequireAdministrator, then replaces a role's RolPermisos
 * rows, then checks that an active administrator still remains and records the change before
 * committing. GuardarPermisosRol saves a caller-edited permission list for one role.
 * PrepararRolesProfesionales creates or reactivates a fixed set of base roles and rebuilds their
 * assignments from built-in templates through AsegurarRol and AplicarPlantilla.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class RolePermissionService
    {
        /// <summary>
        /// Delegate that yields the connection string; it is invoked on every access of
        /// _connectionString, so each method opens its connection with whatever value the delegate
        /// returns at that moment.
        /// </summary>
        private readonly Func<string> _connection;
        private string _connectionString
        { get { return _connection(); } }

        /// <summary>
        /// A null connectionString is passed on to DatabaseService.BindConnection unchanged; what
        /// it then resolves to is decided there.
        /// </summary>
        public RolePermissionService(string connectionString = null)
        {
            _connection = DatabaseService.BindConnection(connectionString);
        }

        /// <summary>
        /// Returns only active roles, sorted by name, or an empty list when none are active. Each
        /// call opens and closes its own connection.
        /// </summary>
        public List<RoleModel> ObtenerRoles()
        {
            List<RoleModel> roles =
                new List<RoleModel>();

            using (SqlConnection conn =
                   new SqlConnection(_connectionString))
            {
                conn.Open();

                using (SqlCommand cmd =
                       new SqlCommand(@"
            SELECT
                RolId,
                Nombre,
                Descripcion,
                Activo
            FROM Roles
            WHERE Activo = 1
            ORDER BY Nombre;
        ", conn))
                using (SqlDataReader dr =
                       cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Fields are read by ordinal, so they must stay in the SELECT's column
                        // order. A NULL description becomes an empty string, and FechaCreacion is
                        // not read from the table: it is set to the local time at which the row is
                        // read.
                        roles.Add(
                            new RoleModel
                            {
                                RolId =
                                    dr.GetInt32(0),

                                Nombre =
                                    dr.GetString(1),

                                Descripcion =
                                    dr.IsDBNull(2)
                                        ? ""
                                        : dr.GetString(2),

                                Activo =
                                    dr.GetBoolean(3),

                                FechaCreacion =
                                    DateTime.Now
                            });
                    }

                    return roles;
                }
            }
        }

        /// <summary>
        /// Returns every active permission, each flagged with whether the given role holds it,
        /// ordered by module then action. A role id with no assignments, or one that does not
        /// exist, still yields the full list with Asignado false everywhere.
        /// </summary>
        public List<RolePermissionModel>
            ObtenerPermisosPorRol(int rolId)
        {
            List<RolePermissionModel> permisos =
                new List<RolePermissionModel>();

            using (SqlConnection conn =
                   new SqlConnection(_connectionString))
            {
                conn.Open();

                // The role filter sits in the LEFT JOIN's ON clause rather than in WHERE, so
                // permissions the role lacks still appear with rp.RolId NULL and Asignado 0.
                // RolPermisoId is a constant 0 and RolId echoes the parameter, so these values do
                // not come from a stored RolPermisos row.
                string sql = @"
    SELECT 
        0 AS RolPermisoId,
        @RolId AS RolId,
        p.PermisoId,
        p.Modulo,
        p.Accion,
        p.Descripcion,
        CASE 
            WHEN rp.RolId IS NULL THEN CAST(0 AS BIT)
            ELSE CAST(1 AS BIT)
        END AS Asignado
    FROM Permisos p
    LEFT JOIN RolPermisos rp 
        ON p.PermisoId = rp.PermisoId
       AND rp.RolId = @RolId
    WHERE p.Activo = 1
    ORDER BY p.Modulo, p.Accion;
";

                using (SqlCommand cmd =
                       new SqlCommand(sql, conn))
                {
                    // rolId is bound as an int, which is why the echoed RolId column can be read
                    // with GetInt32.
                    cmd.Parameters.AddWithValue("@RolId", rolId);

                    using (SqlDataReader dr =
                           cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            permisos.Add(
                                new RolePermissionModel
                                {
                                    RolPermisoId =
                                        dr.GetInt32(0),

                                    RolId =
                                        dr.GetInt32(1),

                                    PermisoId =
                                        dr.GetInt32(2),

                                    Modulo =
                                        dr.GetString(3),

                                    Accion =
                                        dr.GetString(4),

                                    Descripcion =
                                        dr.IsDBNull(5)
                                            ? ""
                                            : dr.GetString(5),

                                    Asignado =
                                        dr.GetBoolean(6)
                                }
                            );
                        }

                        return permisos;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the role's whole assignment set with the entries whose Asignado is true;
        /// entries with Asignado false are simply not reinserted. Returns true after commit, and
        /// false after any failure inside the try block, with everything rolled back.
        /// </summary>
        public bool GuardarPermisosRol(
            int rolId,
            List<RolePermissionModel> permisos)
        {
            using (SqlConnection conn =
                   new SqlConnection(_connectionString))
            {
                conn.Open();

                using (SqlTransaction tx =
                       conn.BeginTransaction())
                {
                    // This check runs before the try, so if it throws, the exception reaches the
                    // caller instead of producing false; the using block disposes the uncommitted
                    // transaction.
                    SecurityAuthorization.RequireAdministrator(conn, tx);

                    try
                    {
                        // UPDLOCK with HOLDLOCK keeps the role row locked until commit or
                        // rollback, so another transaction cannot change it between this check and
                        // the inserts below. A count other than 1, meaning a missing or inactive
                        // role, aborts the save.
                        using (SqlCommand roleCheck = new SqlCommand(
                            "SELECT COUNT(*) FROM Roles WITH (UPDLOCK,HOLDLOCK) WHERE RolId=@Id AND Activo=1", conn, tx))
                        {
                            roleCheck.Parameters.AddWithValue("@Id", rolId);
                            if (Convert.ToInt32(roleCheck.ExecuteScalar()) != 1)
                                throw new InvalidOperationException("El rol no existe o esta inactivo.");
                        }

                        // Every assigned permission is validated before anything is deleted, and
                        // HOLDLOCK keeps the shared locks to the end of the transaction. One
                        // missing or inactive id throws, which the catch turns into a rollback and
                        // false. A null list also throws here and ends the same way.
                        foreach (var permission in permisos.Where(p => p.Asignado))
                        {
                            using (SqlCommand permissionCheck = new SqlCommand(
                                "SELECT COUNT(*) FROM Permisos WITH (HOLDLOCK) WHERE PermisoId=@Id AND Activo=1", conn, tx))
                            {
                                permissionCheck.Parameters.AddWithValue("@Id", permission.PermisoId);
                                if (Convert.ToInt32(permissionCheck.ExecuteScalar()) != 1)
                                    throw new InvalidOperationException("El permiso no existe o esta inactivo.");
                            }
                        }

                        // Deleting first and then inserting makes the saved set exactly the
                        // assigned entries; with no assigned entries the role ends with no
                        // permissions.
                        using (SqlCommand deleteCmd =
                               new SqlCommand(@"
                DELETE FROM RolPermisos
                WHERE RolId = @RolId;
            ", conn, tx))
                        {
                            deleteCmd.Parameters.AddWithValue(
                                "@RolId",
                                rolId);

                            deleteCmd.ExecuteNonQuery();
                        }

                        foreach (var permiso in permisos
                                     .Where(p => p.Asignado))
                        {
                            // One INSERT per assigned entry, all in the same transaction as the
                            // delete.
                            using (SqlCommand insertCmd =
                                   new SqlCommand(@"
                    INSERT INTO RolPermisos
                    (
                        RolId,
                        PermisoId
                    )
                    VALUES
                    (
                        @RolId,
                        @PermisoId
                    );
                ", conn, tx))
                            {
                                insertCmd.Parameters.AddWithValue(
                                    "@RolId",
                                    rolId);

                                insertCmd.Parameters.AddWithValue(
                                    "@PermisoId",
                                    permiso.PermisoId);

                                insertCmd.ExecuteNonQuery();
                            }
                        }

                        // Checked after the new rows are in place but before commit, so a save
                        // that would leave no active administrator throws here and is rolled back.
                        SecurityAuthorization.RequireActiveAdministratorRemains(conn, tx);
                        // The audit detail lists assigned ids in list order; for example, entries
                        // 3, 7 and 12 marked assigned give "Permisos asignados: 3,7,12".
                        SecurityAuthorization.RecordChange(conn, tx, "RolPermisos", "Actualizar", rolId.ToString(), "Permisos asignados: " + string.Join(",", permisos.Where(p => p.Asignado).Select(p => p.PermisoId)));

                        tx.Commit();

                        return true;
                    }
                    catch
                    {
                        // Any exception in the try lands here; the caller learns only false, not
                        // the cause.
                        tx.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Ensures the built-in roles exist and are active, then rebuilds each one's permissions
        /// from its template, all in a single transaction, so it can be run repeatedly. Returns the
        /// number of distinct base role names handled, which is 7 for the current list. Unlike
        /// GuardarPermisosRol, failures are rethrown after rollback rather than reported as false.
        /// </summary>
        public int PrepararRolesProfesionales()
        {
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    SecurityAuthorization.RequireAdministrator(conn, tx);

                    try
                    {
                        // Case-insensitive, matching the comparer of the template dictionary, so a
                        // template key finds its role regardless of letter case.
                        var roleIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        foreach (var roleSeed in ObtenerRolesBase())
                        {
                            int roleId = AsegurarRol(conn, tx, roleSeed.Nombre, roleSeed.Descripcion);
                            roleIds[roleSeed.Nombre] = roleId;
                        }

                        foreach (var plantilla in ObtenerPlantillasPermisos())
                        {
                            // A template whose key has no base role is skipped rather than
                            // failing.
                            if (!roleIds.TryGetValue(plantilla.Key, out int rolId))
                                continue;

                            AplicarPlantilla(conn, tx, rolId, plantilla.Value);
                        }

                        // Same safeguard as in GuardarPermisosRol: the rebuilt assignments must
                        // still leave an active administrator, otherwise the whole preparation
                        // rolls back.
                        SecurityAuthorization.RequireActiveAdministratorRemains(conn, tx);
                        SecurityAuthorization.RecordChange(
                            conn,
                            tx,
                            "RolPermisos",
                            "PrepararRolesProfesionales",
                            "",
                            "Roles profesionales base preparados con sus asignaciones.");
                        tx.Commit();
                        return roleIds.Count;
                    }
                    catch
                    {
                        // Rollback then rethrow, so the caller sees the original exception with
                        // nothing partially applied.
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Seed names and descriptions for the base roles; each name must match a key in
        /// ObtenerPlantillasPermisos for that role to receive permissions.
        /// </summary>
        private static List<(string Nombre, string Descripcion)> ObtenerRolesBase()
        {
            return new List<(string Nombre, string Descripcion)>
            {
                ("Administrador", "Control total del sistema."),
                ("Cajero", "Ventas, caja diaria, clientes y consultas operativas."),
                ("Vendedor Mostrador", "Preventa de mostrador, consulta de inventario y envío controlado a caja."),
                ("Inventario", "Productos, compras, proveedores, existencias y reportes de inventario."),
                ("Almacen", "Control de almacén, productos, compras, proveedores, existencias y reportes de inventario."),
                ("Supervisor", "Supervisión operativa de ventas, caja, compras, inventario y reportes."),
                ("Contabilidad", "Finanzas, facturación, consultas de ventas/compras y reportes.")
            };
        }

        /// <summary>
        /// Module and action pairs per base role. These are matched against Permisos rows by exact
        /// Modulo and Accion values, and a pair with no active match adds nothing. The Almacen list
        /// is identical to the Inventario list.
        /// </summary>
        private static Dictionary<string, List<(string Modulo, string Accion)>> ObtenerPlantillasPermisos()
        {
            return new Dictionary<string, List<(string Modulo, string Accion)>>(StringComparer.OrdinalIgnoreCase)
            {
                // The ("*", "*") pair is a wildcard that AplicarPlantilla expands to every active
                // permission.
                ["Administrador"] = new List<(string, string)>
                {
                    ("*", "*")
                },

                ["Cajero"] = new List<(string, string)>
                {
                    ("Ventas", "Administrar"),
                    ("Ventas", "Crear"),
                    ("Ventas", "Ver"),
                    ("Ventas", "Devolver"),
                    ("Cotizaciones", "Ver"),
                    ("Cotizaciones", "Crear"),
                    ("Cotizaciones", "Convertir"),
                    ("Caja", "Administrar"),
                    ("Caja", "Abrir"),
                    ("Caja", "CobrarPreventa"),
                    ("Caja", "Cerrar"),
                    ("Preventa", "Ver"),
                    ("Clientes", "Administrar"),
                    ("Reportes", "Ver"),
                    ("Notificaciones", "Ver")
                },

                ["Vendedor Mostrador"] = new List<(string, string)>
                {
                    ("Preventa", "Ver"),
                    ("Preventa", "Crear"),
                    ("Preventa", "EditarPropias"),
                    ("Preventa", "EnviarCaja"),
                    ("Preventa", "CancelarPropia"),
                    ("Cotizaciones", "Ver"),
                    ("Cotizaciones", "Crear"),
                    ("Inventario", "Ver"),
                    ("Inventario", "Consultar"),
                    ("Productos", "Ver"),
                    ("Clientes", "Ver"),
                    ("Notificaciones", "Ver")
                },

                ["Inventario"] = new List<(string, string)>
                {
                    ("Compras", "Administrar"),
                    ("Compras", "Crear"),
                    ("Compras", "Ver"),
                    ("Compras", "Devolver"),
                    ("Inventario", "Administrar"),
                    ("Productos", "Administrar"),
                    ("Productos", "Crear"),
                    ("Productos", "Editar"),
                    ("Proveedores", "Administrar"),
                    ("Reportes", "Ver"),
                    ("Notificaciones", "Ver")
                },

                ["Almacen"] = new List<(string, string)>
                {
                    ("Compras", "Administrar"),
                    ("Compras", "Crear"),
                    ("Compras", "Ver"),
                    ("Compras", "Devolver"),
                    ("Inventario", "Administrar"),
                    ("Productos", "Administrar"),
                    ("Productos", "Crear"),
                    ("Productos", "Editar"),
                    ("Proveedores", "Administrar"),
                    ("Reportes", "Ver"),
                    ("Notificaciones", "Ver")
                },

                ["Supervisor"] = new List<(string, string)>
                {
                    ("Ventas", "Administrar"),
                    ("Ventas", "Crear"),
                    ("Ventas", "Ver"),
                    ("Ventas", "Anular"),
                    ("Ventas", "Devolver"),
                    ("Cotizaciones", "Administrar"),
                    ("Cotizaciones", "Ver"),
                    ("Cotizaciones", "Crear"),
                    ("Cotizaciones", "Convertir"),
                    ("Cotizaciones", "Anular"),
                    ("Compras", "Administrar"),
                    ("Compras", "Crear"),
                    ("Compras", "Ver"),
                    ("Compras", "Devolver"),
                    ("Caja", "Administrar"),
                    ("Caja", "Abrir"),
                    ("Caja", "CobrarPreventa"),
                    ("Caja", "Cerrar"),
                    ("Preventa", "Administrar"),
                    ("Preventa", "Ver"),
                    ("Comisiones", "Ver"),
                    ("Inventario", "Administrar"),
                    ("Productos", "Administrar"),
                    ("Productos", "Crear"),
                    ("Productos", "Editar"),
                    ("Clientes", "Administrar"),
                    ("Proveedores", "Administrar"),
                    ("Reportes", "Ver"),
                    ("Auditoria", "Ver"),
                    ("Notificaciones", "Ver")
                },

                ["Contabilidad"] = new List<(string, string)>
                {
                    ("Ventas", "Ver"),
                    ("Ventas", "Devolver"),
                    ("Cotizaciones", "Ver"),
                    ("Compras", "Ver"),
                    ("Compras", "Devolver"),
                    ("Finanzas", "Administrar"),
                    ("Finanzas", "AplicarAbono"),
                    ("Finanzas", "AplicarPago"),
                    ("Finanzas", "Historial"),
                    ("FacturacionElectronica", "Administrar"),
                    ("Comisiones", "Ver"),
                    ("Reportes", "Ver"),
                    ("Notificaciones", "Ver")
                }
            };
        }

        /// <summary>
        /// Finds a role by name, ignoring surrounding spaces and letter case, and returns its id.
        /// An existing role is reactivated and its description overwritten; a missing one is
        /// inserted as active. For example, a stored " cajero " matches "Cajero" and keeps its
        /// stored name. If several rows match, the variable assignment takes the value of one of
        /// them.
        /// </summary>
        private static int AsegurarRol(
            SqlConnection connection,
            SqlTransaction transaction,
            string nombre,
            string descripcion)
        {
            const string sql = @"DECLARE @RolId int;

SELECT @RolId = RolId
FROM Roles
WHERE UPPER(LTRIM(RTRIM(Nombre))) = UPPER(LTRIM(RTRIM(@Nombre)));

IF @RolId IS NULL
BEGIN
    INSERT INTO Roles (Nombre, Descripcion, Activo)
    VALUES (@Nombre, @Descripcion, 1);

    SET @RolId = CAST(SCOPE_IDENTITY() AS int);
END
ELSE
BEGIN
    UPDATE Roles
    SET Activo = 1,
        Descripcion = @Descripcion
    WHERE RolId = @RolId;
END

SELECT @RolId;";

            using (SqlCommand cmd = new SqlCommand(sql, connection, transaction))
            {
                cmd.Parameters.AddWithValue("@Nombre", nombre);
                cmd.Parameters.AddWithValue("@Descripcion", descripcion);
                // SCOPE_IDENTITY returns the identity created by the INSERT in this batch, so the
                // new role's id comes back through the final SELECT.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Replaces one role's assignments with those of its template. Existing rows are deleted
        /// first, so permissions added by hand to a base role are lost each time the preparation
        /// runs.
        /// </summary>
        private static void AplicarPlantilla(
            SqlConnection connection,
            SqlTransaction transaction,
            int rolId,
            List<(string Modulo, string Accion)> permisos)
        {
            using (SqlCommand deleteCmd = new SqlCommand("DELETE FROM RolPermisos WHERE RolId = @RolId;", connection, transaction))
            {
                deleteCmd.Parameters.AddWithValue("@RolId", rolId);
                deleteCmd.ExecuteNonQuery();
            }

            // The wildcard short-circuits: all active permissions are inserted in one statement,
            // and any other pairs in the same template are ignored.
            if (permisos.Any(p => p.Modulo == "*" && p.Accion == "*"))
            {
                using (SqlCommand assignAllCmd = new SqlCommand(
                    @"INSERT INTO RolPermisos (RolId, PermisoId)
SELECT @RolId, p.PermisoId
FROM Permisos p
WHERE p.Activo = 1;", connection, transaction))
                {
                    assignAllCmd.Parameters.AddWithValue("@RolId", rolId);
                    assignAllCmd.ExecuteNonQuery();
                }
                return;
            }

            foreach (var permiso in permisos)
            {
                string modulo = permiso.Modulo;
                string accion = permiso.Accion;

                // NOT EXISTS skips a permission already inserted for this role, so a pair listed
                // twice, or two pairs resolving to the same row, adds it only once. If several
                // active Permisos rows share the module and action, each is assigned.
                using (SqlCommand insertCmd = new SqlCommand(
                    @"INSERT INTO RolPermisos (RolId, PermisoId)
SELECT @RolId, p.PermisoId
FROM Permisos p
WHERE p.Modulo = @Modulo
  AND p.Accion = @Accion
  AND p.Activo = 1
  AND NOT EXISTS
  (
      SELECT 1
      FROM RolPermisos rp
      WHERE rp.RolId = @RolId
        AND rp.PermisoId = p.PermisoId
  );", connection, transaction))
                {
                    insertCmd.Parameters.AddWithValue("@RolId", rolId);
                    insertCmd.Parameters.AddWithValue("@Modulo", modulo);
                    insertCmd.Parameters.AddWithValue("@Accion", accion);
                    insertCmd.ExecuteNonQuery();
                }
            }
        }
    }
}
