/*
 * Checks whether a SQL Server database is ready for the operating account, and coordinates schema
 * preparation between machines. RequireColumns counts how many of the named columns are visible on
 * a user table, and throws DatabaseMaintenanceRequiredException unless every one is found.
 * DatabaseSchemaAccess reports whether the current login is sysadmin or db_owner, or holds CONTROL
 * on the database. DatabaseSchemaLock takes an exclusive, session-owned application lock when it
 * is constructed and releases it on Dispose. Because the lock belongs to the session, the same
 * connection must stay open from construction until disposal.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace SELNOLIA.Desktop.Services;

internal static class DatabaseOperationalSchema
{
    internal static void RequireColumns(
        SqlConnection connection,
        string table,
        params string[] columns)
    {
        // Duplicates are rejected because the check compares a count: with ["Id","id"],
        // sys.columns would return one row, so the count of 1 would never equal 2.
        if (columns.Length == 0 || columns
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() != columns.Length)
            throw new ArgumentException(
                "Defina columnas requeridas distintas.");

        // Builds one placeholder per column, so three columns give "@Column0,@Column1,@Column2",
        // and every name is sent as a parameter.
        var placeholders = string.Join(
            ",",
            columns.Select((_, index) => "@Column" + index));
        // OBJECT_ID with 'U' resolves only user tables. A missing or invisible table yields NULL,
        // which matches no rows, so the count is 0 and the check below fails.
        using var command = new SqlCommand(
            "SELECT COUNT(*) FROM sys.columns\n" +
            "WHERE object_id=OBJECT_ID(@Table,'U') AND name IN (" +
            placeholders + ");",
            connection);
        command.Parameters.AddWithValue("@Table", table);
        for (var index = 0; index < columns.Length; index++)
            command.Parameters.AddWithValue(
                "@Column" + index,
                columns[index]);

        var visible = Convert.ToInt32(command.ExecuteScalar());
        // Passes only when every requested name matched a column. Names are compared under the
        // database collation.
        if (visible != columns.Length)
            throw new DatabaseMaintenanceRequiredException(
                new InvalidOperationException(
                    "El esquema requerido de " + table +
                    " no esta completo o no es visible."));
    }
}

/// <summary>
/// Wraps the failure that caused it and carries a fixed message telling an administrator to apply
/// pending updates and check permissions.
/// </summary>
public sealed class DatabaseMaintenanceRequiredException :
    InvalidOperationException
{
    public DatabaseMaintenanceRequiredException(Exception innerException) :
        base("La cuenta SQL de operacion no puede preparar esta base. Un " +
             "administrador debe aplicar las actualizaciones pendientes y " +
             "verificar los permisos antes de iniciar. Se conserva la " +
             "conexion configurada.", innerException)
    {
    }
}

internal static class DatabaseSchemaAccess
{
    /// <summary>
    /// Returns true when any one of the three checks returns 1.
    /// </summary>
    internal static bool CanMaintain(SqlConnection connection)
    {
        using var command = new SqlCommand(
            "SELECT CASE WHEN IS_SRVROLEMEMBER('sysadmin')=1\n" +
            "    OR IS_MEMBER('db_owner')=1\n" +
            "    OR HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CONTROL')=1\n" +
            "    THEN 1 ELSE 0 END;",
            connection);
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }
}

internal sealed class DatabaseSchemaLock : IDisposable
{
    private readonly SqlConnection _connection;

    public DatabaseSchemaLock(SqlConnection connection)
    {
        _connection = connection;
        // sp_getapplock waits up to 60000 ms for the lock. It returns a negative code on timeout
        // or failure, and 0 or 1 when the lock is granted. The Session owner keeps the lock
        // outside any transaction until it is released.
        const string acquire =
            "DECLARE @Result int;\n" +
            "EXEC @Result = sys.sp_getapplock\n" +
            "    @Resource = N'SELNOLIA_SCHEMA_INITIALIZATION',\n" +
            "    @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 60000;\n" +
            "SELECT @Result;";
        // The 75-second command timeout is longer than the 60-second lock wait, so sp_getapplock
        // can report a timeout before the client cancels the command.
        using var command = new SqlCommand(acquire, connection)
        {
            CommandTimeout = 75
        };
        // A negative result means another session holds the lock, so construction fails and no
        // instance is returned to dispose.
        if (Convert.ToInt32(command.ExecuteScalar()) < 0)
            throw new InvalidOperationException(
                "Otro equipo esta preparando la base de datos. Reintente el inicio cuando termine.");
    }

    public void Dispose()
    {
        // The release has to run on the same open session that took the lock, so a closed
        // connection is skipped.
        if (_connection.State != ConnectionState.Open) return;
        using var command = new SqlCommand(
            "EXEC sys.sp_releaseapplock @Resource = N'SELNOLIA_SCHEMA_INITIALIZATION', @LockOwner = 'Session';",
            _connection);
        command.ExecuteNonQuery();
    }
}
