/*
 * Reads and maintains job positions (Cargos rows) in SQL Server. Each method opens its own
 * connection from DatabaseService and runs one parameterized statement. Reads map rows to
 * CargoModel with a nullable DepartamentoId, and writes return whether at least one row was
 * affected. Positions are deactivated through the Activo flag rather than deleted.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class CargoService
    {
        private readonly DatabaseService _databaseService =
            new DatabaseService();

        /// <summary>
        /// Returns positions whose name contains the filter, active or not, ordered by name. The
        /// default empty filter becomes "%%", which matches every row with a non-null name.
        /// </summary>
        public List<CargoModel> ObtenerCargos(string filtro = "")
        {
            List<CargoModel> lista = new List<CargoModel>();

            using (SqlConnection conexion =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString()))
            {
                conexion.Open();

                string query = @"
            SELECT CargoId, DepartamentoId, Nombre, Activo
            FROM Cargos
            WHERE Nombre LIKE @Filtro
            ORDER BY Nombre;
        ";

                using SqlCommand comando =
                    new SqlCommand(query, conexion);

                // The filter is wrapped in % on both sides, so any % or _ typed by the user also
                // acts as a LIKE wildcard.
                comando.Parameters.AddWithValue(
                    "@Filtro",
                    "%" + filtro + "%");

                using (SqlDataReader reader =
                    comando.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lista.Add(new CargoModel
                        {
                            CargoId =
                                reader.GetInt32(0),

                            DepartamentoId =
                                reader.IsDBNull(1)
                                    ? null
                                    : reader.GetInt32(1),

                            Nombre =
                                reader.GetString(2),

                            Activo =
                                reader.GetBoolean(3)
                        });
                    }

                    return lista;
                }
            }
        }

        /// <summary>
        /// Inserts a new active position with no department, and returns true when the row was
        /// inserted.
        /// </summary>
        public bool CrearCargo(string nombre)
        {
            using (SqlConnection conexion =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString()))
            {
                conexion.Open();

                string query = @"
            INSERT INTO Cargos (DepartamentoId, Nombre, Activo)
            VALUES (NULL, @Nombre, 1);
        ";

                using SqlCommand comando =
                    new SqlCommand(query, conexion);

                comando.Parameters.AddWithValue(
                    "@Nombre",
                    nombre);

                return comando.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Renames a position by id, and returns false when no row has that CargoId.
        /// </summary>
        public bool ActualizarCargo(int cargoId, string nombre)
        {
            using (SqlConnection conexion =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString()))
            {
                conexion.Open();

                string query = @"
            UPDATE Cargos
            SET Nombre = @Nombre
            WHERE CargoId = @CargoId;
        ";

                using SqlCommand comando =
                    new SqlCommand(query, conexion);

                comando.Parameters.AddWithValue(
                    "@CargoId",
                    cargoId);

                comando.Parameters.AddWithValue(
                    "@Nombre",
                    nombre);

                return comando.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Switches the Activo flag, hiding or restoring a position in ObtenerCargosActivos.
        /// Returns false when the id does not exist.
        /// </summary>
        public bool CambiarEstado(int cargoId, bool activo)
        {
            using (SqlConnection conexion =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString()))
            {
                conexion.Open();

                string query = @"
            UPDATE Cargos
            SET Activo = @Activo
            WHERE CargoId = @CargoId;
        ";

                using SqlCommand comando =
                    new SqlCommand(query, conexion);

                comando.Parameters.AddWithValue(
                    "@CargoId",
                    cargoId);

                comando.Parameters.AddWithValue(
                    "@Activo",
                    activo);

                return comando.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Returns only active positions, ordered by name, with the same column mapping as
        /// ObtenerCargos; the list is empty when none are active.
        /// </summary>
        public List<CargoModel> ObtenerCargosActivos()
        {
            List<CargoModel> lista = new List<CargoModel>();

            using (SqlConnection conexion =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString()))
            {
                conexion.Open();

                string query = @"
        SELECT CargoId, DepartamentoId, Nombre, Activo
        FROM Cargos
        WHERE Activo = 1
        ORDER BY Nombre;
    ";

                using (SqlCommand comando =
                    new SqlCommand(query, conexion))
                using (SqlDataReader reader =
                    comando.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lista.Add(new CargoModel
                        {
                            CargoId =
                                reader.GetInt32(0),

                            DepartamentoId =
                                reader.IsDBNull(1)
                                    ? null
                                    : reader.GetInt32(1),

                            Nombre =
                                reader.GetString(2),

                            Activo =
                                reader.GetBoolean(3)
                        });
                    }
                }
            }

            return lista;
        }
    }
}
