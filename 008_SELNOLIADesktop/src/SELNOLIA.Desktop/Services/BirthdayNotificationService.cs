/*
 * Reads which active employees have a birthday today, using the SQL Server's date, for the user
 * bound when the service was created. That user must still be the session user when the lookup
 * runs. The lookup opens one connection, reads the server date, then queries employees by month
 * and day.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public sealed record BirthdayNotice(int EmployeeId, string Name, DateOnly Day);

public sealed class BirthdayNotificationService
{
    private readonly Func<string> _connection;
    private readonly int _viewerId;
    public BirthdayNotificationService(string? connectionString = null, int? viewerId = null)
    {
        _connection = DatabaseService.BindConnection(connectionString);
        // Without an explicit viewer, the session user at construction time is used.
        _viewerId = viewerId ?? SessionService.UsuarioId;
    }

    public async Task<List<BirthdayNotice>> GetTodayAsync(CancellationToken token = default)
    {
        CheckSession();
        var builder = new SqlConnectionStringBuilder(_connection());
        // The connect timeout is capped at 5 seconds: 0 or less becomes 5, 30 becomes 5, and 3
        // stays 3.
        builder.ConnectTimeout = builder.ConnectTimeout <= 0 ? 5 : Math.Min(builder.ConnectTimeout, 5);
        using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(token);
        var day = await ReadDayAsync(connection, token);
        return await ReadBirthdaysAsync(connection, _viewerId, day, token);
    }

    private void CheckSession()
    {
        // Throws if no user was bound or the session has since switched to another user.
        if (_viewerId <= 0 || SessionService.UsuarioId != _viewerId)
        {
            throw new UnauthorizedAccessException("Debe iniciar sesion para consultar avisos de cumpleaños.");
        }
    }

    private static async Task<DateOnly> ReadDayAsync(SqlConnection connection, CancellationToken token)
    {
        using var command = new SqlCommand("SELECT CAST(SYSDATETIME() AS date);", connection) { CommandTimeout = 5 };
        return DateOnly.FromDateTime((DateTime)(await command.ExecuteScalarAsync(token))!);
    }

    private static async Task<List<BirthdayNotice>> ReadBirthdaysAsync(SqlConnection connection,
        int viewerId, DateOnly day, CancellationToken token)
    {
        // The EXISTS clause returns no rows unless the viewer is an active user who does not need
        // a password change; results are ordered by name, then by ID for equal names.
        using var command = new SqlCommand("""
            SELECT e.EmpleadoId,e.Nombre FROM dbo.Empleados e
            WHERE e.Activo=1 AND e.CumpleanosMes=@Mes AND e.CumpleanosDia=@Dia
              AND EXISTS (SELECT 1 FROM dbo.Usuarios u WHERE u.UsuarioId=@Usuario AND u.Activo=1 AND ISNULL(u.RequiereCambioPassword,0)=0)
            ORDER BY e.Nombre,e.EmpleadoId;
            """, connection) { CommandTimeout = 5 };
        command.Parameters.Add("@Mes", System.Data.SqlDbType.TinyInt).Value = (byte)day.Month;
        command.Parameters.Add("@Dia", System.Data.SqlDbType.TinyInt).Value = (byte)day.Day;
        command.Parameters.AddWithValue("@Usuario", viewerId);
        var results = new List<BirthdayNotice>();
        using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            results.Add(new BirthdayNotice(reader.GetInt32(0), reader.GetString(1), day));
        }
        return results;
    }
}
