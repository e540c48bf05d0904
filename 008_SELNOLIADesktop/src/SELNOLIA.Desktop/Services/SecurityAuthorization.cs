/*
 * Guards security administration for the signed-in user held in SessionService.
 * RequireAdministrator checks that the actor is an active administrator who has finished any
 * required password change and holds a wildcard or Seguridad grant. When a transaction is given,
 * it first takes an exclusive application lock owned by that transaction. The password checks read
 * the stored BCrypt hash under update locks. RequireActiveAdministratorRemains counts qualifying
 * administrators inside the caller's transaction and throws when none remain, which leaves the
 * rollback to the caller.
 */
using BCrypt.Net;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public static class SecurityAuthorization
{
    /// <summary>
    /// Persists an audit event through AuditOutbox on the caller's connection and transaction. The
    /// event is stamped with a new id, the session user, the machine name and the UTC time.
    /// </summary>
    internal static void RecordChange(SqlConnection c, SqlTransaction t, string module, string action, string recordId, string detail)
        => AuditOutbox.Persist(c,
            new PendingAuditEvent(Guid.NewGuid(), SessionService.UsuarioId, module, action, detail, recordId, Environment.MachineName, DateTime.UtcNow),
            t);

    public static void RequireAdministrator(SqlConnection connection, SqlTransaction? transaction = null)
    {
        // An id of zero or below means there is no session, so the method throws without querying
        // the database.
        if (SessionService.UsuarioId <= 0) throw new UnauthorizedAccessException("Debe iniciar sesion con una cuenta administradora.");
        // A transaction-owned lock needs a transaction, so without one the lock is skipped and the
        // HOLDLOCK reads below last only for their own statement.
        if (transaction is not null)
        {
            using var serialize = new SqlCommand(
                "DECLARE @Result int; " +
                "EXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Security.Administration',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000; " +
                "SELECT @Result;", connection, transaction);
            // sp_getapplock returns a negative code on timeout, deadlock or error. A second
            // administrative transaction therefore waits up to 5000 ms and then fails here, and
            // the lock is released when the holding transaction ends.
            if (Convert.ToInt32(serialize.ExecuteScalar()) < 0)
                throw new InvalidOperationException("Otra operacion administrativa esta en curso. Intente nuevamente.");
        }
        // The actor must be active, not flagged for a password change (NULL counts as 0), and in
        // an active role whose trimmed, upper-cased name is ADMINISTRADOR. The required grant can
        // come from any of the user's active roles. HOLDLOCK keeps the rows that were read locked
        // until the transaction ends.
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM Usuarios u WITH (HOLDLOCK)\n" +
            "INNER JOIN UsuarioRoles ur WITH (HOLDLOCK) ON ur.UsuarioId = u.UsuarioId\n" +
            "INNER JOIN Roles r WITH (HOLDLOCK) ON r.RolId = ur.RolId\n" +
            "WHERE u.UsuarioId = @Actor AND u.Activo = 1\n" +
            "  AND ISNULL(u.RequiereCambioPassword, 0) = 0 AND r.Activo = 1\n" +
            "  AND UPPER(LTRIM(RTRIM(r.Nombre))) = 'ADMINISTRADOR'\n" +
            "  AND EXISTS(\n" +
            "      SELECT 1 FROM UsuarioRoles accessRole WITH(HOLDLOCK)\n" +
            "      JOIN Roles activeRole WITH(HOLDLOCK) ON activeRole.RolId=accessRole.RolId AND activeRole.Activo=1\n" +
            "      JOIN RolPermisos grants WITH(HOLDLOCK) ON grants.RolId=accessRole.RolId\n" +
            "      JOIN Permisos permission WITH(HOLDLOCK) ON permission.PermisoId=grants.PermisoId AND permission.Activo=1\n" +
            "      WHERE accessRole.UsuarioId=u.UsuarioId\n" +
            "      AND ((permission.Modulo='*' AND permission.Accion='*') OR\n" +
            "           (permission.Modulo='Seguridad' AND permission.Accion IN ('Administrar','*'))));",
            connection, transaction);
        cmd.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
        // A missing, inactive, password-pending or unprivileged user all give zero, and all get
        // the same message.
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
            throw new UnauthorizedAccessException("Esta operacion requiere una cuenta administradora activa con su acceso completado.");
    }

    public static void RequireAdministratorPassword(
        SqlConnection connection,
        string password,
        SqlTransaction? transaction = null)
    {
        // The role check runs first, so an unprivileged session is refused before its password is
        // compared.
        RequireAdministrator(connection, transaction);
        if (!VerifyCurrentPassword(connection, password, transaction))
        {
            throw new UnauthorizedAccessException(
                "Confirme la contrasena actual del administrador para continuar.");
        }
    }

    public static bool VerifyCurrentPassword(
        SqlConnection connection,
        string? password,
        SqlTransaction? transaction = null)
    {
        // A missing session and a blank or whitespace password both return false instead of
        // throwing.
        if (SessionService.UsuarioId <= 0 || string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        // UPDLOCK with HOLDLOCK keeps the user row locked against concurrent updates until the
        // transaction ends.
        using var cmd = new SqlCommand(
            "SELECT PasswordHash FROM Usuarios WITH (UPDLOCK,HOLDLOCK) WHERE UsuarioId=@Actor AND Activo=1;",
            connection,
            transaction);
        cmd.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
        // When the user is missing or inactive the result is null, which becomes an empty string
        // and fails the length test before BCrypt is called.
        var hash = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
        try
        {
            return hash.Length > 0 && BCrypt.Net.BCrypt.Verify(password, hash, hashType: HashType.SHA384);
        }
        catch (SaltParseException)
        {
            // A stored value that cannot be parsed as a BCrypt hash counts as a wrong password
            // rather than an error.
            return false;
        }
    }

    public static void RequireOwnPasswordChange(
        SqlConnection connection,
        int targetId,
        string? currentPassword,
        SqlTransaction? transaction = null)
    {
        // Users may change only their own password here; for example, session user 7 targeting
        // user 9 is refused.
        if (SessionService.UsuarioId <= 0 || targetId != SessionService.UsuarioId)
        {
            throw new UnauthorizedAccessException(
                "Solo puede cambiar su propia contrasena por esta via.");
        }

        // Locks the user's row for update so the flag cannot change before the caller writes the
        // new password in the same transaction.
        using var lockCommand = new SqlCommand(
            "SELECT RequiereCambioPassword FROM Usuarios WITH (UPDLOCK,HOLDLOCK) WHERE UsuarioId=@Actor AND Activo=1;",
            connection,
            transaction);
        lockCommand.Parameters.AddWithValue("@Actor", targetId);
        var value = lockCommand.ExecuteScalar();
        // A missing or inactive user and a NULL flag both stop the change.
        if (value is null or DBNull)
        {
            throw new UnauthorizedAccessException("La cuenta no esta activa.");
        }

        var temporary = Convert.ToBoolean(value);
        // When the account is flagged for a password change, the current password is not asked
        // for; otherwise it must verify.
        if (!temporary && !VerifyCurrentPassword(connection, currentPassword, transaction))
        {
            throw new UnauthorizedAccessException("Debe confirmar su contrasena actual.");
        }
    }

    public static void RequireActiveAdministratorRemains(SqlConnection connection, SqlTransaction transaction)
    {
        // A wildcard or complete six-module security profile is the functional
        // administrator boundary. A user who merely owns the role display name
        // without those exact grants cannot let an operation pass.
        using var remaining = new SqlCommand(
            "SELECT COUNT(*) FROM (\n" +
            "SELECT u.UsuarioId FROM Usuarios u WITH (HOLDLOCK)\n" +
            "INNER JOIN UsuarioRoles ur WITH (HOLDLOCK) ON ur.UsuarioId=u.UsuarioId\n" +
            "INNER JOIN Roles r WITH (HOLDLOCK) ON r.RolId=ur.RolId\n" +
            "INNER JOIN RolPermisos rp WITH (HOLDLOCK) ON rp.RolId=r.RolId\n" +
            "INNER JOIN Permisos p WITH (HOLDLOCK) ON p.PermisoId=rp.PermisoId\n" +
            "WHERE u.Activo=1 AND r.Activo=1 AND UPPER(LTRIM(RTRIM(r.Nombre)))='ADMINISTRADOR'\n" +
            "  AND p.Activo=1\n" +
            "GROUP BY u.UsuarioId\n" +
            "HAVING MAX(CASE WHEN p.Modulo='*' AND p.Accion='*' THEN 1 ELSE 0 END)=1\n" +
            "    OR COUNT(DISTINCT CASE WHEN p.Accion IN ('Administrar','*') AND p.Modulo IN\n" +
            "        ('Seguridad','Usuarios','Roles','Permisos','RolPermisos','UsuarioRoles') THEN p.Modulo END)=6\n" +
            ") administrators;",
            connection,
            transaction);
        // The count includes the caller's uncommitted changes, so zero means those changes removed
        // the last qualifying administrator. Unlike RequireAdministrator, this count ignores the
        // password-change flag. A user with Administrar on only five of the six modules, and no
        // *:* grant, is not counted.
        if (Convert.ToInt32(remaining.ExecuteScalar()) == 0)
            throw new InvalidOperationException("La operacion dejaria el sistema sin administrador activo. No se aplicaron los cambios.");
    }
}
