/*
 * Reads, creates and updates vacation records in SQL Server, with each public method opening its
 * own connection from the string that DatabaseService supplies and running a single parameterized
 * statement. Crear and Actualizar both call Validar before touching the database and share
 * CargarParametros, so they write the four editable columns in the same way. CambiarEstado changes
 * only the status and skips validation. The write methods report success as "at least one row
 * affected".
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class VacacionService
    {
        /// <summary>
        /// Source of the connection string; each method builds and disposes its own SqlConnection
        /// from it, so no connection is held between calls.
        /// </summary>
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// Wraps the filter in % on both sides, so with the default empty filter the pattern is
        /// "%%", which matches any non-null name or status and returns every vacation, newest start
        /// date first.
        /// </summary>
        public List<VacacionModel> ObtenerVacaciones(string filtro = "")
        {
            var lista = new List<VacacionModel>();

            using (var connection = new SqlConnection(_databaseService.ObtenerConnectionString()))
            {
                connection.Open();

                // Dias counts both ends of the range: 1 March to 5 March gives DATEDIFF 4 + 1 = 5,
                // and a same-day vacation gives 1.
                const string sql = @"
            SELECT
                v.VacacionId,
                v.EmpleadoId,
                e.Nombre,
                v.FechaInicio,
                v.FechaFin,
                DATEDIFF(DAY, v.FechaInicio, v.FechaFin) + 1 AS Dias,
                v.Estado
            FROM Vacaciones v
            INNER JOIN Empleados e ON e.EmpleadoId = v.EmpleadoId
            WHERE e.Nombre LIKE @Filtro
               OR v.Estado LIKE @Filtro
            ORDER BY v.FechaInicio DESC;
        ";

                using (var command = new SqlCommand(sql, connection))
                {
                    // Any % or _ typed by the user is not escaped, so it keeps its LIKE wildcard
                    // meaning inside the pattern.
                    command.Parameters.AddWithValue("@Filtro", "%" + filtro + "%");

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Ordinals follow the SELECT column order. Only Estado is null-checked
                            // and mapped to "", so a NULL in any other column makes its Get call
                            // throw.
                            lista.Add(new VacacionModel
                            {
                                VacacionId = reader.GetInt64(0),
                                EmpleadoId = reader.GetInt32(1),
                                Empleado = reader.GetString(2),
                                FechaInicio = reader.GetDateTime(3),
                                FechaFin = reader.GetDateTime(4),
                                Dias = reader.GetInt32(5),
                                Estado = reader.IsDBNull(6) ? "" : reader.GetString(6)
                            });
                        }
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Validar throws InvalidOperationException before a connection is opened. The method
        /// returns true when the INSERT affects a row.
        /// </summary>
        public bool Crear(VacacionModel vacacion)
        {
            Validar(vacacion);

            using (var connection = new SqlConnection(_databaseService.ObtenerConnectionString()))
            {
                connection.Open();

                const string sql = @"INSERT INTO Vacaciones (EmpleadoId, FechaInicio, FechaFin, Estado)
VALUES (@EmpleadoId, @FechaInicio, @FechaFin, @Estado);";

                using (var command = new SqlCommand(sql, connection))
                {
                    CargarParametros(command, vacacion);
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Matches the row by VacacionId, so an id that no longer exists updates nothing and the
        /// method returns false rather than throwing.
        /// </summary>
        public bool Actualizar(VacacionModel vacacion)
        {
            Validar(vacacion);

            using (var connection = new SqlConnection(_databaseService.ObtenerConnectionString()))
            {
                connection.Open();

                const string sql = @"UPDATE Vacaciones
SET EmpleadoId = @EmpleadoId,
    FechaInicio = @FechaInicio,
    FechaFin = @FechaFin,
    Estado = @Estado
WHERE VacacionId = @VacacionId;";

                using (var command = new SqlCommand(sql, connection))
                {
                    // SqlClient binds parameters by name, so adding @VacacionId before the shared
                    // parameters does not affect the statement.
                    command.Parameters.AddWithValue("@VacacionId", vacacion.VacacionId);
                    CargarParametros(command, vacacion);
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Writes the given status as is, with no Validar call and no check of the employee or
        /// dates.
        /// </summary>
        public bool CambiarEstado(long vacacionId, string estado)
        {
            using (var connection = new SqlConnection(_databaseService.ObtenerConnectionString()))
            {
                connection.Open();

                const string sql = "UPDATE Vacaciones SET Estado = @Estado WHERE VacacionId = @VacacionId;";
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@VacacionId", vacacionId);
                    command.Parameters.AddWithValue("@Estado", estado);

                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Passing .Date drops the time of day, so both dates are stored at midnight, which keeps
        /// the DATEDIFF day count in ObtenerVacaciones exact.
        /// </summary>
        private static void CargarParametros(SqlCommand command, VacacionModel vacacion)
        {
            command.Parameters.AddWithValue("@EmpleadoId", vacacion.EmpleadoId);
            command.Parameters.AddWithValue("@FechaInicio", vacacion.FechaInicio.Date);
            command.Parameters.AddWithValue("@FechaFin", vacacion.FechaFin.Date);
            command.Parameters.AddWithValue("@Estado", vacacion.Estado);
        }

        /// <summary>
        /// A range that starts and ends on the same day passes, since only an end strictly before
        /// the start is rejected. An EmpleadoId of 0 or below means no employee was chosen.
        /// </summary>
        private static void Validar(VacacionModel vacacion)
        {
            if (vacacion.EmpleadoId <= 0)
            {
                throw new System.InvalidOperationException("Debe seleccionar un empleado.");
            }

            if (vacacion.FechaFin.Date < vacacion.FechaInicio.Date)
            {
                throw new System.InvalidOperationException("La fecha final no puede ser anterior a la inicial.");
            }
        }
    }
}
