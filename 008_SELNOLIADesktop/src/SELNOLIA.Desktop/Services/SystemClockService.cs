/*
 * Returns the current time for display. It prefers SQL Server's SYSDATETIMEOFFSET, converted to
 * the machine's local time and labeled "SQL Server". It falls back to the local clock on any
 * exception or unexpected result type.
 */
using System;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public sealed class SystemClockService : ISystemClockReader
{
    private readonly DatabaseService _databaseService = new();

    public SystemClockSnapshot ObtenerHora()
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            using var command = new SqlCommand("SELECT SYSDATETIMEOFFSET();", connection);
            object? value = command.ExecuteScalar();
            // LocalDateTime converts the server's offset-aware time into this machine's time zone.
            if (value is DateTimeOffset sqlNow)
                return new SystemClockSnapshot(sqlNow.LocalDateTime, "SQL Server");
            if (value is DateTime dateTime)
                return new SystemClockSnapshot(dateTime, "SQL Server");
        }
        catch
        {
            // El equipo puede operar sin servidor SQL; este widget solo muestra su reloj.
        }

        // Also reached when the query returns neither a DateTimeOffset nor a DateTime.
        return new SystemClockSnapshot(DateTime.Now, "Equipo local");
    }
}
