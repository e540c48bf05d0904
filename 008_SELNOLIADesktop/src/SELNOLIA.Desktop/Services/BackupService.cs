/*
 * Creates and restores SQL Server backups of the application's database. Both operations refuse to
 * run unless SQL Server is on this same non-clustered machine, because file paths are resolved
 * locally. A backup checks the caller's permission, then writes a uniquely named .bak file into a
 * protected directory, seals it, and records history and audit entries. A restore checks the
 * administrator password and permissions, leases the backup file and prepares a plan from master.
 * It then refuses while cash registers are open or other sessions use the database, and journals
 * each outcome under one operation id. The connection string comes from the constructor or, if
 * none was given, from DatabaseService.
 */
using Microsoft.Data.SqlClient;
using System.IO;
using SELNOLIA.Security;

namespace SELNOLIA.Desktop.Services
{
    public class BackupService
    {
        private readonly string? _connectionString;
        private readonly RestoreJournal _restoreJournal;

        /// <summary>
        /// Reset to false at the start of every restore and set to true only inside the exclusive
        /// restore callback, so it shows whether the restore got far enough that existing sessions
        /// must be replaced.
        /// </summary>
        public bool RestoreRequiresRestart { get; private set; }

        private readonly DatabaseService _databaseService = new();
        private readonly BackupHistoryService _historyService = new();
        private readonly SystemLogService _logService = new();

        /// <summary>
        /// Both arguments are optional; a null restoreJournalDirectory is passed to RestoreJournal
        /// as it is.
        /// </summary>
        public BackupService(string? connectionString = null, string? restoreJournalDirectory = null)
        {
            _connectionString = connectionString;
            _restoreJournal = new RestoreJournal(restoreJournalDirectory);
        }

        private string ConnectionString => _connectionString ?? _databaseService.ObtenerConnectionString();

        public string ObtenerNombreBaseDatos()
        {
            using var conexion = new SqlConnection(ConnectionString);
            conexion.Open();

            using var comando = new SqlCommand("SELECT DB_NAME();", conexion);

            // A NULL result from DB_NAME() becomes an empty string rather than null.
            return comando.ExecuteScalar()?.ToString() ?? "";
        }

        public bool ProbarConexion()
        {
            using var conexion = new SqlConnection(ConnectionString);
            conexion.Open();

            // A connection that cannot open surfaces as the exception thrown by Open, not as a
            // false result.
            return conexion.State == System.Data.ConnectionState.Open;
        }

        public string CrearBackup(string carpetaDestino)
        {
            if (string.IsNullOrWhiteSpace(carpetaDestino))
                throw new Exception("Debe seleccionar una carpeta destino.");

            // A UTC timestamp to the millisecond plus a 32-digit hex GUID keeps names unique, so
            // two backups in the same millisecond still get different files.
            var nombreArchivo =
                $"SELNOLIA_Backup_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.bak";

            var rutaCompleta = Path.Combine(carpetaDestino, nombreArchivo);
            // Becomes true only once the permission check has committed, so a failure before that
            // writes no history entry and a failure after it writes a failed one.
            var backupRegistradoCorrectamente = false;

            try
            {
                using var conexion = new SqlConnection(ConnectionString);
                conexion.Open();

                using (var transaction = conexion.BeginTransaction())
                {
                    // The permission check for module Backup, action Administrar, runs in its own
                    // transaction, which commits only if Require returns without throwing.
                    ReturnWorkflowService.Require(conexion, transaction, "Backup", "Administrar");
                    transaction.Commit();
                }

                backupRegistradoCorrectamente = true;
                RequireLocalSqlFileSystem(conexion);

                var databaseName = conexion.Database;
                if (string.IsNullOrWhiteSpace(databaseName))
                    throw new InvalidOperationException("No fue posible detectar la base de datos.");

                using var protectedDirectory = ProtectedBackupDirectory.Open(conexion, carpetaDestino);
                // The final path is rebuilt under the protected directory's Path, which replaces
                // the folder the caller passed in.
                rutaCompleta = Path.Combine(protectedDirectory.Path, nombreArchivo);
                // Refuses to reuse an existing file, because with NOINIT SQL Server would append
                // to it rather than replace it.
                if (File.Exists(rutaCompleta))
                    throw new IOException("El archivo de respaldo ya existe. No se sobrescribio.");

                var escapedDatabaseName = EscapeSqlIdentifier(databaseName);

                // BACKUP DATABASE cannot take the database name as a parameter, so the name is
                // escaped and bracket-quoted while the path and backup name stay parameters;
                // CHECKSUM makes SQL Server verify page checksums while writing.
                var sql = $"""
                BACKUP DATABASE [{escapedDatabaseName}]
                TO DISK = @RutaBackup
                WITH NOFORMAT,
                     NOINIT,
                     CHECKSUM,
                     NAME = @NombreBackup,
                     NOSKIP,
                     NOREWIND,
                     NOUNLOAD,
                     STATS = 10;
            """;

                using var comando = new SqlCommand(sql, conexion);
                // Zero disables the command timeout, since backing up a large database can take
                // longer than the default.
                comando.CommandTimeout = 0;
                comando.Parameters.AddWithValue("@RutaBackup", rutaCompleta);
                comando.Parameters.AddWithValue("@NombreBackup", "Backup " + databaseName);

                comando.ExecuteNonQuery();

                // Sealing happens only after SQL Server has finished writing the file.
                protectedDirectory.Seal(rutaCompleta);

                RegistrarHistorialSeguro(nombreArchivo, rutaCompleta, "Backup", true);
                var auditoria = new AuditoriaService();
                auditoria.Registrar("Backup", "Crear", "Backup creado correctamente: " + nombreArchivo, rutaCompleta);

                return rutaCompleta;
            }
            catch (Exception ex)
            {
                if (backupRegistradoCorrectamente)
                {
                    RegistrarHistorialSeguro(nombreArchivo, rutaCompleta, "Backup fallido", false);
                }

                _logService.Error("Backup", "No fue posible crear el backup de la base de datos.", ex);

                // The original exception is rethrown after logging, so callers still see the
                // failure.
                throw;
            }
        }

