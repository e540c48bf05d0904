/*
 * Turns a backup file and a target database name into a restore plan, then runs that plan as a
 * guarded in-place restore. Prepare reads the backup's header and file list and the target's
 * current files, and fails unless each backup file maps by id and kind onto an existing target
 * file. Restore takes the target single-user, lets the caller authorize, takes it offline, and
 * restores with REPLACE into the target's own paths. It then returns the database to multi-user,
 * bringing it back online and multi-user if a step throws.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>Prepares and executes destructive SQL restores only after exact validation.</summary>
public sealed record SqlBackupRestorePlan(string Database, string BackupPath, int Position, string Moves);

public static class SqlBackupRestoreService
{
    public static SqlBackupRestorePlan Prepare(SqlConnection master, string backupPath, string database)
    {
        // Zero means no matching full backup; the highest position wins, so full sets at 1 and 3
        // with a log at 2 give 3.
        var position = 0;
        using (var headers = Command(master, "RESTORE HEADERONLY FROM DISK = @Path;", backupPath))
        using (var reader = headers.ExecuteReader()) while (reader.Read())
            if (Convert.ToInt32(reader["BackupType"]) == 1 && string.Equals(Convert.ToString(reader["DatabaseName"]), database, StringComparison.OrdinalIgnoreCase))
                position = Math.Max(position, Convert.ToInt32(reader["Position"]));
        if (position == 0) throw new InvalidOperationException("El archivo no contiene un respaldo completo de la base seleccionada. Restauracion cancelada.");
        // The chosen set is verified before any target state is touched; a failed check throws
        // here and ends Prepare.
        using (var verify = Command(master, "RESTORE VERIFYONLY FROM DISK = @Path WITH FILE = @Position;", backupPath, position)) verify.ExecuteNonQuery();
        // Target files keyed by file_id, holding the sys.master_files type and the current
        // physical path that each MOVE reuses.
        var targets = new Dictionary<int, (int Type, string Path)>();
        using (var files = new SqlCommand("SELECT file_id, type, physical_name FROM sys.master_files WHERE database_id = DB_ID(@Database);", master))
        {
            files.Parameters.AddWithValue("@Database", database);
            using var reader = files.ExecuteReader();
            while (reader.Read()) targets.Add(reader.GetInt32(0), (Convert.ToInt32(reader.GetValue(1)), reader.GetString(2)));
        }
        if (targets.Count == 0) throw new InvalidOperationException("La base destino no existe o sus archivos no son visibles.");
        var moves = new List<string>();
        using (var list = Command(master, "RESTORE FILELISTONLY FROM DISK = @Path WITH FILE = @Position;", backupPath, position))
        using (var reader = list.ExecuteReader()) while (reader.Read())
        {
            var type = Convert.ToString(reader["Type"]) ?? "";
            var id = Convert.ToInt32(reader["FileId"]);
            // A backup file is accepted only if the target has the same id and the matching kind:
            // D needs type 0, L needs type 1, and any other kind is refused.
            if (!targets.TryGetValue(id, out var target) || type == "D" && target.Type != 0 || type == "L" && target.Type != 1 || type != "D" && type != "L")
                throw new InvalidOperationException("Los archivos del respaldo no corresponden a los del destino. Se necesita una restauracion supervisada con rutas explicitas.");
            // Quotes are doubled so the logical name and path stay inside their N'...' literals.
            moves.Add($"MOVE N'{Literal(Convert.ToString(reader["LogicalName"]))}' TO N'{Literal(target.Path)}'");
        }
        if (moves.Count == 0) throw new InvalidOperationException("El respaldo no contiene archivos restaurables.");
        return new SqlBackupRestorePlan(database, backupPath, position, string.Join(", ", moves));
    }

    internal static void Restore(SqlConnection connection, SqlBackupRestorePlan plan, Action<SqlConnection> authorizeExclusive)
    {
        // Doubling ] keeps a name such as a]b inside the brackets as [a]]b].
        var identifier = plan.Database.Replace("]", "]]", StringComparison.Ordinal);
        // These flags record how far the state changes got, so the catch block undoes only what
        // happened.
        var exclusive = false;
        var offline = false;
        try
        {
            // SINGLE_USER is issued from inside the target, and this connection stays as the one
            // session, which the callback then receives.
            connection.ChangeDatabase(plan.Database);
            using (var single = new SqlCommand("ALTER DATABASE [" + identifier + "] SET SINGLE_USER WITH NO_WAIT;", connection) { CommandTimeout = 10 })
                single.ExecuteNonQuery();
            exclusive = true;
            // No destructive restore runs until the caller has authorized
            // the exclusive session.
            authorizeExclusive(connection);
            // Leaves the target before it is taken offline and overwritten.
            connection.ChangeDatabase("master");
            // NO_WAIT fails instead of terminating other sessions; no WITH
            // ROLLBACK is used here.
            using (var offlineCommand = new SqlCommand("ALTER DATABASE [" + identifier + "] SET OFFLINE WITH NO_WAIT;", connection) { CommandTimeout = 10 })
                offlineCommand.ExecuteNonQuery();
            // From here a failure would leave the database offline, so the catch must bring it
            // back online.
            offline = true;
            using var command = Command(connection, $"RESTORE DATABASE [{identifier}] FROM DISK = @Path WITH FILE = @Position, REPLACE, RECOVERY, {plan.Moves};", plan.BackupPath, plan.Position);
            command.ExecuteNonQuery();
            // RECOVERY brings the restored database online, leaving only multi-user access to
            // restore.
            offline = false;
        }
        catch (Exception first)
        {
            // A failure before SINGLE_USER succeeded leaves nothing to undo.
            if (exclusive)
            {
                // Rollback order is master, then ONLINE if needed, then MULTI_USER; if any of it
                // fails, both errors are raised together.
                try { connection.ChangeDatabase("master"); if (offline) { using var online = new SqlCommand("ALTER DATABASE [" + identifier + "] SET ONLINE WITH NO_WAIT;", connection) { CommandTimeout = 10 }; online.ExecuteNonQuery(); } SetMultiUser(connection, identifier); }
                catch (Exception second) { throw new AggregateException("La restauracion fallo y no se pudo devolver la base a MULTI_USER.", first, second); }
            }
            throw;
        }
        SetMultiUser(connection, identifier);
    }

    private static void SetMultiUser(SqlConnection master, string identifier)
    {
        using var multi = new SqlCommand("ALTER DATABASE [" + identifier + "] SET MULTI_USER WITH NO_WAIT;", master) { CommandTimeout = 10 };
        multi.ExecuteNonQuery();
    }

    private static SqlCommand Command(SqlConnection connection, string sql, string path, int? position = null)
    {
        // Backup reads and the restore get 600 seconds, unlike the 10-second state changes.
        var command = new SqlCommand(sql, connection) { CommandTimeout = 600 };
        command.Parameters.AddWithValue("@Path", path);
        // HEADERONLY passes no position, so @Position is added only when given.
        if (position is not null) command.Parameters.AddWithValue("@Position", position.Value);
        return command;
    }

    private static string Literal(string text) => text.Replace("'", "''", StringComparison.Ordinal);
}
