/*
 * Manages SQL Server logins for network terminals within one configured server and database.
 * PrepareNewAsync creates the shared role once per database, and CreateAsync then adds a login and
 * database user per terminal to that role with a random password. RevokeAsync disables a login and
 * kills its sessions. RotateDisabledAsync and EnableKnownAsync act only on a login that is still
 * disabled, so a revoked terminal can get a new password and then be enabled again. Each operation
 * opens its own connection and checks its database before changing anything.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SELNOLIA.Data.Networking;

/// <summary>Administrative SQL identity lifecycle for network terminals.</summary>
public sealed class TerminalSqlAccounts
{
    /// <summary>
    /// CreateAsync uses this name for its role checks. PrepareNewAsync writes the same name
    /// literally in its SQL, so both must change together.
    /// </summary>
    public const string ApplicationRole = "SELNOLIA_NetworkApplication";
    private readonly Guid serverId;
    private readonly string database;
    private readonly Func<DbConnection> createAdministrativeConnection;
    public TerminalSqlAccounts(Guid serverId, string database, Func<DbConnection> createAdministrativeConnection)
    {
        // A database name longer than 128 characters cannot be a SQL Server identifier. The server
        // and database stored here decide which accounts the other operations accept.
        if (serverId == Guid.Empty || string.IsNullOrWhiteSpace(database) || database.Length > 128)
            throw new ArgumentException("An explicit server and database are required.");
        this.serverId = serverId;
        this.database = database;
        this.createAdministrativeConnection = createAdministrativeConnection ?? throw new ArgumentNullException(nameof(createAdministrativeConnection));
    }

    public async Task<TerminalSqlCredential> CreateAsync(Guid terminalId, CancellationToken cancellationToken = default)
    {
        var login = TerminalSqlAccount.NameFor(serverId, terminalId);
        // 32 random bytes encode to 44 base64 characters, so with the fixed prefix and suffix the
        // password is 49 characters long, within the 128-character parameter size.
        var password = "Tn!" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) + "9a";
        await using var connection = NewConnection();
        await connection.OpenAsync(cancellationToken);
        // This check runs before the transaction starts, so a connection to the wrong database
        // changes nothing.
        await RequireDatabaseAsync(connection, cancellationToken);
        // All checks and creations share this transaction, and nothing is committed unless the
        // final SELECT returns a sid.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = 20;
        // CREATE LOGIN and CREATE USER take no parameters, so names and password are spliced into
        // dynamic SQL through QUOTENAME, which brackets identifiers and single-quotes the password
        // with inner quotes doubled. The batch refuses an existing login or user (51001), a
        // missing role (51002), or a role that is itself a member of another role (51003).
        command.CommandText = """
IF SUSER_ID(@login) IS NOT NULL OR DATABASE_PRINCIPAL_ID(@login) IS NOT NULL
    THROW 51001, 'Terminal SQL principal already exists; no credential was replaced.', 1;
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @role AND type = 'R')
    THROW 51002, 'The SELNOLIA network application role has not been prepared.', 1;
IF EXISTS (SELECT 1 FROM sys.database_role_members WHERE member_principal_id = DATABASE_PRINCIPAL_ID(@role))
    THROW 51003, 'The SELNOLIA application role cannot inherit another database role.', 1;
DECLARE @sql nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@login)
    + N' WITH PASSWORD = ' + QUOTENAME(@password, '''')
    + N', DEFAULT_DATABASE = ' + QUOTENAME(DB_NAME())
    + N', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;';
EXEC sys.sp_executesql @sql;
SET @sql = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login) + N';'
    + N'GRANT CONNECT TO ' + QUOTENAME(@login) + N';'
    + N'ALTER ROLE ' + QUOTENAME(@role) + N' ADD MEMBER ' + QUOTENAME(@login) + N';';
EXEC sys.sp_executesql @sql;
SELECT sid FROM sys.sql_logins WHERE name = @login;
""";
        // A size of 128 fits the login and role names, which are sysname, and the 49-character
        // password.
        Add(command, "@login", DbType.String, login, 128);
        Add(command, "@password", DbType.String, password, 128);
        Add(command, "@role", DbType.String, ApplicationRole, 128);
        // The last statement returns the new login's sid as varbinary. Any other result aborts
        // before commit.
        var sid = await command.ExecuteScalarAsync(cancellationToken) as byte[]
            ?? throw new InvalidOperationException("SQL did not confirm the terminal identity.");
        var account = new TerminalSqlAccount(serverId, terminalId, database, sid);
        await transaction.CommitAsync(cancellationToken);
        return new TerminalSqlCredential(account, password);
    }

    /// <summary>
    /// Disables the login, then repeatedly finds and kills its user sessions, returning only when a
    /// lookup finds none. It throws if sessions remain after eight rounds, leaving the login
    /// disabled.
    /// </summary>
    public async Task RevokeAsync(TerminalSqlAccount account, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Same scope rule as RequireScope: the server id must match exactly and the database name
        // ignoring case.
        if (account.ServerId != serverId || !string.Equals(account.Database, database, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("The terminal belongs to a different SQL scope.");
        await using var connection = NewConnection();
        await connection.OpenAsync(cancellationToken);
        await RequireDatabaseAsync(connection, cancellationToken);
        // The disable step first checks that the name still belongs to the stored sid (51004), so
        // a login recreated under the same name is left alone. This step runs outside any
        // transaction.
        await using (var disable = connection.CreateCommand())
        {
            disable.CommandTimeout = 15;
            disable.CommandText = "IF NOT EXISTS (SELECT 1 FROM sys.sql_logins WHERE name = @login AND sid = @sid)\n    THROW 51004, 'Terminal SQL identity changed; refusing to alter another account.', 1;\nDECLARE @sql nvarchar(max) = N'ALTER LOGIN ' + QUOTENAME(@login) + N' DISABLE;';\nEXEC sys.sp_executesql @sql;";
            Add(disable, "@login", DbType.String, account.LoginName, 128);
            Add(disable, "@sid", DbType.Binary, account.Sid, 85);
            await disable.ExecuteNonQueryAsync(cancellationToken);
        }

        // Each round lists sessions, kills them, then waits 100 ms. A round's kills are confirmed
        // only by the next lookup, so after the eighth wait the loop ends and the exception below
        // is thrown even if that round's kills succeeded.
        for (var pass = 0; pass < 8; pass++)
        {
            var sessions = new List<(int Id, DateTime Login)>();
            await using (var discover = connection.CreateCommand())
            {
                discover.CommandTimeout = 15;
                // original_security_id matches sessions by the sid captured at creation, TOP (256)
                // caps one round's list, and @@SPID excludes this connection's own session.
                discover.CommandText = "SELECT TOP (256) session_id, login_time FROM sys.dm_exec_sessions WHERE is_user_process = 1 AND original_security_id = @sid AND session_id <> @@SPID;";
                Add(discover, "@sid", DbType.Binary, account.Sid, 85);
                await using var reader = await discover.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken)) sessions.Add((Convert.ToInt32(reader.GetValue(0)), reader.GetDateTime(1)));
            }
            if (sessions.Count == 0) return;
            // KILL cannot be parameterized; values are int/datetime from SQL after identity re-check.
            foreach (var session in sessions)
            {
                if (session.Id <= 0) throw new InvalidOperationException("Invalid SQL session identifier.");
                await using var kill = connection.CreateCommand();
                kill.CommandTimeout = 15;
                // The IF EXISTS re-reads the session by id, sid and login time. If the id was
                // reused by a different login after discovery, the KILL is skipped.
                kill.CommandText = "IF EXISTS (SELECT 1 FROM sys.dm_exec_sessions WHERE session_id = @session AND original_security_id = @sid AND login_time = @started AND session_id <> @@SPID) KILL " + session.Id.ToString(CultureInfo.InvariantCulture) + ";";
                Add(kill, "@session", DbType.Int32, session.Id, 0);
                Add(kill, "@sid", DbType.Binary, account.Sid, 85);
                Add(kill, "@started", DbType.DateTime, session.Login, 0);
                await kill.ExecuteNonQueryAsync(cancellationToken);
            }
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
        }
        throw new InvalidOperationException("The login is disabled, but SQL has not confirmed all terminal sessions closed.");
    }

    /// <summary>
    /// Sets a new random password only on a disabled login whose name still maps to the stored sid.
    /// It fails with 51005 if the login is enabled, missing or recreated, and with 51006 if the
    /// database user differs. The returned credential reuses the same account record.
    /// </summary>
    public async Task<TerminalSqlCredential> RotateDisabledAsync(TerminalSqlAccount account, CancellationToken cancellationToken = default)
    {
        RequireScope(account);
        var password = "Tn!" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) + "9a";
        await using var connection = NewConnection();
        await connection.OpenAsync(cancellationToken);
        await RequireDatabaseAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = 20;
        command.CommandText = "IF NOT EXISTS (SELECT 1 FROM sys.sql_logins WHERE name=@login AND sid=@sid AND is_disabled=1)\n    THROW 51005, 'Only the known disabled terminal identity can be rotated.', 1;\nIF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name=@login AND sid=@sid AND type='S')\n    THROW 51006, 'Terminal database identity changed.', 1;\nDECLARE @sql nvarchar(max)=N'ALTER LOGIN '+QUOTENAME(@login)+N' WITH PASSWORD = '+QUOTENAME(@password, '''')+N';';\nEXEC sys.sp_executesql @sql;";
        Add(command, "@login", DbType.String, account.LoginName, 128);
        Add(command, "@sid", DbType.Binary, account.Sid, 85);
        Add(command, "@password", DbType.String, password, 128);
        await command.ExecuteNonQueryAsync(cancellationToken);
        return new TerminalSqlCredential(account, password);
    }

    /// <summary>
    /// Re-enables a login only while it is disabled and both its server login and its database user
    /// still match the stored sid. Calling it on an already enabled login fails with 51005.
    /// </summary>
    public async Task EnableKnownAsync(TerminalSqlAccount account, CancellationToken cancellationToken = default)
    {
        RequireScope(account);
        await using var connection = NewConnection();
        await connection.OpenAsync(cancellationToken);
        await RequireDatabaseAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = "IF NOT EXISTS (SELECT 1 FROM sys.sql_logins WHERE name=@login AND sid=@sid AND is_disabled=1)\n    THROW 51005, 'Known disabled terminal identity required.', 1;\nIF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name=@login AND sid=@sid AND type='S')\n    THROW 51006, 'Terminal database identity changed.', 1;\nDECLARE @sql nvarchar(max)=N'ALTER LOGIN '+QUOTENAME(@login)+N' ENABLE;';\nEXEC sys.sp_executesql @sql;";
        Add(command, "@login", DbType.String, account.LoginName, 128);
        Add(command, "@sid", DbType.Binary, account.Sid, 85);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// The server id must match exactly, while the database name compares ignoring case, as
    /// RequireDatabaseAsync does.
    /// </summary>
    private void RequireScope(TerminalSqlAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (account.ServerId != serverId || !string.Equals(account.Database, database, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("The terminal belongs to a different SQL scope.");
    }

    /// <summary>
    /// Each call must yield a fresh closed connection. An open one is disposed and rejected, since
    /// callers open it themselves and dispose it with await using.
    /// </summary>
    private DbConnection NewConnection()
    {
        var connection = createAdministrativeConnection() ?? throw new InvalidOperationException("Administrative SQL connection unavailable.");
        if (connection.State != ConnectionState.Closed) { connection.Dispose(); throw new InvalidOperationException("The SQL provider must return a new closed connection."); }
        return connection;
    }

    /// <summary>
    /// Asks SQL Server for the connection's current database and rejects a mismatch or a null
    /// result, so a connection string pointing at another database stops the operation before any
    /// change.
    /// </summary>
    private async Task RequireDatabaseAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = "SELECT DB_NAME();";
        if (!string.Equals(await command.ExecuteScalarAsync(cancellationToken) as string, database, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Administrative SQL destination differs from the configured database.");
    }

    /// <summary>
    /// A size of 0 leaves the provider's default. Callers pass 128 for names and passwords and 85
    /// for sids, the largest sid SQL Server stores.
    /// </summary>
    private static void Add(DbCommand command, string name, DbType type, object value, int size = 0)
    {
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.DbType = type;
        p.Value = value;
        if (size != 0) p.Size = size;
        command.Parameters.Add(p);
    }
}

/// <summary>Creates the permanent least-privilege application role in a new database.</summary>
public static class TerminalSqlApplicationRole
{
    /// <summary>
    /// Expects an already open connection, since it never opens one. The database check runs
    /// outside the transaction, and the same command is then reused inside it.
    /// </summary>
    public static async Task PrepareNewAsync(DbConnection administrativeConnection, string expectedDatabase, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(administrativeConnection);
        await using var command = administrativeConnection.CreateCommand();
        command.CommandTimeout = 20;
        command.CommandText = "SELECT DB_NAME();";
        // A blank expected name fails before the query runs. Otherwise DB_NAME() must equal it,
        // ignoring case.
        if (string.IsNullOrWhiteSpace(expectedDatabase) || !string.Equals(await command.ExecuteScalarAsync(cancellationToken) as string, expectedDatabase, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Explicit application database required.");
        await using var transaction = await administrativeConnection.BeginTransactionAsync(cancellationToken);
        command.Transaction = transaction;
        // Refuses with 51010 if the role already exists, so this succeeds once per database and
        // never alters existing grants. On success the role gets CONNECT, VIEW DEFINITION, data
        // and EXECUTE rights on the dbo schema, and BACKUP DATABASE.
        command.CommandText = "IF DATABASE_PRINCIPAL_ID('SELNOLIA_NetworkApplication') IS NOT NULL\n    THROW 51010, 'Existing application role requires review; no grants were changed.', 1;\nCREATE ROLE [SELNOLIA_NetworkApplication] AUTHORIZATION dbo;\nGRANT CONNECT, VIEW DEFINITION TO [SELNOLIA_NetworkApplication];\nGRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE ON SCHEMA::dbo TO [SELNOLIA_NetworkApplication];\nGRANT BACKUP DATABASE TO [SELNOLIA_NetworkApplication];";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
