/*
 * Reads and changes rows of the Roles table on SQL Server. Listing opens its own connection,
 * filters by a substring of the name or the description, and maps each row to a RoleModel.
 * Creating a role and toggling its active flag each run inside one transaction, in this order: an
 * administrator check, the statement, an audit record, then commit. A throw at any step therefore
 * leaves nothing written.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Core;
using System.Data;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class RoleService
{
    /// <summary>
    /// Built by DatabaseService.BindConnection. The property below calls it on every read, so each
    /// method gets the connection string that is current at that moment.
    /// </summary>
    private readonly Func<string> _connection;

    private string _connectionString => _connection();

    public RoleService(string? connectionString = null)
    {
        _connection = DatabaseService.BindConnection(connectionString);
    }

    public List<RoleModel> ObtenerRoles(string filtro = "")
    {
        var roles = new List<RoleModel>();

        using var conn = new SqlConnection(_connectionString);

        conn.Open();

        const string sql = @"
            SELECT
                RolId,
                Nombre,
                Descripcion,
                Activo
            FROM Roles
            WHERE Nombre LIKE @Filtro
               OR ISNULL(Descripcion, '') LIKE @Filtro
            ORDER BY RolId DESC;
        ";

        using var cmd = new SqlCommand(sql, conn);

        // The filter is wrapped in % on both sides. An empty filter becomes %% and matches every
        // row with a non-null name, and any % or _ the user types acts as a LIKE wildcard.
        cmd.Parameters.AddWithValue("@Filtro", $"%{filtro}%");

        using var dr = cmd.ExecuteReader();

        while (dr.Read())
        {
            // Columns are read by position, so they must match the SELECT order. A NULL
            // description becomes an empty string.
            roles.Add(new RoleModel
            {
                RolId = dr.GetInt32(0),
                Nombre = dr.GetString(1),
                Descripcion = dr.IsDBNull(2) ? "" : dr.GetString(2),
                Activo = dr.GetBoolean(3),
                FechaCreacion = DateTime.Now
            });
        }

        return roles;
    }

    public bool CrearRol(string nombre, string descripcion)
    {
        using var conn = new SqlConnection(_connectionString);

        conn.Open();

        using var transaction = conn.BeginTransaction();

        // Runs on the same connection and transaction before the insert. If it throws, the
        // transaction is disposed without a commit and is rolled back.
        SecurityAuthorization.RequireAdministrator(conn, transaction);

        const string sql = @"
            INSERT INTO Roles
            (
                Nombre,
                Descripcion,
                Activo
            )
            VALUES
            (
                @Nombre,
                @Descripcion,
                1
            );
        ";

        using var cmd = new SqlCommand(sql, conn, transaction);

        cmd.Parameters.AddWithValue("@Nombre", nombre);

        cmd.Parameters.AddWithValue("@Descripcion", descripcion);

        var result = cmd.ExecuteNonQuery() > 0;

        if (result)
        {
            SecurityAuthorization.RecordChange(
                conn,
                transaction,
                "Roles",
                "Crear",
                nombre,
                $"Rol creado: {nombre}");
        }

        transaction.Commit();

        return result;
    }

    public bool CambiarEstado(int rolId, bool activo)
    {
        using var conn = new SqlConnection(_connectionString);

        conn.Open();

        using var transaction = conn.BeginTransaction();

        SecurityAuthorization.RequireAdministrator(conn, transaction);

        const string sql = @"
            UPDATE Roles
            SET Activo = @Activo
            WHERE RolId = @RolId;
        ";

        using var cmd = new SqlCommand(sql, conn, transaction);

        cmd.Parameters.AddWithValue("@Activo", activo);

        cmd.Parameters.AddWithValue("@RolId", rolId);

        var result = cmd.ExecuteNonQuery() > 0;

        // Runs after the update but before commit. If it throws, the update is rolled back
        // together with the uncommitted transaction.
        SecurityAuthorization.RequireActiveAdministratorRemains(conn, transaction);

        if (result)
        {
            SecurityAuthorization.RecordChange(
                conn,
                transaction,
                "Roles",
                activo ? "Activar" : "Desactivar",
                rolId.ToString(),
                $"Rol #{rolId} cambiado a {(activo ? "Activo" : "Inactivo")}");
        }

        transaction.Commit();

        return result;
    }
}
