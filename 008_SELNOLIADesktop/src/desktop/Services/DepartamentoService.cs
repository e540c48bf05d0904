/*
 * Reads and writes the Departamentos table. Each method opens its own connection from
 * DatabaseService, runs one parameterized statement, and disposes everything before returning. New
 * departments are always created active. CambiarEstado switches the Activo flag instead of
 * removing rows. ExisteNombre is a separate duplicate-name check, because the insert and update
 * statements here do not check names.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class DepartamentoService
{
    /// <summary>
    /// Created with the service. In Client mode without a verified connection, that constructor
    /// throws, so this service cannot be created either.
    /// </summary>
    private readonly DatabaseService _databaseService =
        new();

    /// <summary>
    /// Returns departments of any state whose name contains the filter, ordered by name.
    /// </summary>
    public List<DepartamentoModel> ObtenerDepartamentos(
        string filtro = "")
    {
        var departamentos =
            new List<DepartamentoModel>();

        using var connection =
            new SqlConnection(
                _databaseService
                    .ObtenerConnectionString());

        connection.Open();

        const string query = @"
            SELECT DepartamentoId, Nombre, Activo
            FROM Departamentos
            WHERE Nombre LIKE @Filtro
            ORDER BY Nombre;
        ";

        using var command =
            new SqlCommand(
                query,
                connection);

        // Wrapped in %, so an empty filter gives "%%" and matches every non-null name. A % or _
        // typed by the user also acts as a wildcard.
        command.Parameters.AddWithValue(
            "@Filtro",
            "%" + filtro + "%");

        using var reader =
            command.ExecuteReader();

        // Columns are read by position, so the order of the SELECT list must stay DepartamentoId,
        // Nombre, Activo.
        while (reader.Read())
        {
            departamentos.Add(
                new DepartamentoModel
                {
                    DepartamentoId =
                        reader.GetInt32(0),

                    Nombre =
                        reader.GetString(1),

                    Activo =
                        reader.GetBoolean(2)
                });
        }

        return departamentos;
    }

    public bool CrearDepartamento(
        string nombre)
    {
        using var connection =
            new SqlConnection(
                _databaseService
                    .ObtenerConnectionString());

        connection.Open();

        // Activo is fixed at 1, so a new department always starts active.
        const string query = @"
        INSERT INTO Departamentos
        (
            Nombre,
            Activo
        )
        VALUES
        (
            @Nombre,
            1
        );
    ";

        using var command =
            new SqlCommand(
                query,
                connection);

        command.Parameters.AddWithValue(
            "@Nombre",
            nombre);

        // True when a row was inserted.
        return command.ExecuteNonQuery() > 0;
    }

    public bool ExisteNombre(
        string nombre,
        int excluirDepartamentoId = 0)
    {
        using var connection =
            new SqlConnection(
                _databaseService
                    .ObtenerConnectionString());

        connection.Open();

        // Trims both sides and upper-cases them, so " ventas " matches "Ventas".
        const string query = @"SELECT COUNT(*)
FROM Departamentos
WHERE UPPER(LTRIM(RTRIM(Nombre))) = UPPER(LTRIM(RTRIM(@Nombre)))
  AND DepartamentoId <> @ExcluirDepartamentoId;";

        using var command =
            new SqlCommand(
                query,
                connection);

        command.Parameters.AddWithValue(
            "@Nombre",
            nombre);

        // Pass 0 for a new name. When renaming, pass the department's own id so its current name
        // is not counted as a duplicate.
        command.Parameters.AddWithValue(
            "@ExcluirDepartamentoId",
            excluirDepartamentoId);

        return Convert.ToInt32(
            command.ExecuteScalar()) > 0;
    }

    public bool ActualizarDepartamento(
        int departamentoId,
        string nombre)
    {
        using var connection =
            new SqlConnection(
                _databaseService
                    .ObtenerConnectionString());

        connection.Open();

        // Renames without checking the name, so a duplicate is only prevented if ExisteNombre is
        // called first.
        const string query = @"
        UPDATE Departamentos
        SET Nombre = @Nombre
        WHERE DepartamentoId = @DepartamentoId;
    ";

        using var command =
            new SqlCommand(
                query,
                connection);

        command.Parameters.AddWithValue(
            "@DepartamentoId",
            departamentoId);

        command.Parameters.AddWithValue(
            "@Nombre",
            nombre);

        // False when no department has that id.
        return command.ExecuteNonQuery() > 0;
    }

    public bool CambiarEstado(
        int departamentoId,
        bool activo)
    {
        using var connection =
            new SqlConnection(
                _databaseService
                    .ObtenerConnectionString());

        connection.Open();

        // Deactivating keeps the row, so it still appears in ObtenerDepartamentos but not in
        // ObtenerDepartamentosActivos.
        const string query = @"
        UPDATE Departamentos
        SET Activo = @Activo
        WHERE DepartamentoId = @DepartamentoId;
    ";

        using var command =
            new SqlCommand(
                query,
                connection);

        command.Parameters.AddWithValue(
            "@DepartamentoId",
            departamentoId);

        command.Parameters.AddWithValue(
            "@Activo",
            activo);

        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Same mapping as ObtenerDepartamentos, but only active rows and with no name filter.
    /// </summary>
    public List<DepartamentoModel> ObtenerDepartamentosActivos()
    {
        var departamentos = new List<DepartamentoModel>();

        using var connection =
            new SqlConnection(
                _databaseService
                    .ObtenerConnectionString());

        connection.Open();

        const string query = @"
        SELECT DepartamentoId, Nombre, Activo
        FROM Departamentos
        WHERE Activo = 1
        ORDER BY Nombre;
    ";

        using var command =
            new SqlCommand(
                query,
                connection);

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            departamentos.Add(
                new DepartamentoModel
                {
                    DepartamentoId =
                        reader.GetInt32(0),

                    Nombre =
                        reader.GetString(1),

                    Activo =
                        reader.GetBoolean(2)
                });
        }

        return departamentos;
    }
}
