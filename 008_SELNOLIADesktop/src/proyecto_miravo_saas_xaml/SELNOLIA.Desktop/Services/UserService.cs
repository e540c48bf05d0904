/*
 * Manages user accounts in SQL Server: searching, creating, editing, soft-deleting, password
 * changes, temporary access resets and role or administrator lookups. Every write method validates
 * its input first, then opens its own connection and transaction, calls a SecurityAuthorization
 * check, does its reads and writes, records an audit entry through Audit, and commits. Any
 * exception before the commit leaves the transaction uncommitted, so it is rolled back when
 * disposed. New passwords are checked by ValidarPasswordSegura and hashed with BCrypt at work
 * factor 12 before the database is touched. The current user comes from SessionService.UsuarioId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class UserService
{
    /// <summary>
    /// Delegate returned by DatabaseService.BindConnection. The property below calls it on every
    /// access, so each method connects with whatever string the delegate yields at that moment.
    /// </summary>
    private readonly Func<string> _connection;
    private string _connectionString => _connection();

    /// <summary>
    /// A null argument is passed straight to BindConnection, which decides what it resolves to.
    /// </summary>
    public UserService(string? connectionString = null) { _connection = DatabaseService.BindConnection(connectionString); }

    /// <summary>
    /// Returns both active and inactive users, because the query has no Activo filter. With the
    /// default empty filter the pattern is "%%", which matches every row whose Nombre or
    /// UsuarioLogin is non-null.
    /// </summary>
    public List<UserModel> ObtenerUsuarios(string filtro = "")
    {
        List<UserModel> usuarios = new();

        using (SqlConnection connection = new(_connectionString))
        {
            connection.Open();

            string sql = @"
        SELECT
            UsuarioId,
            EmpresaId,
            Nombre,
            UsuarioLogin,
            Correo,
            Activo,
            FechaCreacion
        FROM Usuarios
        WHERE
            Nombre LIKE @Filtro
            OR UsuarioLogin LIKE @Filtro
        ORDER BY Nombre";

            using (SqlCommand command = new(sql, connection))
            {
                // The wildcards go into the parameter value, not the SQL text. For example, "ana"
                // becomes "%ana%". Any % or _ typed into filtro still acts as a LIKE wildcard.
                command.Parameters.AddWithValue(
                    "@Filtro",
                    "%" + filtro + "%"
                );

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are read by ordinal in SELECT order. A null EmpresaId maps to
                        // null and a null Correo maps to "". Nombre and UsuarioLogin are read
                        // without null checks.
                        usuarios.Add(new UserModel
                        {
                            UsuarioId = reader.GetInt32(0),
                            EmpresaId = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                            Nombre = reader.GetString(2),
                            UsuarioLogin = reader.GetString(3),
                            Correo = reader.IsDBNull(4) ? "" : reader.GetString(4),
                            Activo = reader.GetBoolean(5),
                            FechaCreacion = reader.GetDateTime(6)
                        });
                    }

                    return usuarios;
                }
            }
        }
    }

    public bool CrearUsuario(
        string nombre,
        string usuario,
        string password,
        string correo,
        int rolId)
    {
        // Values are trimmed before validation and storage, so " ana " is saved as "ana". A null
        // argument throws NullReferenceException here.
        nombre = nombre.Trim();
        usuario = usuario.Trim();
        correo = correo.Trim();

        // All field and password checks run before a connection opens, so invalid input never
        // reaches the database.
        ValidarDatosUsuario(nombre, usuario, correo);
        ValidarPasswordSegura(password);

        if (rolId <= 0)
        {
            throw new ArgumentException("Debe seleccionar un rol para que el usuario pueda iniciar sesión.");
        }

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        // Authorization runs inside the transaction, before any read or write.
        SecurityAuthorization.RequireAdministrator(connection, transaction);

        // The UPDLOCK/HOLDLOCK lookup keeps the matching range locked until commit. This stops a
        // concurrent create with the same login from passing this check before the insert. Passing
        // null excludes no user.
        if (ExisteUsuarioLogin(connection, usuario, null, transaction))
        {
            throw new InvalidOperationException("Ya existe una cuenta con ese nombre de usuario. Use un usuario único.");
        }

        if (!RolActivoExiste(connection, rolId, transaction))
        {
            throw new InvalidOperationException("El rol seleccionado no existe o está inactivo.");
        }

        string passwordHash = BCrypt.Net.BCrypt.HashPassword(password, workFactor: 12, enhancedEntropy: false);

        // New accounts start active, with zero failed attempts, no forced password change, and not
        // flagged as master. SCOPE_IDENTITY returns the id generated in this scope, which the role
        // link below needs.
        const string sqlUsuario = @"
        INSERT INTO Usuarios
        (
            Nombre,
            UsuarioLogin,
            PasswordHash,
            Correo,
            Activo,
            IntentosFallidos,
            FechaCreacion,
            RequiereCambioPassword,
            EsCuentaMaestra
        )
        VALUES
        (
            @Nombre,
            @UsuarioLogin,
            @PasswordHash,
            @Correo,
            1,
            0,
            GETDATE(),
            0,
            0
        );

        SELECT CAST(SCOPE_IDENTITY() AS int);";

        using var commandUsuario = new SqlCommand(sqlUsuario, connection, transaction);
        commandUsuario.Parameters.AddWithValue("@Nombre", nombre);
        commandUsuario.Parameters.AddWithValue("@UsuarioLogin", usuario);
        commandUsuario.Parameters.AddWithValue("@PasswordHash", passwordHash);
        commandUsuario.Parameters.AddWithValue("@Correo", correo);

        int usuarioId = Convert.ToInt32(commandUsuario.ExecuteScalar());

        const string sqlRol = @"INSERT INTO UsuarioRoles (UsuarioId, RolId)
VALUES (@UsuarioId, @RolId);";

        using var commandRol = new SqlCommand(sqlRol, connection, transaction);
        commandRol.Parameters.AddWithValue("@UsuarioId", usuarioId);
        commandRol.Parameters.AddWithValue("@RolId", rolId);

        // The role link is inserted in the same transaction, so if it fails the user row is rolled
        // back as well.
        commandRol.ExecuteNonQuery();

        Audit(connection, transaction, "Crear", usuarioId, $"Usuario creado con rol inicial #{rolId}: {usuario}");
        // The commit happens only after the audit entry is written. Failures surface as
        // exceptions, so this method never returns false.
        transaction.Commit();
        return true;
    }

    public bool ActualizarUsuario(
        int usuarioId,
        string nombre,
        string usuario,
        string correo)
    {
        // The id check runs before trimming or any database work.
        if (usuarioId <= 0)
        {
            throw new ArgumentException("Seleccione un usuario válido para editar.");
        }

        nombre = nombre.Trim();
        usuario = usuario.Trim();
        correo = correo.Trim();

        ValidarDatosUsuario(nombre, usuario, correo);

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        SecurityAuthorization.RequireAdministrator(connection, transaction);

        // Passing usuarioId keeps the user's own current login from counting as a duplicate. The
        // SQL compares logins trimmed and upper-cased, so "Ana" and "ana " conflict.
        if (ExisteUsuarioLogin(connection, usuario, usuarioId, transaction))
        {
            throw new InvalidOperationException("Ya existe otra cuenta con ese nombre de usuario. Use un usuario único.");
        }

        // The update matches no row when the id does not exist, the account is inactive, or it is
        // a master account. In those cases the method returns false and writes no audit entry.
        const string sql = @"UPDATE Usuarios
SET Nombre = @Nombre,
    UsuarioLogin = @UsuarioLogin,
    Correo = @Correo
WHERE UsuarioId = @UsuarioId
  AND Activo = 1
  AND EsCuentaMaestra = 0;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Nombre", nombre);
        command.Parameters.AddWithValue("@UsuarioLogin", usuario);
        command.Parameters.AddWithValue("@Correo", correo);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);

        bool updated = command.ExecuteNonQuery() == 1;

        if (updated)
        {
            Audit(connection, transaction, "Editar", usuarioId, "Usuario editado: " + usuario);
        }
        transaction.Commit();
        return updated;
    }

    public bool EliminarUsuario(int usuarioId, string passwordAdministrador)
    {
        // Self-deactivation is refused before any connection opens.
        if (usuarioId == SessionService.UsuarioId)
        {
            throw new InvalidOperationException(
                "No puede desactivar su propia cuenta mientras mantiene una sesión activa.");
        }

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        // Deactivation requires the administrator to re-enter a password, checked inside the same
        // transaction.
        SecurityAuthorization.RequireAdministratorPassword(
            connection, passwordAdministrador, transaction);

        // This is a soft delete: the row stays and only Activo is cleared.
        const string sql = @"
            UPDATE Usuarios
            SET Activo = 0
            WHERE UsuarioId = @UsuarioId
              AND EsCuentaMaestra = 0 AND Activo = 1;
        ";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);

        // If no row was affected (master, missing or already inactive), the exception aborts the
        // transaction.
        if (command.ExecuteNonQuery() <= 0)
        {
            throw new InvalidOperationException(
                "No fue posible eliminar el usuario. La cuenta puede ser maestra, inexistente o ya estar inactiva.");
        }

        // This runs after the UPDATE inside the transaction, so it sees the account as already
        // inactive. If it throws, the deactivation is rolled back.
        SecurityAuthorization.RequireActiveAdministratorRemains(connection, transaction);

        Audit(connection, transaction, "Eliminar", usuarioId, "Usuario desactivado por administrador.");
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Shared rule for every password-setting path. For example, "Abcdefgh1!" passes, but
    /// "abcdefgh1!" fails for lack of an uppercase letter. Whitespace counts as a symbol because it
    /// is neither a letter nor a digit, and char.IsUpper/IsLower accept non-ASCII letters. A null
    /// password throws at Length.
    /// </summary>
    public static void ValidarPasswordSegura(string password)
    {
        if (password.Length < 10
            || !password.Any(char.IsUpper)
            || !password.Any(char.IsLower)
            || !password.Any(char.IsDigit)
            || !password.Any(ch => !char.IsLetterOrDigit(ch)))
        {
            throw new ArgumentException(
                "La contraseña debe tener al menos 10 caracteres e incluir mayúscula, minúscula, número y símbolo.");
        }
    }

    /// <summary>
    /// passwordActual defaults to "" and is handed to RequireOwnPasswordChange, which decides
    /// whether that is accepted.
    /// </summary>
    public bool CambiarPassword(int usuarioId, string nuevaPassword, string passwordActual = "")
    {
        ValidarPasswordSegura(nuevaPassword);
        string passwordHash = BCrypt.Net.BCrypt.HashPassword(
            nuevaPassword, workFactor: 12, enhancedEntropy: false);

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        SecurityAuthorization.RequireOwnPasswordChange(connection, usuarioId, passwordActual, transaction);

        // Besides the hash, this clears the forced-change flag, the failed-attempt counter and any
        // lockout time.
        const string sql = @"UPDATE Usuarios
SET PasswordHash = @PasswordHash,
    RequiereCambioPassword = 0,
    IntentosFallidos = 0,
    BloqueadoHasta = NULL
WHERE UsuarioId = @UsuarioId
  AND Activo = 1;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@PasswordHash", passwordHash);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);

        var updated = command.ExecuteNonQuery() == 1;
        // Pending recovery entries are invalidated only when the password row actually changed.
        if (updated)
        {
            InvalidateRecovery(connection, transaction, usuarioId);
            Audit(connection, transaction, "CambiarPasswordPropia", usuarioId,
                "Contrasena propia actualizada; recuperaciones anteriores invalidadas.");
        }
        transaction.Commit();
        return updated;
    }

    public bool CambiarPasswordYCorreoRecuperacion(int usuarioId, string nuevaPassword,
        string correoRecuperacion, string passwordActual = "")
    {
        ValidarPasswordSegura(nuevaPassword);
        string correo = correoRecuperacion.Trim();
        // An empty recovery email is allowed. The SQL CASE then keeps the stored Correo, so "   "
        // trims to "" and leaves the email unchanged.
        if (!string.IsNullOrWhiteSpace(correo) && !CorreoValido(correo))
            throw new ArgumentException("Ingrese un correo de recuperación válido o deje el campo vacío.");

        string passwordHash = BCrypt.Net.BCrypt.HashPassword(nuevaPassword, workFactor: 12, enhancedEntropy: false);
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        SecurityAuthorization.RequireOwnPasswordChange(connection, usuarioId, passwordActual, transaction);

        const string sql = @"UPDATE Usuarios
SET PasswordHash = @PasswordHash,
    Correo = CASE WHEN @Correo = '' THEN Correo ELSE @Correo END,
    RequiereCambioPassword = 0,
    IntentosFallidos = 0,
    BloqueadoHasta = NULL
WHERE UsuarioId = @UsuarioId
  AND Activo = 1;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@PasswordHash", passwordHash);
        command.Parameters.AddWithValue("@Correo", correo);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);

        var updated = command.ExecuteNonQuery() == 1;
        if (updated)
        {
            InvalidateRecovery(connection, transaction, usuarioId);
            Audit(connection, transaction, "CambiarPasswordCorreoPropios", usuarioId,
                "Contrasena/correo propios actualizados; recuperaciones anteriores invalidadas.");
        }
        transaction.Commit();
        return updated;
    }

    public string ObtenerCorreoUsuario(int usuarioId)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        const string sql = @"SELECT ISNULL(Correo, '')
FROM Usuarios
WHERE UsuarioId = @UsuarioId
  AND Activo = 1;";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        // A null Correo comes back as "" through ISNULL. A missing or inactive user gives a null
        // scalar, which Convert.ToString also turns into "".
        return Convert.ToString(command.ExecuteScalar()) ?? "";
    }

    /// <summary>
    /// Administrative reset. The caller decides through requiereCambioPassword whether the user
    /// must change the password at next login.
    /// </summary>
    public bool CambiarPasswordAdministrativo(
        int usuarioId,
        string nuevaPassword,
        bool requiereCambioPassword,
        string passwordAdministrador = "")
    {
        ValidarPasswordSegura(nuevaPassword);

        string passwordHash = BCrypt.Net.BCrypt.HashPassword(
            nuevaPassword,
            workFactor: 12,
            enhancedEntropy: false);

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        SecurityAuthorization.RequireAdministratorPassword(
            connection, passwordAdministrador, transaction);

        const string sql = @"UPDATE Usuarios
SET PasswordHash = @PasswordHash,
    RequiereCambioPassword = @RequiereCambioPassword,
    IntentosFallidos = 0,
    BloqueadoHasta = NULL
WHERE UsuarioId = @UsuarioId
  AND Activo = 1;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@PasswordHash", passwordHash);
        command.Parameters.AddWithValue("@RequiereCambioPassword", requiereCambioPassword);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        var updated = command.ExecuteNonQuery() == 1;
        if (updated)
        {
            InvalidateRecovery(connection, transaction, usuarioId);
            Audit(connection, transaction, "CambiarPasswordAdministrativa", usuarioId,
                "Contrasena restablecida con reautenticacion administrativa.");
        }
        transaction.Commit();
        return updated;
    }

    /// <summary>
    /// Returns the temporary password in plain text to the caller; only its BCrypt hash is stored.
    /// </summary>
    public string RestablecerAccesoTemporal(int usuarioId, bool reactivarSiEstaInactivo = false,
        string passwordAdministrador = "")
    {
        if (usuarioId <= 0)
            throw new ArgumentException("Seleccione una cuenta válida.");

        // The format is "Tr!", a random number from 1000 to 9999, and 8 lowercase hex characters
        // from 4 random bytes. For example, "Tr!4821" + "0a3fbc19" gives 15 characters. It always
        // contains an uppercase letter, a lowercase letter, a digit and a symbol.
        string passwordTemporal = "Tr!" +
            System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 10000) +
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4))
                .ToLowerInvariant();
        ValidarPasswordSegura(passwordTemporal);

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        SecurityAuthorization.RequireAdministratorPassword(
            connection, passwordAdministrador, transaction);

        // UPDLOCK/HOLDLOCK locks the row until commit, so Activo cannot change between this read
        // and the update below.
        const string sqlUsuario = @"SELECT UsuarioLogin, Activo
FROM Usuarios WITH(UPDLOCK,HOLDLOCK)
WHERE UsuarioId = @UsuarioId;";
        string usuario;
        bool activo;
        using (var command = new SqlCommand(sqlUsuario, connection, transaction))
        {
            command.Parameters.AddWithValue("@UsuarioId", usuarioId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException("La cuenta seleccionada no existe.");
            usuario = reader.GetString(0);
            activo = reader.GetBoolean(1);
        }
        // An inactive account is only reset when the caller explicitly asks for reactivation.
        if (!activo && !reactivarSiEstaInactivo)
            throw new InvalidOperationException(
                "La cuenta está inactiva. Use reactivar y restablecer acceso con confirmación de administrador.");

        // The batch sets a forced password change and optionally reactivates the account. It
        // captures @@ROWCOUNT right after the user update, because the recovery UPDATE would
        // overwrite it. It then returns that captured count.
        const string sqlAcceso = @"DECLARE @Actualizados int;
UPDATE Usuarios
SET PasswordHash = @PasswordHash,
    Activo = CASE WHEN @Reactivar = 1 THEN 1 ELSE Activo END,
    RequiereCambioPassword = 1,
    IntentosFallidos = 0,
    BloqueadoHasta = NULL
WHERE UsuarioId = @UsuarioId
  AND (Activo = 1 OR @Reactivar = 1);
SET @Actualizados = @@ROWCOUNT;

UPDATE RecuperacionPassword
SET Usado = 1
WHERE UsuarioId = @UsuarioId
  AND Usado = 0;
SELECT @Actualizados;";
        using var accessCommand = new SqlCommand(sqlAcceso, connection, transaction);
        accessCommand.Parameters.AddWithValue("@PasswordHash",
            BCrypt.Net.BCrypt.HashPassword(passwordTemporal, workFactor: 12, enhancedEntropy: false));
        accessCommand.Parameters.AddWithValue("@UsuarioId", usuarioId);
        accessCommand.Parameters.AddWithValue("@Reactivar", reactivarSiEstaInactivo ? 1 : 0);
        // Anything other than exactly one updated user row throws, which discards the recovery
        // invalidation too.
        if (Convert.ToInt32(accessCommand.ExecuteScalar()) != 1)
            throw new InvalidOperationException("No fue posible restablecer la cuenta seleccionada.");
        Audit(connection, transaction,
            reactivarSiEstaInactivo ? "ReactivarRestablecerAcceso" : "RestablecerAcceso",
            usuarioId,
            (reactivarSiEstaInactivo ? "Usuario reactivado y contraseña temporal generada: " : "Contraseña temporal generada: ") + usuario);
        transaction.Commit();
        return passwordTemporal;
    }

    private static bool CorreoValido(string correo)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(
            correo, @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250));
    }

    /// <summary>
    /// The checks run in order and the first failure's message is the one shown.
    /// </summary>
    private static void ValidarDatosUsuario(string nombre, string usuario, string correo)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            throw new ArgumentException("El nombre del usuario es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(usuario))
        {
            throw new ArgumentException("El nombre de usuario es obligatorio.");
        }

        // The login needs at least 3 characters, all from ASCII letters, digits, dot, underscore
        // or hyphen. So "jo" fails on length and "josé" fails the pattern.
        if (usuario.Length < 3)
        {
            throw new ArgumentException("El nombre de usuario debe tener al menos 3 caracteres.");
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(usuario, "^[A-Za-z0-9._-]+$"))
        {
            throw new ArgumentException("El nombre de usuario solo puede contener letras, números, punto, guion y guion bajo.");
        }

        if (!string.IsNullOrWhiteSpace(correo) && !CorreoValido(correo))
        {
            throw new ArgumentException("Ingrese un correo válido o deje el campo vacío.");
        }
    }

    /// <summary>
    /// Used by create (with null) and edit (with the edited id) inside their transactions.
    /// </summary>
    private static bool ExisteUsuarioLogin(
        SqlConnection connection,
        string usuario,
        int? excluirUsuarioId,
        SqlTransaction transaction)
    {
        const string sql = @"SELECT COUNT(1)
FROM Usuarios WITH(UPDLOCK,HOLDLOCK)
WHERE UPPER(LTRIM(RTRIM(UsuarioLogin))) = UPPER(LTRIM(RTRIM(@UsuarioLogin)))
  AND (@ExcluirUsuarioId IS NULL OR UsuarioId <> @ExcluirUsuarioId);";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@UsuarioLogin", usuario);
        command.Parameters.AddWithValue("@ExcluirUsuarioId", excluirUsuarioId.HasValue ? excluirUsuarioId.Value : DBNull.Value);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// HOLDLOCK keeps shared locks on the matched role until the caller's transaction ends. The
    /// check requires exactly one active row.
    /// </summary>
    private static bool RolActivoExiste(
        SqlConnection connection,
        int rolId,
        SqlTransaction transaction)
    {
        const string sql = @"SELECT COUNT(1)
FROM Roles WITH(HOLDLOCK)
WHERE RolId = @RolId
  AND Activo = 1;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@RolId", rolId);
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Marks every still-unused recovery entry of the user as used, inside the caller's
    /// transaction.
    /// </summary>
    private static void InvalidateRecovery(SqlConnection c, SqlTransaction t, int id)
    {
        using var command = new SqlCommand(
            "UPDATE RecuperacionPassword SET Usado=1 WHERE UsuarioId=@Id AND Usado=0", c, t);
        command.Parameters.AddWithValue("@Id", id);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Writes through the caller's transaction, so the audit entry commits or rolls back together
    /// with the change it describes.
    /// </summary>
    private static void Audit(SqlConnection c, SqlTransaction t, string action, int id, string detail)
    {
        SecurityAuthorization.RecordChange(c, t, "Usuarios", action, id.ToString(), detail);
    }

    public int? ObtenerRolPrincipalUsuario(int usuarioId)
    {
        // A role named exactly 'Administrador' sorts first, and ties fall back to the lowest
        // RolId. For example, active non-admin roles 5 and 2 yield 2.
        const string sql = @"SELECT TOP 1 r.RolId
FROM UsuarioRoles ur
INNER JOIN Roles r ON r.RolId = ur.RolId
WHERE ur.UsuarioId = @UsuarioId
  AND r.Activo = 1
ORDER BY
    CASE WHEN r.Nombre = 'Administrador' THEN 0 ELSE 1 END,
    r.RolId;";

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        object? resultado = command.ExecuteScalar();

        // Returns null when the user has no active role.
        return resultado is not null && resultado != DBNull.Value
            ? Convert.ToInt32(resultado)
            : null;
    }

    /// <summary>
    /// Returns false with no session (id 0 or less). Otherwise the user must be active and have no
    /// pending forced password change. The role name is compared upper-cased.
    /// </summary>
    public bool UsuarioActualEsAdministrador()
    {
        int usuarioId = SessionService.UsuarioId;
        if (usuarioId <= 0) return false;
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        const string sql = @"SELECT COUNT(1)
FROM UsuarioRoles ur
INNER JOIN Usuarios actor ON actor.UsuarioId = ur.UsuarioId AND actor.Activo = 1
    AND ISNULL(actor.RequiereCambioPassword, 0) = 0
INNER JOIN Roles r ON r.RolId = ur.RolId
WHERE ur.UsuarioId = @UsuarioId
  AND r.Activo = 1
  AND UPPER(r.Nombre) = 'ADMINISTRADOR';";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Returns false for no session, a blank password, a missing or inactive user, or an empty
    /// stored hash. Any exception thrown by Verify also yields false.
    /// </summary>
    public bool ValidarPasswordUsuarioActual(string password)
    {
        int usuarioId = SessionService.UsuarioId;
        if (usuarioId <= 0 || string.IsNullOrWhiteSpace(password)) return false;
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        const string sql = @"SELECT PasswordHash
FROM Usuarios
WHERE UsuarioId = @UsuarioId
  AND Activo = 1;";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        string hash = Convert.ToString(command.ExecuteScalar()) ?? "";
        if (string.IsNullOrWhiteSpace(hash)) return false;
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, hash, enhancedEntropy: false,
                hashType: BCrypt.Net.HashType.SHA384);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same role test as UsuarioActualEsAdministrador but without the user-state conditions, and
    /// run on the caller's transaction.
    /// </summary>
    private static bool EsAdministrador(SqlConnection connection, SqlTransaction transaction, int usuarioId)
    {
        const string sql = @"SELECT COUNT(1)
FROM UsuarioRoles ur
INNER JOIN Roles r ON r.RolId = ur.RolId
WHERE ur.UsuarioId = @UsuarioId
  AND r.Activo = 1
  AND UPPER(r.Nombre) = 'ADMINISTRADOR';";
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// COUNT(DISTINCT) counts a user holding several administrator-named roles only once.
    /// </summary>
    private static int ContarAdministradoresActivos(SqlConnection connection, SqlTransaction transaction)
    {
        const string sql = @"SELECT COUNT(DISTINCT u.UsuarioId)
FROM Usuarios u
INNER JOIN UsuarioRoles ur ON ur.UsuarioId = u.UsuarioId
INNER JOIN Roles r ON r.RolId = ur.RolId
WHERE u.Activo = 1
  AND r.Activo = 1
  AND UPPER(r.Nombre) = 'ADMINISTRADOR';";
        using var command = new SqlCommand(sql, connection, transaction);
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
