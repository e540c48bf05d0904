/*
 * Exports audit events for a whole-day date range from SQL Server into an encrypted archive file
 * on removable media, and reads such archives back for viewing. Export and ReadForConsultation
 * each open one connection and transaction. Each checks the session and calls Authorize before
 * reading and again before committing, and writes an AuditOutbox record inside that same
 * transaction, so the logged action commits only with the operation. Export serializes the events
 * to JSON, encrypts them, writes the file, rehashes it and decrypts it again through Read before
 * committing. Read rejects duplicate JSON properties and checks the metadata and event order
 * before returning an archive.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using SELNOLIA.Security;
using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;
/// <summary>
/// Read enforces that every event falls in the half-open range from FromInclusive up to but not
/// including UntilExclusive, and that event Ids strictly increase.
/// </summary>
internal sealed record AuditArchive(int Schema,Guid ArchiveId,string Server,string Database,DateTimeOffset CreatedUtc,int Custodian,DateTime FromInclusive,DateTime UntilExclusive,List<ArchivedAuditEvent> Events);
/// <summary>
/// Sha256 is the uppercase hex SHA-256 of the encrypted file bytes, not of the plaintext JSON.
/// </summary>
internal sealed record AuditArchiveReceipt(Guid ArchiveId,int Count,string Sha256);
internal sealed class AuditArchiveService
{
    /// <summary>
    /// Shared by serialization and deserialization; Disallow makes deserialization throw on any
    /// JSON property not mapped to the records, and MaxDepth 5 matches the depth used for the
    /// duplicate check in Read.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){MaxDepth=5,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    private readonly Func<string> resolveConnectionString;
    /// <summary>
    /// Cap on events per archive; the export query fetches one row more so that going over the cap
    /// is detected instead of silently truncated.
    /// </summary>
    private const int MaximumEvents=100000;
    public AuditArchiveService():this(DatabaseService.ObtenerConnectionStringConfigurado){}
    /// <summary>
    /// The connection string is resolved anew on each Export or ReadForConsultation call, not once
    /// at construction.
    /// </summary>
    internal AuditArchiveService(Func<string> resolveConnectionString)=>this.resolveConnectionString=resolveConnectionString??throw new ArgumentNullException(nameof(resolveConnectionString));
    /// <summary>
    /// Input and session checks run before any database work. Authorize runs three times: after the
    /// serializable transaction opens, just before the file is created, and just before commit. A
    /// session or permission change partway through therefore aborts the export, and any exception
    /// leaves the transaction and its outbox entry uncommitted.
    /// </summary>
    public AuditArchiveReceipt Export(string destination,DateTime from,DateTime until,string administratorPassword,ReadOnlySpan<char> passphrase,long generation,int actor)
    {
        AuditArchiveCipher.ValidatePassphrase(passphrase);
        // The archive passphrase must differ from the administrator password, compared ordinally
        // character by character.
        if(passphrase.SequenceEqual(administratorPassword.AsSpan()))throw new ArgumentException("La frase de la copia debe ser distinta de la contrasena administrativa.");
        // Both bounds must be midnight and until must be later than from, so only whole days are
        // covered; until is exclusive, so from day 1 to day 3 exports days 1 and 2.
        if(from.TimeOfDay!=TimeSpan.Zero||until.TimeOfDay!=TimeSpan.Zero||until<=from)throw new ArgumentException("Seleccione fechas validas para la copia de auditoria.");
        if(!SessionService.IsCurrent(generation)||SessionService.UsuarioId!=actor)throw new UnauthorizedAccessException("La sesion que solicito la copia ya no esta vigente.");
        // Serializable isolation together with the HOLDLOCK hints keeps the read events and
        // permission rows stable until commit.
        using var connection=new SqlConnection(resolveConnectionString());connection.Open();using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        Authorize(connection,transaction,generation,actor,administratorPassword);
        // Server and database names are stored in the archive as its declared source; Read
        // requires both to be non-blank and at most 128 characters.
        string server,database;using(var identity=new SqlCommand("SELECT CONVERT(nvarchar(128),SERVERPROPERTY('ServerName')),DB_NAME();",connection,transaction)){using var r=identity.ExecuteReader();if(!r.Read()||r.IsDBNull(0))throw new InvalidDataException("No se pudo identificar la base de origen.");server=r.GetString(0);database=r.GetString(1);}
        var events=new List<ArchivedAuditEvent>();
        // TOP(100001) fetches one row past MaximumEvents. Ordering by AuditoriaId yields the
        // strictly increasing Ids that Read requires. ISNULL turns the nullable text columns into
        // empty strings, so only columns 1 and 2 can come back null.
        using(var command=new SqlCommand("""
SELECT TOP(100001) a.AuditoriaId,a.EventoEntregaId,a.UsuarioId,ISNULL(u.UsuarioLogin,''),
    a.Modulo,a.Accion,ISNULL(a.Descripcion,''),ISNULL(a.TablaAfectada,''),
    ISNULL(a.RegistroId,''),ISNULL(a.IP,''),a.Fecha
FROM dbo.AuditoriaEventos a WITH(HOLDLOCK)
LEFT JOIN dbo.Usuarios u WITH(HOLDLOCK) ON u.UsuarioId=a.UsuarioId
WHERE a.Fecha>=@From AND a.Fecha<@Until ORDER BY a.AuditoriaId;
""",connection,transaction){CommandTimeout=60}){command.Parameters.Add("@From",SqlDbType.DateTime2).Value=from;command.Parameters.Add("@Until",SqlDbType.DateTime2).Value=until;
            // With exactly 100000 rows the loop ends normally; a 100001st row throws before it is
            // added.
            using var reader=command.ExecuteReader();long textCharacters=0;while(reader.Read()){if(events.Count==MaximumEvents)throw new InvalidDataException("El periodo supera 100000 eventos. Dividalo; no se exporto una copia truncada.");
                // GetChars with a null buffer returns the field length without copying it, so text
                // columns 3 to 9 are summed over all rows against one total character budget
                // before their strings are built.
                for(int c=3;c<=9;c++){textCharacters+=reader.GetChars(c,0,null,0,0);if(textCharacters>4194304)throw new InvalidDataException("El periodo contiene demasiado texto. Dividalo en copias menores.");}
                // Date is forced to Unspecified because Read rejects event dates of any other
                // kind.
                events.Add(new(reader.GetInt64(0),reader.IsDBNull(1)?null:reader.GetGuid(1),reader.IsDBNull(2)?null:reader.GetInt32(2),reader.GetString(3),reader.GetString(4),reader.GetString(5),reader.GetString(6),reader.GetString(7),reader.GetString(8),reader.GetString(9),DateTime.SpecifyKind(reader.GetDateTime(10),DateTimeKind.Unspecified)));
            }}
        var archive=new AuditArchive(1,Guid.NewGuid(),server,database,DateTimeOffset.UtcNow,actor,from,until,events);
        // The plaintext JSON buffer is zeroed in finally whether or not encryption succeeds.
        var plain=JsonSerializer.SerializeToUtf8Bytes(archive,Json);byte[] encrypted;try{encrypted=AuditArchiveCipher.Encrypt(plain,passphrase);}finally{CryptographicOperations.ZeroMemory(plain);}
        // The extension must be .trinyaudit in any letter case.
        var path=WindowsFileReadLease.NormalizeLocalPath(Path.GetFullPath(destination));if(!string.Equals(Path.GetExtension(path),".trinyaudit",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Use la extension .trinyaudit.");
        // The directory handle stays open for the rest of Export. The drive must be ready and
        // removable, and it must not be the drive that holds the system directory.
        using var directory=WindowsFileReadLease.OpenDirectory(Path.GetDirectoryName(path));RequireRemovableDestination(path);Authorize(connection,transaction,generation,actor,administratorPassword);
        string hash=Convert.ToHexString(SHA256.HashData(encrypted));
        // CreateNew fails if the file already exists, so an earlier archive is never overwritten;
        // WriteThrough and Flush(true) push the bytes to the device before verification.
        using(var secure=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){secure.Write(encrypted);secure.Flush(true);}
        // The file is reopened and rehashed; a mismatch with the in-memory hash aborts before
        // commit.
        using var verifyLease=WindowsFileReadLease.Open(path,33554484L,null);verifyLease.RequireSingleLink();if(Convert.ToHexString(SHA256.HashData(verifyLease.Stream))!=hash)throw new IOException("La copia escrita no coincide. No se confirmo la exportacion.");
        // Decrypting and validating the written file through Read shows it can be recovered with
        // this passphrase; after that, only the archive id and event count are compared.
        var verified=Read(path,passphrase);
        if(verified.ArchiveId!=archive.ArchiveId||verified.Events.Count!=events.Count)throw new InvalidDataException("No se pudo comprobar la recuperacion de la copia escrita.");
        AuditOutbox.Persist(connection,new(Guid.NewGuid(),actor,"Auditoria","CopiaExterna",$"Archivo {archive.ArchiveId:N}; eventos {events.Count}; SHA256 {hash}; periodo {from:yyyy-MM-dd}/{until:yyyy-MM-dd} exclusivo.",archive.ArchiveId.ToString("N"),Environment.MachineName,DateTime.UtcNow),transaction);
        Authorize(connection,transaction,generation,actor,administratorPassword);transaction.Commit();return new(archive.ArchiveId,events.Count,hash);
    }
    /// <summary>
    /// Nothing is imported; the consultation is logged through AuditOutbox and committed only if
    /// authorization still holds after reading. The transaction uses default isolation, unlike
    /// Export's serializable one.
    /// </summary>
    public AuditArchive ReadForConsultation(string source,ReadOnlySpan<char> passphrase,string administratorPassword,long generation,int actor)
    {
        if(!SessionService.IsCurrent(generation)||SessionService.UsuarioId!=actor)throw new UnauthorizedAccessException("La sesion que solicito la consulta ya no esta vigente.");
        using var connection=new SqlConnection(resolveConnectionString());connection.Open();using var transaction=connection.BeginTransaction();Authorize(connection,transaction,generation,actor,administratorPassword);
        var archive=Read(source,passphrase);AuditOutbox.Persist(connection,new(Guid.NewGuid(),actor,"Auditoria","ConsultarCopia",$"Consulta de copia {archive.ArchiveId:N}; {archive.Events.Count} eventos. Origen declarado por el archivo: {archive.Server}/{archive.Database}. No se importaron eventos.",archive.ArchiveId.ToString("N"),Environment.MachineName,DateTime.UtcNow),transaction);Authorize(connection,transaction,generation,actor,administratorPassword);transaction.Commit();return archive;
    }
    private static AuditArchive Read(string source,ReadOnlySpan<char> passphrase)
    {
        // The whole file is read into memory; checked throws OverflowException if its length
        // exceeds int.MaxValue.
        using var sourceLease=WindowsFileReadLease.Open(Path.GetFullPath(source),33554484L,".trinyaudit");sourceLease.RequireSingleLink();var stream=sourceLease.Stream;var encrypted=new byte[checked((int)stream.Length)];stream.ReadExactly(encrypted);
        // The decrypted buffer is zeroed in the finally below, including when parsing or
        // validation throws.
        var plain=AuditArchiveCipher.Decrypt(encrypted,passphrase);
        // The JsonDocument pass runs first so that repeated property names anywhere in the tree
        // are rejected before deserialization.
        try{using var duplicateValidation=JsonDocument.Parse(plain,new JsonDocumentOptions{MaxDepth=5});RejectDuplicates(duplicateValidation.RootElement);
            var archive=JsonSerializer.Deserialize<AuditArchive>(plain,Json)??throw new InvalidDataException("Copia vacia.");
            // CreatedUtc must have offset zero and must not precede the Unix epoch; the date range
            // must be whole days, as in Export.
            if(archive.Schema!=1||archive.ArchiveId==Guid.Empty||archive.Custodian<=0||string.IsNullOrWhiteSpace(archive.Server)||archive.Server.Length>128||string.IsNullOrWhiteSpace(archive.Database)||archive.Database.Length>128||archive.CreatedUtc.Offset!=TimeSpan.Zero||archive.CreatedUtc<DateTimeOffset.UnixEpoch||archive.FromInclusive.TimeOfDay!=TimeSpan.Zero||archive.UntilExclusive.TimeOfDay!=TimeSpan.Zero||archive.UntilExclusive<=archive.FromInclusive||archive.Events==null||archive.Events.Count>MaximumEvents)throw new InvalidDataException("Metadatos de auditoria no validos.");
            // previous starts at 0, so the first Id must be at least 1 and each later Id strictly
            // greater, which rules out duplicates and reordering. UserId may be null, but every
            // text field must be non-null, though it may be empty.
            long previous=0;foreach(var row in archive.Events){if(row==null||row.Id<=previous||row.Date.Kind!=DateTimeKind.Unspecified||row.Date<archive.FromInclusive||row.Date>=archive.UntilExclusive||row.User==null||row.Module==null||row.Action==null||row.Description==null||row.Table==null||row.Record==null||row.Machine==null)throw new InvalidDataException("Eventos de auditoria inconsistentes.");previous=row.Id;}
            return archive;}
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// A null UserId becomes 0, and the Table field is not carried into the display rows.
    /// </summary>
    internal static List<AuditoriaModel> ToRows(AuditArchive archive)=>[.. archive.Events.Select(row=>new AuditoriaModel{AuditoriaId=row.Id,UsuarioId=row.UserId??0,Usuario=row.User,Modulo=row.Module,Accion=row.Action,Descripcion=row.Description,RegistroAfectado=row.Record,Equipo=row.Machine,Fecha=row.Date})];
    /// <summary>
    /// Comparing the drive root with the system directory's root rejects a removable-type drive
    /// that hosts the system.
    /// </summary>
    private static void RequireRemovableDestination(string path)
    {
        var drive=new DriveInfo(Path.GetPathRoot(path)!);
        if(!drive.IsReady||drive.DriveType!=DriveType.Removable||string.Equals(drive.RootDirectory.FullName,Path.GetPathRoot(Environment.SystemDirectory),StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("Seleccione un medio extraible. Otra carpeta o particion del disco local no cuenta como copia externa.");
    }
    /// <summary>
    /// Passes only if the session generation is still current for the actor and the administrator
    /// password is accepted. The query must also return exactly one row: an active master account
    /// holding an active role with an active '*'/'*' permission. HOLDLOCK keeps those rows locked
    /// for the rest of the calling transaction.
    /// </summary>
    private static void Authorize(SqlConnection connection,SqlTransaction transaction,long generation,int actor,string password)
    {
        if(!SessionService.IsCurrent(generation)||SessionService.UsuarioId!=actor)throw new UnauthorizedAccessException("La sesion cambio. No se confirmo la copia de auditoria.");
        SecurityAuthorization.RequireAdministratorPassword(connection,password,transaction);
        using var authority=new SqlCommand("""
SELECT COUNT(*) FROM dbo.Usuarios u WITH(HOLDLOCK)
WHERE u.UsuarioId=@Actor AND u.Activo=1 AND u.EsCuentaMaestra=1
  AND EXISTS(SELECT 1 FROM dbo.UsuarioRoles ur WITH(HOLDLOCK)
    JOIN dbo.Roles r WITH(HOLDLOCK) ON r.RolId=ur.RolId AND r.Activo=1
    JOIN dbo.RolPermisos rp WITH(HOLDLOCK) ON rp.RolId=r.RolId
    JOIN dbo.Permisos p WITH(HOLDLOCK) ON p.PermisoId=rp.PermisoId AND p.Activo=1
    WHERE ur.UsuarioId=u.UsuarioId AND p.Modulo='*' AND p.Accion='*');
""",connection,transaction);authority.Parameters.AddWithValue("@Actor",actor);if(Convert.ToInt32(authority.ExecuteScalar())!=1)throw new UnauthorizedAccessException("La copia completa requiere la cuenta maestra administradora con permiso global vigente.");
    }
    /// <summary>
    /// Recurses depth first; names are compared ordinally, so names that differ only in case do not
    /// count as duplicates.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if(element.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in element.EnumerateObject()){if(!names.Add(property.Name))throw new InvalidDataException("Copia con campos duplicados.");RejectDuplicates(property.Value);}}
        else if(element.ValueKind==JsonValueKind.Array)foreach(var item in element.EnumerateArray())RejectDuplicates(item);
    }
}
