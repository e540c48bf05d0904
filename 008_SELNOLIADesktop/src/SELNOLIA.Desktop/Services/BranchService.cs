/*
 * Reads the active branches from the Sucursales table, sorted by name, into a new list on each
 * call. Nothing is cached, and each call opens its own connection.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class BranchService
{
    private readonly DatabaseService _databaseService = new();

    public List<BranchModel> ObtenerSucursalesActivas()
    {
        var sucursales = new List<BranchModel>();

        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var command = new SqlCommand(@"
            SELECT SucursalId, Nombre, Activo
            FROM Sucursales
            WHERE Activo = 1
            ORDER BY Nombre;
        ", connection);

        using var reader = command.ExecuteReader();

        // The typed reads expect the id as int, the name as non-null text and Activo as a bit.
        while (reader.Read())
        {
            sucursales.Add(new BranchModel
            {
                SucursalId = reader.GetInt32(0),
                Nombre = reader.GetString(1),
                Activo = reader.GetBoolean(2)
            });
        }

        return sucursales;
    }
}
