/*
 * Writes technical log entries as rows of dbo.LogsSistema. Info, Warning and Error all go through
 * Registrar, which opens a new connection for each entry and lets no exception escape. A failed
 * write only increments a process-wide counter and emits a Trace error, so logging never
 * interrupts the calling code.
 */
using Microsoft.Data.SqlClient;
using System.Diagnostics;

namespace SELNOLIA.Desktop.Services
{
    public class SystemLogService
    {
        /// <summary>
        /// Null means the configured connection string is looked up again on every write.
        /// </summary>
        private readonly string? _connectionString;
        /// <summary>
        /// Static so one count covers every instance; it is changed and read through Interlocked
        /// for thread safety.
        /// </summary>
        private static long _failedWrites;

        /// <summary>
        /// Cantidad de escrituras fallidas durante la vida del proceso.
        /// </summary>
        public static long FailedWrites => Interlocked.Read(ref _failedWrites);

        public SystemLogService(string? connectionString = null)
        {
            _connectionString = connectionString;
        }

        public void Info(string modulo, string mensaje)
        {
            Registrar("INFO", modulo, mensaje, string.Empty);
        }

        public void Warning(string modulo, string mensaje)
        {
            Registrar("WARNING", modulo, mensaje, string.Empty);
        }

        public void Error(string modulo, string mensaje, Exception ex)
        {
            // ex.ToString() puts the exception type, message and stack trace into DetalleTecnico.
            Registrar("ERROR", modulo, mensaje, ex.ToString());
        }

        private void Registrar(string nivel, string modulo, string mensaje, string detalle)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString ?? DatabaseService.ObtenerConnectionStringConfigurado());
                connection.Open();
                RegistrarEnConexion(connection, nivel, modulo, mensaje, detalle);
            }
            catch (Exception ex)
            {
                // Only the exception type name is traced, not its message.
                Interlocked.Increment(ref _failedWrites);
                Trace.TraceError("SELNOLIA technical log write failed: {0}", ex.GetType().Name);
            }
        }

        private static void RegistrarEnConexion(
            SqlConnection connection,
            string nivel,
            string modulo,
            string mensaje,
            string detalle)
        {
            // Fecha is filled by SYSDATETIME, so entries carry the database server's clock rather
            // than the workstation's.
            const string query = @"
                INSERT INTO dbo.LogsSistema
                (
                    Nivel,
                    Modulo,
                    Mensaje,
                    DetalleTecnico,
                    Equipo,
                    Fecha
                )
                VALUES
                (
                    @Nivel,
                    @Modulo,
                    @Mensaje,
                    @DetalleTecnico,
                    @Equipo,
                    SYSDATETIME()
                );
            ";

            // The 5-second timeout limits how long a slow database can hold up the caller.
            using var command = new SqlCommand(query, connection)
            {
                CommandTimeout = 5
            };
            command.Parameters.AddWithValue("@Nivel", nivel);
            command.Parameters.AddWithValue("@Modulo", modulo);
            command.Parameters.AddWithValue("@Mensaje", mensaje);
            command.Parameters.AddWithValue("@DetalleTecnico", detalle);
            command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            command.ExecuteNonQuery();
        }
    }
}
