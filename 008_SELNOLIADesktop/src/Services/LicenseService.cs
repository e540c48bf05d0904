/*
 * Reports license state from two places: a per-file registry of monotonic clocks, and SQL queries
 * against the Licencias table. LicenseRuntimeClock gives out one shared clock per normalized state
 * path and forwards each observation to it. LicenseService opens a new connection on every call
 * and describes the newest license row as readable text. Callers such as LicenseAlertService and
 * EstaLicenciaActiva match substrings of that text, so its exact wording works as the contract.
 * Query failures are caught and turned into fixed messages or false instead of exceptions.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Data.SqlClient;
using SELNOLIA.Security.Licensing;
namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Keeps one monotonic license clock per license state path.
/// </summary>
public sealed class LicenseRuntimeClock
{
    /// <summary>
    /// Shared by every instance for the life of the process. Keys compare without regard to case,
    /// so paths that differ only in letter case share one clock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LicenseRuntimeClock> Clocks =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly MonotonicLicenseClock _clock;

    public LicenseRuntimeClock(Func<TimeSpan>? elapsed = null)
    {
        _clock = new MonotonicLicenseClock(elapsed);
    }

    internal static LicenseRuntimeClock ForState(string path)
    {
        // Normalizing to a full path makes relative and absolute spellings of the same file
        // resolve to one clock. GetOrAdd stores a single instance even if two threads race on the
        // same key.
        var full = Path.GetFullPath(path);
        return Clocks.GetOrAdd(full, static _ => new LicenseRuntimeClock());
    }

    public bool Observe(DateTime now, out DateTime highWater)
        => _clock.Observe(now, out highWater);
}

public class LicenseService
{
    private readonly DatabaseService _databaseService;

    public LicenseService()
    {
        _databaseService = new DatabaseService();
    }

    public string ObtenerEstadoLicencia()
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            const string sql = @"
                SELECT TOP 1 TipoLicencia, FechaExpiracion, Estado
                FROM Licencias
                ORDER BY LicenciaId DESC;
            ";

            using var command = new SqlCommand(sql, connection);
            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                return "Trial no activado";
            }

            var tipo = reader.GetString(0);
            var expiracion = reader.GetDateTime(1);
            var estado = reader.GetString(2);

            if (estado != "Activa")
            {
                return $"Licencia {estado}";
            }

            // Expiry is judged against the local machine clock here, not the database server's
            // clock.
            if (DateTime.Now > expiracion)
            {
                return "Licencia expirada";
            }

            // TimeSpan.Days truncates, so 2 days 23 hours left is reported as 2. The phrase "días
            // restantes" is the marker LicenseAlertService looks for.
            var dias = (expiracion - DateTime.Now).Days;

            return $"{tipo} activa - {dias} días restantes";
        }
        catch
        {
            // Any failure, including an unreachable server or a missing table, yields this text.
            // It matches neither alert marker, so no alert is raised.
            return "Licencia no verificada";
        }
    }

    public bool ValidarSerial(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return false;
        }

        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // Validity here uses the database server's clock through SYSDATETIME, unlike
            // ObtenerEstadoLicencia, which compares with DateTime.Now.
            const string sql = @"
                SELECT COUNT(*)
                FROM Licencias
                WHERE Serial = @Serial
                  AND Estado = 'Activa'
                  AND FechaExpiracion >= SYSDATETIME();
            ";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@Serial", serial);

            var total = Convert.ToInt32(command.ExecuteScalar());

            return total > 0;
        }
        catch
        {
            return false;
        }
    }

    public bool EstaLicenciaActiva()
    {
        var estado = ObtenerEstadoLicencia();
        // Case-insensitive substring test. The "{tipo} activa - N días restantes" form matches,
        // while "Licencia expirada" and the failure messages do not.
        return estado.Contains("activa", StringComparison.OrdinalIgnoreCase);
    }
}
