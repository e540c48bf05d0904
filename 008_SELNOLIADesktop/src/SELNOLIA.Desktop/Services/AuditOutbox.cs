/*
 * Keeps audit events that failed to reach SQL as one JSON file each in a local folder, and replays
 * them through Persist. Enqueue writes a .tmp file and then renames it, so a listing of *.audit
 * never sees a half-written file. File names start with a 19-digit tick count, so ordinal name
 * order equals chronological order. Deliver walks that order, moves unreadable or incomplete files
 * to an Invalid subfolder, and deletes a file only after its persist call returns. The failure
 * flags are static, so all instances share them.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>Evento de auditoria; EventId hace idempotente su entrega a dbo.AuditoriaEventos.</summary>
public sealed record PendingAuditEvent(
    Guid EventId,
    int UsuarioId,
    string Modulo,
    string Accion,
    string Descripcion,
    string? RegistroId,
    string Equipo,
    DateTime FechaUtc);

/// <summary>
/// Cola local de eventos de auditoria que no pudieron escribirse en SQL. Se entregan en orden
/// cronologico; una entrega fallida se detiene y se reintenta completa en la siguiente ocasion.
/// Los archivos ilegibles se conservan aparte para revision, nunca se borran.
/// </summary>
public sealed class AuditOutbox
{
    private const string Extension = ".audit";
    /// <summary>
    /// Counts events that reached neither SQL nor a queue file. It is only ever incremented,
    /// through Interlocked, because any thread may record a failure.
    /// </summary>
    private static int _unpersistedEvents;
    /// <summary>
    /// Set by any recorded failure and never reset here.
    /// </summary>
    private static volatile bool _storageFailure;
    private readonly string _directory;

    public AuditOutbox(string? directory)
    {
        _directory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(RuntimePathService.ProgramDataRoot, "AuditOutbox")
            : directory;
    }

    public static bool StorageFailure => _storageFailure;
    public static int UnpersistedEvents => Volatile.Read(ref _unpersistedEvents);
    public int PendingCount => PendingFiles().Count;
    public int InvalidCount => Directory.Exists(InvalidDirectory) ? Directory.GetFiles(InvalidDirectory).Length : 0;
    private string InvalidDirectory => Path.Combine(_directory, "Invalid");

    public static void RecordStorageFailure(Exception ex)
    {
        _storageFailure = true;
        Trace.TraceError("SELNOLIA audit storage failed: {0}", ex.GetType().Name);
    }

    internal static void RecordUnpersisted(Exception ex)
    {
        Interlocked.Increment(ref _unpersistedEvents);
        RecordStorageFailure(ex);
    }

    /// <summary>Escribe el evento en SQL (dentro de la transaccion indicada). Devuelve false si ya estaba entregado.</summary>
    public static bool Persist(SqlConnection connection, PendingAuditEvent auditEvent, SqlTransaction? transaction = null)
    {
        // UPDLOCK with HOLDLOCK keeps the existence check and the insert atomic against a
        // concurrent delivery of the same EventId. A replayed event is therefore inserted at most
        // once, and the call returns false for the repeat.
        const string sql = @"
INSERT INTO dbo.AuditoriaEventos (EventoEntregaId, UsuarioId, Modulo, Accion, Descripcion, TablaAfectada, RegistroId, IP, Fecha)
SELECT @Evento, @Usuario, @Modulo, @Accion, @Descripcion, NULL, @Registro, @Equipo, @Fecha
WHERE NOT EXISTS (SELECT 1 FROM dbo.AuditoriaEventos WITH (UPDLOCK, HOLDLOCK) WHERE EventoEntregaId = @Evento);";
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Evento", auditEvent.EventId);
        // A user id of 0 or less is stored as NULL.
        command.Parameters.AddWithValue("@Usuario", auditEvent.UsuarioId > 0 ? auditEvent.UsuarioId : DBNull.Value);
        command.Parameters.AddWithValue("@Modulo", auditEvent.Modulo);
        command.Parameters.AddWithValue("@Accion", auditEvent.Accion);
        command.Parameters.AddWithValue("@Descripcion", auditEvent.Descripcion);
        command.Parameters.AddWithValue("@Registro", (object?)auditEvent.RegistroId ?? DBNull.Value);
        command.Parameters.AddWithValue("@Equipo", auditEvent.Equipo);
        // Stored as this machine's local time. SpecifyKind makes the conversion treat the value as
        // UTC even if deserialization returned an Unspecified kind.
        command.Parameters.AddWithValue("@Fecha", DateTime.SpecifyKind(auditEvent.FechaUtc, DateTimeKind.Utc).ToLocalTime());
        return command.ExecuteNonQuery() > 0;
    }

    public void Enqueue(PendingAuditEvent auditEvent)
    {
        Directory.CreateDirectory(_directory);
        // D19 pads ticks 638000000000000000 to 0638000000000000000, so every name has the same
        // width and string order matches time order. The N-format guid breaks ties.
        string name = $"{auditEvent.FechaUtc.Ticks:D19}-{auditEvent.EventId:N}";
        string temporary = Path.Combine(_directory, name + ".tmp");
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(auditEvent));
        File.Move(temporary, Path.Combine(_directory, name + Extension));
    }

    public int Deliver(SqlConnection connection) => Deliver(auditEvent => Persist(connection, auditEvent));

    /// <summary>Entrega los pendientes en orden; si una entrega falla, la excepcion detiene la cola y ese evento y los siguientes quedan para reintento.</summary>
    public int Deliver(Action<PendingAuditEvent> persist)
    {
        int delivered = 0;
        foreach (string file in PendingFiles())
        {
            PendingAuditEvent? auditEvent;
            try { auditEvent = JsonSerializer.Deserialize<PendingAuditEvent>(File.ReadAllBytes(file)); }
            catch (JsonException) { auditEvent = null; }

            // An event with an empty id or a blank module or action is treated as unreadable and
            // quarantined rather than sent.
            if (auditEvent is null || auditEvent.EventId == Guid.Empty
                || string.IsNullOrWhiteSpace(auditEvent.Modulo) || string.IsNullOrWhiteSpace(auditEvent.Accion))
            {
                Directory.CreateDirectory(InvalidDirectory);
                // Quarantined files keep their name and are counted by InvalidCount.
                File.Move(file, Path.Combine(InvalidDirectory, Path.GetFileName(file)));
                continue;
            }

            // If persist throws, the loop exits before File.Delete, and this file and every later
            // one stay for the next call.
            persist(auditEvent);
            File.Delete(file);
            delivered++;
        }
        return delivered;
    }

    private List<string> PendingFiles() => Directory.Exists(_directory)
        ? Directory.GetFiles(_directory, "*" + Extension).OrderBy(Path.GetFileName, StringComparer.Ordinal).ToList()
        : new List<string>();
}