        public bool RestaurarBackup(string rutaBackup, string passwordAdministrador)
        {
            RestoreRequiresRestart = false;

            if (string.IsNullOrWhiteSpace(rutaBackup))
                throw new Exception("Debe seleccionar un archivo .bak.");

            if (!File.Exists(rutaBackup))
                throw new Exception("El archivo de backup no existe.");

            if (!string.Equals(Path.GetExtension(rutaBackup), ".bak", StringComparison.OrdinalIgnoreCase))
                throw new Exception("El archivo seleccionado no tiene extensión .bak.");

            var operation = Guid.NewGuid();
            var actor = SessionService.UsuarioId;
            string actorLogin = "";
            // Pooling is off for the restore connection, so closing it ends the physical session
            // instead of keeping it in a pool; InitialCatalog names the database to restore.
            var builder = new SqlConnectionStringBuilder(ConnectionString) { Pooling = false };
            var baseDatos = builder.InitialCatalog;

            if (string.IsNullOrWhiteSpace(baseDatos))
                throw new Exception("No fue posible detectar la base de datos.");

            try
            {
                using var conexion = new SqlConnection(builder.ConnectionString);
                conexion.Open();
                // Authorization runs before any file or server check, in a transaction on the
                // target database.
                AuthorizeRestore(conexion, passwordAdministrador);
                RequireLocalSqlFileSystem(conexion);

                // The lease accepts any size up to long.MaxValue and only the .bak extension; from
                // here on the leased file's full path replaces the caller's path.
                using var backupLease = WindowsFileReadLease.Open(rutaBackup, long.MaxValue, ".bak");
                rutaBackup = backupLease.FullPath;

                // The plan is prepared from master, then the connection returns to the target
                // database, where the active-operation checks rely on DB_ID().
                conexion.ChangeDatabase("master");
                var plan = SqlBackupRestoreService.Prepare(conexion, rutaBackup, baseDatos);
                conexion.ChangeDatabase(baseDatos);
                // ClearPool drops pooled connections that use the normal, pooled connection
                // string, so idle pooled sessions of this application are not counted as other
                // sessions by the check below.
                using (var exclusive = new SqlConnection(ConnectionString))
                {
                    SqlConnection.ClearPool(exclusive);
                }

                // Checked once before the restore starts and again on the exclusive connection
                // inside the callback.
                RejectActiveOperations(conexion);
                SqlBackupRestoreService.Restore(conexion, plan, exclusive =>
                {
                    // The password and permission are checked again on the exclusive connection;
                    // the Authorized journal entry and RestoreRequiresRestart are written only
                    // after both checks and the activity check pass.
                    AuthorizeRestore(exclusive, passwordAdministrador);
                    RejectActiveOperations(exclusive);
                    using var actorCommand = new SqlCommand("SELECT UsuarioLogin FROM Usuarios WHERE UsuarioId=@Actor", exclusive);
                    actorCommand.Parameters.AddWithValue("@Actor", actor);
                    actorLogin = Convert.ToString(actorCommand.ExecuteScalar()) ?? "";
                    _restoreJournal.Append(operation, actor, baseDatos, "Authorized", Path.GetFullPath(rutaBackup), actorLogin);
                    RestoreRequiresRestart = true;
                });
                _restoreJournal.Append(operation, actor, baseDatos, "Completed", "Restore completado; requiere nueva sesion.", actorLogin);
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Only the exception type name is journaled, not its message.
                    _restoreJournal.Append(operation, actor, baseDatos, "Failed", ex.GetType().Name,
                        actorLogin);
                }
                catch (Exception journalException)
                {
                    // If the journal write also fails, both exceptions are raised together so
                    // neither is lost.
                    throw new AggregateException(
                        "La restauracion no se confirmo y fallo su registro externo. Requiere revision tecnica.",
                        ex, journalException);
                }
                throw;
            }
        }

