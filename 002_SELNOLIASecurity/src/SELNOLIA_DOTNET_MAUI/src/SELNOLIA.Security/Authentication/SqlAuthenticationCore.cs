/*
 * Authenticates a login against SQL Server tables inside one transaction. It takes a shared
 * application lock, reads the user row together with one active company, role and branch, then
 * checks the account state, the lockout time and the BCrypt hash. A wrong password raises the
 * failure counter and locks the account once the counter reaches the maximum. A correct one resets
 * the counter and records the access time. The caller passes an open connection and an audit
 * callback, which runs inside the same transaction just before each commit.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace SELNOLIA.Security.Authentication;

public static class SqlAuthenticationCore
{
    /// <summary>
    /// When the counter reaches this value, BloqueadoHasta is set to MinutosBloqueo minutes after
    /// the database clock.
    /// </summary>
    private const int MaxIntentosFallidos = 6;
    private const int MinutosBloqueo = 30;
    public const string InvalidCredentials = "Usuario o contrasena incorrectos.";

    /// <summary>
    /// The login is measured after trimming, but the password is not; whitespace-only values are
    /// rejected.
    /// </summary>
    public static bool ValidInput(string user, string password) =>
        !string.IsNullOrWhiteSpace(user) && user.Trim().Length <= 150 &&
        !string.IsNullOrWhiteSpace(password) && password.Length <= 1024;

    /// <summary>
    /// Needs an open connection. Bad input returns before any database call. Lock timeouts and
    /// duplicate logins throw instead of returning a result.
    /// </summary>
    public static AuthenticationResult Authenticate(SqlConnection connection, string usuarioLogin,
        string password, Action<SqlConnection, SqlTransaction, int, bool> persistAudit)
    {
        ArgumentNullException.ThrowIfNull(persistAudit);
        if (!ValidInput(usuarioLogin, password))
            return new(Message: InvalidCredentials);
        using var transaction = connection.BeginTransaction();
        // sp_getapplock returns a negative code when the lock is not granted within 5000 ms.
        // Shared mode lets logins run side by side, while an incompatible holder of the same
        // resource blocks them. The lock belongs to the transaction, so commit or rollback
        // releases it.
        using (var authLock = new SqlCommand("""
            DECLARE @Result int;
            EXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Security.Administration',
                @LockMode='Shared',@LockOwner='Transaction',@LockTimeout=5000;
            SELECT @Result;
            """, connection, transaction))
        if (Convert.ToInt32(authLock.ExecuteScalar()) < 0)
            throw new InvalidOperationException("Hay una operacion de seguridad en curso. Intente nuevamente.");
        // UPDLOCK and HOLDLOCK keep the user row locked until commit, so concurrent attempts on
        // one account run one after another. The user's own active company wins; a user with no
        // company gets the lowest active EmpresaId. The role prefers 'Administrador' and then the
        // lowest RolId. GETDATE is read so the lockout check uses the server clock.
        using var lookup = new SqlCommand("""
            SELECT u.UsuarioId,u.Nombre,u.UsuarioLogin,u.PasswordHash,u.Activo,
                ISNULL(u.IntentosFallidos,0),u.BloqueadoHasta,ISNULL(rol.RolId,0),
                ISNULL(rol.Nombre,''),ISNULL(empresa.Nombre,''),ISNULL(s.SucursalId,0),
                ISNULL(u.RequiereCambioPassword,0),GETDATE(),ISNULL(u.EmpresaId,0)
            FROM dbo.Usuarios u WITH(UPDLOCK,HOLDLOCK)
            OUTER APPLY(
                SELECT TOP 1 e.EmpresaId,e.Nombre FROM dbo.Empresas e WITH(HOLDLOCK)
                WHERE e.Activo=1 AND (u.EmpresaId IS NULL OR e.EmpresaId=u.EmpresaId)
                ORDER BY CASE WHEN e.EmpresaId=u.EmpresaId THEN 0 ELSE 1 END,e.EmpresaId
            ) empresa
            OUTER APPLY(
                SELECT TOP 1 r.RolId,r.Nombre FROM dbo.UsuarioRoles ur WITH(HOLDLOCK)
                JOIN dbo.Roles r WITH(HOLDLOCK) ON r.RolId=ur.RolId
                WHERE ur.UsuarioId=u.UsuarioId AND r.Activo=1
                ORDER BY CASE WHEN r.Nombre='Administrador' THEN 0 ELSE 1 END,r.RolId
            ) rol
            OUTER APPLY(
                SELECT TOP 1 su.SucursalId FROM dbo.Sucursales su WITH(HOLDLOCK)
                WHERE su.EmpresaId=empresa.EmpresaId AND su.Activo=1 ORDER BY su.SucursalId
            ) s WHERE u.UsuarioLogin=@Login;
            """, connection, transaction);
        lookup.Parameters.AddWithValue("@Login", usuarioLogin.Trim());
        int id, attempts;
        string hash;
        bool active;
        DateTime? lockedUntil;
        DateTime databaseTime;
        AuthenticationResult found;
        using (var reader = lookup.ExecuteReader())
        {
            // An unknown login gets the generic message with no audit, and disposing the
            // uncommitted transaction rolls it back.
            if (!reader.Read()) return new(Message: InvalidCredentials);
            id = reader.GetInt32(0);
            found = new(id, reader.GetString(1), reader.GetString(2), reader.GetInt32(7),
                reader.GetString(8), reader.GetString(9), reader.GetInt32(10),
                reader.GetBoolean(11), "Acceso verificado.", reader.GetInt32(13));
            hash = reader.GetString(3);
            active = reader.GetBoolean(4);
            attempts = reader.GetInt32(5);
            lockedUntil = reader.IsDBNull(6) ? null : reader.GetDateTime(6);
            databaseTime = reader.GetDateTime(12);
            // A second row for the same login aborts the attempt instead of picking one.
            if (reader.Read()) throw new InvalidOperationException("La identidad de acceso requiere revision.");
        }
        // An inactive user, or one with an inactive company or no role or branch, is rejected
        // without counting an attempt and with the same message as a wrong password.
        if (!active || found.RolId <= 0 || found.SucursalId <= 0 || string.IsNullOrWhiteSpace(found.Empresa))
            return new(Message: InvalidCredentials);
        // A lock time equal to the database time counts as expired.
        if (lockedUntil is not null && lockedUntil > databaseTime)
            return new(Message: "Cuenta bloqueada temporalmente por seguridad. Intente mas tarde.");
        bool valid;
        // A malformed stored hash is treated as a wrong password rather than an error.
        try { valid = BCrypt.Net.BCrypt.Verify(password, hash); }
        catch (Exception ex) when (ex is BCrypt.Net.SaltParseException or ArgumentException) { valid = false; }
        if (!valid)
        {
            // Si el bloqueo ya expiro, este intento inicia un contador nuevo.
            if (lockedUntil is not null && lockedUntil <= databaseTime) attempts = 0;
            // Example: 5 stored failures give 6, which locks the account. A stale 6 whose lock has
            // expired is reset first and becomes 1. Negative stored values count as 0.
            int next = Math.Min(MaxIntentosFallidos, Math.Max(0, attempts) + 1);
            // Matching on PasswordHash makes the update fail if the hash changed after it was
            // read.
            using var miss = new SqlCommand("""
                UPDATE dbo.Usuarios SET IntentosFallidos=@Attempts,
                    BloqueadoHasta=CASE WHEN @Attempts>=@Max THEN DATEADD(minute,@Minutes,GETDATE()) ELSE NULL END
                WHERE UsuarioId=@Actor AND Activo=1 AND PasswordHash=@Hash;
                """, connection, transaction);
            miss.Parameters.AddWithValue("@Attempts", next);
            miss.Parameters.AddWithValue("@Max", MaxIntentosFallidos);
            miss.Parameters.AddWithValue("@Minutes", MinutosBloqueo);
            miss.Parameters.AddWithValue("@Actor", id);
            miss.Parameters.AddWithValue("@Hash", hash);
            // Throwing here leaves the transaction uncommitted, so the counter change is rolled
            // back.
            if (miss.ExecuteNonQuery() != 1) throw new InvalidOperationException("La cuenta cambio durante la autenticacion.");
            persistAudit(connection, transaction, id, false);
            transaction.Commit();
            // The text repeats 30 and 6, matching MinutosBloqueo and MaxIntentosFallidos.
            return next >= MaxIntentosFallidos
                ? new(Message: "Cuenta bloqueada por seguridad durante 30 minutos por exceder 6 intentos fallidos.")
                : new(Message: InvalidCredentials);
        }
        // Checks the lock expiry again against the database clock at update time.
        using var command = new SqlCommand("""
            UPDATE dbo.Usuarios SET IntentosFallidos=0,BloqueadoHasta=NULL,UltimoAcceso=GETDATE()
            WHERE UsuarioId=@Actor AND Activo=1 AND PasswordHash=@Hash
                AND (BloqueadoHasta IS NULL OR BloqueadoHasta<=GETDATE());
            """, connection, transaction);
        command.Parameters.AddWithValue("@Actor", id);
        command.Parameters.AddWithValue("@Hash", hash);
        if (command.ExecuteNonQuery() != 1) throw new UnauthorizedAccessException("La cuenta ya no permite iniciar sesion.");
        persistAudit(connection, transaction, id, true);
        transaction.Commit();
        // CredentialStamp is the uppercase hex SHA-256 (64 characters) of the stored hash's UTF-16
        // bytes. It is kept out of JSON and out of ToString.
        return found with { CredentialStamp = Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(hash))) };
    }

    /// <summary>
    /// The default values describe a failed attempt, so new(Message: ...) is a failure result.
    /// </summary>
    public sealed record AuthenticationResult(
        int UsuarioId = 0, 
        string Nombre = "", 
        string Usuario = "", 
        int RolId = 0,
        string Rol = "", 
        string Empresa = "", 
        int SucursalId = 0, 
        bool RequiereCambioPassword = false,
        string Message = InvalidCredentials, 
        int BoundCompanyId = 0, 
        [property: JsonIgnore] string CredentialStamp = "")
    {
        /// <summary>
        /// Success depends only on a positive UsuarioId.
        /// </summary>
        public bool Succeeded => UsuarioId > 0;

        /// <summary>
        /// Shows only the two flags, keeping the identity fields and the stamp out of logs.
        /// </summary>
        public override string ToString() =>
            $"AuthenticationResult {{ Succeeded = {Succeeded}, RequiresPasswordChange = {RequiereCambioPassword} }}";
    }
}
