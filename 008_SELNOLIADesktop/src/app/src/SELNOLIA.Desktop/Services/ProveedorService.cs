/*
 * Reads and changes rows of the Proveedores table with SqlClient. Each method opens its own
 * connection from DatabaseService's connection string, runs one parameterized statement and
 * disposes everything on return. ObtenerProveedores does a substring search across five columns;
 * CrearProveedor and ActualizarProveedor share CargarParametros, which turns blank optional fields
 * into NULL, and CambiarEstado changes only the Activo flag. The write methods return true when at
 * least one row was affected.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class ProveedorService
{
    /// <summary>
    /// Each instance holds its own DatabaseService, used here only to get the connection string.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// An empty filter becomes "%%", which matches any row whose Nombre, or any of the other
    /// searched columns, is not NULL.
    /// </summary>
    public List<ProveedorModel> ObtenerProveedores(string filtro = "")
    {
        var proveedores = new List<ProveedorModel>();

        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var command = new SqlCommand(@"
            SELECT ProveedorId, Nombre, RNC, Telefono, Correo, Direccion, Activo, FechaCreacion
            FROM Proveedores
            WHERE Nombre LIKE @Filtro
               OR RNC LIKE @Filtro
               OR Telefono LIKE @Filtro
               OR Correo LIKE @Filtro
               OR Direccion LIKE @Filtro
            ORDER BY Nombre;
        ", connection);

        // Percent and underscore typed in the filter are not escaped and act as wildcards, e.g.
        // "a_b" also matches "axb".
        command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Nombre, Activo and FechaCreacion are read without NULL checks, so a NULL there
            // throws; the optional columns map NULL to an empty string.
            proveedores.Add(new ProveedorModel
            {
                ProveedorId = reader.GetInt32(0),
                Nombre = reader.GetString(1),
                RNC = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Telefono = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Correo = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Direccion = reader.IsDBNull(5) ? "" : reader.GetString(5),
                Activo = reader.GetBoolean(6),
                FechaCreacion = reader.GetDateTime(7)
            });
        }

        return proveedores;
    }

    public bool CrearProveedor(ProveedorModel proveedor)
    {
        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        // New rows always start active, with the creation date taken from the database server
        // clock.
        using var command = new SqlCommand(@"
        INSERT INTO Proveedores
        (
            Nombre,
            RNC,
            Telefono,
            Correo,
            Direccion,
            Activo,
            FechaCreacion
        )
        VALUES
        (
            @Nombre,
            @RNC,
            @Telefono,
            @Correo,
            @Direccion,
            1,
            GETDATE()
        );
    ", connection);

        CargarParametros(command, proveedor);

        // False means the insert affected no row.
        return command.ExecuteNonQuery() > 0;
    }

    public bool ActualizarProveedor(ProveedorModel proveedor)
    {
        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var command = new SqlCommand(@"
        UPDATE Proveedores
        SET
            Nombre = @Nombre,
            RNC = @RNC,
            Telefono = @Telefono,
            Correo = @Correo,
            Direccion = @Direccion
        WHERE ProveedorId = @ProveedorId;
    ", connection);

        // The key is added separately because CargarParametros supplies only the editable fields.
        command.Parameters.AddWithValue("@ProveedorId", proveedor.ProveedorId);

        CargarParametros(command, proveedor);

        // False when no row has that ProveedorId.
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Only Activo changes; rows are never deleted by this service.
    /// </summary>
    public bool CambiarEstado(int proveedorId, bool activo)
    {
        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var command = new SqlCommand(@"
        UPDATE Proveedores
        SET Activo = @Activo
        WHERE ProveedorId = @ProveedorId;
    ", connection);

        command.Parameters.AddWithValue("@ProveedorId", proveedorId);
        command.Parameters.AddWithValue("@Activo", activo);

        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Nombre is passed as is; each optional field that is null, empty or only whitespace becomes
    /// NULL, so "  " is stored as NULL and read back as "".
    /// </summary>
    private void CargarParametros(
        SqlCommand command,
        ProveedorModel proveedor)
    {
        command.Parameters.AddWithValue("@Nombre", proveedor.Nombre);

        command.Parameters.AddWithValue(
            "@RNC",
            string.IsNullOrWhiteSpace(proveedor.RNC)
                ? DBNull.Value
                : proveedor.RNC);

        command.Parameters.AddWithValue(
            "@Telefono",
            string.IsNullOrWhiteSpace(proveedor.Telefono)
                ? DBNull.Value
                : proveedor.Telefono);

        command.Parameters.AddWithValue(
            "@Correo",
            string.IsNullOrWhiteSpace(proveedor.Correo)
                ? DBNull.Value
                : proveedor.Correo);

        command.Parameters.AddWithValue(
            "@Direccion",
            string.IsNullOrWhiteSpace(proveedor.Direccion)
                ? DBNull.Value
                : proveedor.Direccion);
    }
}
