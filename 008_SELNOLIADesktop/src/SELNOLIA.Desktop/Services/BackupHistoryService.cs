/*
 * Writes one row per backup attempt to the backup history table. Each row carries the session
 * user, this machine's name and the server's own clock as the timestamp.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public class BackupHistoryService
{
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Deja constancia de un respaldo en BackupHistorial. No interrumpe el respaldo:
    /// si el historial no puede guardarse, solo queda la advertencia en el log.
    /// </summary>
    public void RegistrarBackup(string nombreArchivo, string ruta, decimal tamanoMb, string tipo, bool exitoso)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            const string sql = """
                INSERT INTO dbo.BackupHistorial
                (NombreArchivo, Ruta, TamanoMB, Tipo, Exitoso, Observacion, UsuarioId, Equipo, Fecha)
                VALUES (@NombreArchivo, @Ruta, @TamanoMB, @Tipo, @Exitoso, @Observacion, @UsuarioId, @Equipo, SYSDATETIME());
                """;

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@NombreArchivo", nombreArchivo);
            command.Parameters.AddWithValue("@Ruta", ruta);
            // The size is rounded to two decimals, so 12.3456 becomes 12.35.
            command.Parameters.AddWithValue("@TamanoMB", Math.Round(tamanoMb, 2));
            command.Parameters.AddWithValue("@Tipo", tipo);
            command.Parameters.AddWithValue("@Exitoso", exitoso);
            // The note is fixed text chosen only by the success flag; no error detail from the
            // backup reaches the table.
            command.Parameters.AddWithValue("@Observacion", exitoso
                ? "Respaldo creado correctamente."
                : "El respaldo no se completó. Revise el log del sistema.");
            // When there is no signed-in user (id 0 or less), NULL is stored.
            command.Parameters.AddWithValue("@UsuarioId", SessionService.UsuarioId > 0 ? SessionService.UsuarioId : DBNull.Value);
            command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the log, and the exception is not rethrown.
            new SystemLogService().Warning("Backup", "No fue posible registrar el historial del respaldo: " + ex.Message);
        }
    }
}
