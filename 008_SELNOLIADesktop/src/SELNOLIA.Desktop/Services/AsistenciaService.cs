/*
 * Reads attendance rows joined with employee names, filters them by a text fragment, and maps each
 * row to an AsistenciaModel with the newest date first.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class AsistenciaService
    {
        private readonly DatabaseService _databaseService = new DatabaseService();

        public List<AsistenciaModel> ObtenerAsistencias(string filtro = "")
        {
            var asistencias = new List<AsistenciaModel>();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            const string sql = @"
            SELECT
                a.AsistenciaId,
                a.EmpleadoId,
                e.Nombre,
                a.Fecha,
                a.HoraEntrada,
                a.HoraSalida,
                a.Estado
            FROM Asistencias a
            INNER JOIN Empleados e ON e.EmpleadoId = a.EmpleadoId
            WHERE e.Nombre LIKE @Filtro
               OR a.Estado LIKE @Filtro
            ORDER BY a.Fecha DESC;
        ";

            using var command = new SqlCommand(sql, connection);
            // The filter is wrapped in % on both sides, so it matches anywhere in the name or
            // status. The default empty filter becomes '%%' and matches every row whose name or
            // status is non-null. Any % or _ the user types acts as a wildcard.
            command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Missing entry or exit times stay null and a missing status becomes an empty
                // string; name and date are read without a null check.
                asistencias.Add(new AsistenciaModel
                {
                    AsistenciaId = reader.GetInt32(0),
                    EmpleadoId = reader.GetInt32(1),
                    Empleado = reader.GetString(2),
                    Fecha = reader.GetDateTime(3),
                    HoraEntrada = reader.IsDBNull(4) ? null : reader.GetTimeSpan(4),
                    HoraSalida = reader.IsDBNull(5) ? null : reader.GetTimeSpan(5),
                    Estado = reader.IsDBNull(6) ? "" : reader.GetString(6)
                });
            }

            return asistencias;
        }
    }
}
