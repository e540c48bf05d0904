/*
 * Records audit events to SQL and pages through them. Registrar builds the event with a new guid,
 * this machine's name and the current UTC time. It opens a connection, first flushes the local
 * queue, and then writes the new event. Any failure on that path queues the new event locally
 * instead, and a failure to queue only raises the unpersisted counter. ObtenerAuditorias filters
 * by text and date range and returns one page, newest id first.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Registro y consulta de dbo.AuditoriaEventos. Un evento que no llega a SQL se conserva en la
/// cola local (AuditOutbox) y se entrega, en orden, antes del siguiente evento registrado.
/// </summary>
public class AuditoriaService
{
    private readonly string? _connectionString;
    private readonly AuditOutbox _outbox;

    public AuditoriaService() : this(null, null) { }

    public AuditoriaService(string? connectionString, string? auditDirectory)
    {
        _connectionString = connectionString;
        _outbox = new AuditOutbox(auditDirectory);
    }

    /// <summary>
    /// When no string was injected, the configured one is read again on each use, so a changed
    /// configuration takes effect without rebuilding the service.
    /// </summary>
    private string ConnectionString => _connectionString ?? DatabaseService.ObtenerConnectionStringConfigurado();

    public void Registrar(string modulo, string accion, string detalle, string? entidadId = null)
        => Registrar(SessionService.UsuarioId, modulo, accion, detalle, entidadId);

    public void Registrar(int usuarioId, string modulo, string accion, string detalle, string? entidadId = null)
    {
        var auditEvent = new PendingAuditEvent(Guid.NewGuid(), usuarioId, modulo, accion, detalle ?? string.Empty,
            entidadId, Environment.MachineName, DateTime.UtcNow);
        try
        {
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            // If a queued event fails here, the exception skips Persist below and the new event
            // joins the queue behind the older ones, which keeps the order.
            _outbox.Deliver(connection);
            AuditOutbox.Persist(connection, auditEvent);
        }
        catch (Exception sqlFailure)
        {
            AuditOutbox.RecordStorageFailure(sqlFailure);
            try
            {
                _outbox.Enqueue(auditEvent);
            }
            catch (Exception queueFailure)
            {
                AuditOutbox.RecordUnpersisted(queueFailure);
            }
        }
    }

    public List<AuditoriaModel> ObtenerAuditorias(string? texto, DateTime? desde, DateTime? hasta, int pagina, int tamanoPagina)
    {
        // Hasta is compared as less than the following day, so every time on the Hasta day itself
        // is included.
        const string sql = @"
SELECT a.AuditoriaId, ISNULL(a.UsuarioId, 0), ISNULL(u.UsuarioLogin, ''), a.Modulo, a.Accion,
       ISNULL(a.Descripcion, ''), ISNULL(a.RegistroId, ''), ISNULL(a.IP, ''), a.Fecha
FROM dbo.AuditoriaEventos a
LEFT JOIN dbo.Usuarios u ON u.UsuarioId = a.UsuarioId
WHERE (@Texto = '' OR a.Modulo LIKE @Patron OR a.Accion LIKE @Patron OR a.Descripcion LIKE @Patron
       OR a.RegistroId LIKE @Patron OR u.UsuarioLogin LIKE @Patron)
  AND (@Desde IS NULL OR a.Fecha >= @Desde)
  AND (@Hasta IS NULL OR a.Fecha < DATEADD(day, 1, @Hasta))
ORDER BY a.AuditoriaId DESC
OFFSET @Saltar ROWS FETCH NEXT @Tomar ROWS ONLY;";
        texto = (texto ?? string.Empty).Trim();
        // Page and size are clamped to at least 1. For example, page 3 with size 50 skips 100 rows
        // and takes 50.
        pagina = Math.Max(1, pagina);
        tamanoPagina = Math.Max(1, tamanoPagina);

        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@Texto", texto);
        command.Parameters.AddWithValue("@Patron", "%" + texto + "%");
        // Typed as Date, so only the day part is sent and the time of day of the inputs plays no
        // part in the filter.
        command.Parameters.Add("@Desde", System.Data.SqlDbType.Date).Value = (object?)desde?.Date ?? DBNull.Value;
        command.Parameters.Add("@Hasta", System.Data.SqlDbType.Date).Value = (object?)hasta?.Date ?? DBNull.Value;
        command.Parameters.AddWithValue("@Saltar", (pagina - 1) * tamanoPagina);
        command.Parameters.AddWithValue("@Tomar", tamanoPagina);

        var resultado = new List<AuditoriaModel>();
        using var reader = command.ExecuteReader();
        // ISNULL in the query turns the wrapped nullable columns into 0 or empty strings, so the
        // reads below do not meet DBNull for those columns.
        while (reader.Read())
        {
            resultado.Add(new AuditoriaModel
            {
                AuditoriaId = Convert.ToInt64(reader.GetValue(0)),
                UsuarioId = Convert.ToInt32(reader.GetValue(1)),
                Usuario = reader.GetString(2),
                Modulo = reader.GetString(3),
                Accion = reader.GetString(4),
                Descripcion = reader.GetString(5),
                RegistroAfectado = reader.GetString(6),
                Equipo = reader.GetString(7),
                Fecha = reader.GetDateTime(8)
            });
        }
        return resultado;
    }
}