        /// <summary>
        /// Throws if either the password check or the Backup/Restaurar permission check fails; the
        /// transaction commits only when both pass.
        /// </summary>
        private static void AuthorizeRestore(SqlConnection connection, string password)
        {
            using var transaction = connection.BeginTransaction();
            SecurityAuthorization.RequireAdministratorPassword(connection, password, transaction);
            ReturnWorkflowService.Require(connection, transaction, "Backup", "Restaurar");
            transaction.Commit();
        }

        /// <summary>
        /// THROW 51170 fires if any Caja row is still Abierta; THROW 51171 fires if another user
        /// session is connected to this database or another session holds a lock in it. The
        /// 10-second timeout keeps the check short.
        /// </summary>
        private static void RejectActiveOperations(SqlConnection connection)
        {
            using var command = new SqlCommand("""
                IF EXISTS(SELECT 1 FROM dbo.Caja WHERE Estado='Abierta')
                    THROW 51170, 'Cierre las cajas antes de restaurar. No se interrumpieron operaciones.', 1;
                IF EXISTS(SELECT 1 FROM sys.dm_exec_sessions WHERE is_user_process=1
                          AND session_id<>@@SPID AND database_id=DB_ID())
                   OR EXISTS(SELECT 1 FROM sys.dm_tran_locks WHERE resource_database_id=DB_ID()
                             AND request_session_id<>@@SPID)
                    THROW 51171, 'Hay otras conexiones u operaciones activas. Cierre los otros clientes y reintente.', 1;
                """, connection) { CommandTimeout = 10 };
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns a fixed Backups folder under the current user's local application data; it does
        /// not read any stored previous choice.
        /// </summary>
        public string ObtenerUltimaCarpetaRecomendada()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENTATRO",
                "SELNOLIA",
                "Backups"
            );
        }

        private string ObtenerConnectionStringMaster()
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString)
            {
                InitialCatalog = "master"
            };

            return builder.ConnectionString;
        }
        /// <summary>
        /// Size is in megabytes, so a 5,242,880-byte file gives 5. A missing file, or any error
        /// while reading its size, records 0 so that the history entry is still written.
        /// </summary>
        private void RegistrarHistorialSeguro(string nombreArchivo, string ruta, string tipo, bool exitoso)
        {
            decimal tamanoMb;

            try
            {
                tamanoMb =
                    File.Exists(ruta)
                        ? new FileInfo(ruta).Length / 1024m / 1024m
                        : 0;
            }
            catch
            {
                tamanoMb = 0;
            }

            _historyService.RegistrarBackup(
                nombreArchivo,
                ruta,
                tamanoMb,
                tipo,
                exitoso
            );
        }
        /// <summary>
        /// Doubles each closing bracket so the name stays inside the brackets: a]b becomes a]]b,
        /// quoted as [a]]b].
        /// </summary>
        private static string EscapeSqlIdentifier(string identifier)
        {
            return identifier.Replace("]", "]]", StringComparison.Ordinal);
        }

        /// <summary>
        /// SQL Server resolves backup paths on its own machine while this code checks and seals
        /// them locally. So the server's MachineName must match this computer's name, ignoring
        /// case, and IsClustered must be 0; a missing row or a NULL value also fails the check.
        /// </summary>
        private static void RequireLocalSqlFileSystem(SqlConnection connection)
        {
            using var command = new SqlCommand("""
                SELECT CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')),
                       CONVERT(int,SERVERPROPERTY('IsClustered'));
                """, connection) { CommandTimeout = 10 };
            using var values = command.ExecuteReader();
            if (!values.Read() || values.IsDBNull(0) || values.IsDBNull(1)
                || values.GetInt32(1) != 0
                || !string.Equals(values.GetString(0), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Realice el respaldo o la restauracion desde el equipo que aloja SQL. " +
                                                    "No se verificaran archivos de otro servidor usando rutas de esta computadora.");
            }
        }
    }
}
