/*
 * Runs the password-recovery flows against SQL Server: emailing a forgotten login, emailing a
 * one-time six-digit code, resetting a password with that code, and an offline path where a
 * support request code is exchanged for a support code. Every public flow opens its own
 * connection, calls EnsureRecoverySupportSchema, and checks VerificarBloqueo before doing anything
 * else. After that it records the attempt with RegistrarFallo or RegistrarExito under a hashed
 * per-flow key. Codes and request codes are stored only as hashes. Resets run inside one
 * transaction that consumes the code or request, rewrites the password through ActualizarPassword
 * and persists an audit event before committing.
 */
using BCrypt.Net;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Servicio de recuperacion segura de acceso.
/// No muestra contrasenas ni guarda en texto plano. Usa correo, token aleatorio de un solo uso,
/// expiracion y bloqueo temporal progresivo para mitigar brute force.
/// </summary>
public class PasswordRecoveryService
{
    private const int MaxIntentosAntesDeBloqueo = 3;

    private static readonly TimeSpan[] Bloqueos =
    {
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(24)
    };
    private readonly string? _connectionString;
    private readonly DatabaseService _databaseService = new();
    private readonly RecoveryEmailService _emailService = new();
    private readonly HardwareIdService _hardwareIdService = new();
    /// <summary>
    /// Resolved on each use, so CrearSolicitudSoporte and RestablecerPasswordConSoporte read the
    /// hardware identifier when they run.
    /// </summary>
    private readonly Func<string> _hardwareId;
    /// <summary>
    /// Called with support code, request code, login and hardware id, in that order. The returned
    /// grant's IssuedUnix and ExpiresUnix are written to the consumption row.
    /// </summary>
    private readonly Func<string, string, string, string, RecoverySupportGrant> _verifySupport;

    /// <summary>
    /// Passes nulls, so the connection string comes from DatabaseService, the hardware id from
    /// HardwareIdService and grant checking from RecoverySupportCodeService.ValidateGrant.
    /// </summary>
    public PasswordRecoveryService()
        : this(null, null, null) { }

    private PasswordRecoveryService(
        string? connectionString,
        Func<string>? hardwareId,
        Func<string, string, string, string, RecoverySupportGrant>? verifySupport)
    {
        _connectionString = connectionString;
        _hardwareId = hardwareId ?? _hardwareIdService.ObtenerHardwareId;
        _verifySupport = verifySupport ?? RecoverySupportCodeService.ValidateGrant;
    }
    /// <summary>
    /// Uses the injected string when one was given; otherwise asks DatabaseService again on every
    /// access.
    /// </summary>
    private string ConnectionString => _connectionString ?? _databaseService.ObtenerConnectionString();

    public PasswordRecoveryResult EnviarRecordatorioUsuario(string correo)
    {
        if (string.IsNullOrWhiteSpace(correo))
            return new PasswordRecoveryResult(false, "Ingrese el correo registrado en su cuenta.");

        // The USER prefix gives this flow its own lock counter, separate from the code,
        // support-request and reset flows, even for the same address.
        var clave = CrearClaveControl($"USER|{correo}");

        using var connection = new SqlConnection(ConnectionString);
        connection.Open();

        EnsureRecoverySupportSchema(connection);

        var bloqueado = VerificarBloqueo(connection, clave);
        if (bloqueado is not null)
            return bloqueado;

        // soloCorreo limits the match to the email column, and inactive accounts are excluded. An
        // unknown address counts as a failure but still returns Exito true with a message that
        // does not reveal whether the account exists.
        var user = BuscarUsuario(connection, correo.Trim(), soloCorreo: true);
        if (user is null)
        {
            RegistrarFallo(connection, clave);
            return new PasswordRecoveryResult(true, "Si el correo existe en SELNOLIA, recibirá el usuario registrado. Revise también la carpeta de spam.");
        }

        try
        {
            _emailService.Enviar(
                user.Correo,
                "SELNOLIA Enterprise - Recordatorio de usuario",
                $"Hola {user.Nombre},{Environment.NewLine}{Environment.NewLine}Se solicitó un recordatorio de usuario para SELNOLIA Enterprise.{Environment.NewLine}{Environment.NewLine}Si usted no solicitó este mensaje, ignore este correo y avise al administrador.{Environment.NewLine}{Environment.NewLine}Usuario de acceso:{Environment.NewLine}{user.UsuarioLogin}");

            // Reached only when Enviar returned without throwing. Any exception from sending
            // counts against the key instead.
            RegistrarExito(connection, clave);
            return new PasswordRecoveryResult(true,
                $"El usuario registrado fue enviado a {EnmascararCorreo(user.Correo)}. Revise también la carpeta de spam.",
                CorreoDestino: user.Correo);
        }
        catch
        {
            RegistrarFallo(connection, clave);
            return new PasswordRecoveryResult(false, "No fue posible enviar el correo. Use la recuperación por soporte o solicite a un administrador restablecer la cuenta.");
        }
    }

    public PasswordRecoveryResult SolicitarCodigo(string usuarioOCorreo)
    {
        if (string.IsNullOrWhiteSpace(usuarioOCorreo))
            return new PasswordRecoveryResult(false, "Ingrese su usuario o correo registrado.");

        var usuario = usuarioOCorreo.Trim();
        // CrearClaveControl trims and uppercases its input, so the untrimmed value here yields the
        // same key as the trimmed one.
        var clave = CrearClaveControl($"MAIL|{usuarioOCorreo}");

        using var connection = new SqlConnection(ConnectionString);
        connection.Open();

        EnsureRecoverySupportSchema(connection);

        var bloqueado = VerificarBloqueo(connection, clave);
        if (bloqueado is not null)
            return bloqueado;

        // Inactive accounts are loaded on purpose so the next check can give a specific message.
        // That check still counts the attempt as a failure.
        var user = BuscarUsuario(connection, usuario, soloCorreo: false, incluirInactivos: true);
        if (user is null)
        {
            RegistrarFallo(connection, clave);
            return new PasswordRecoveryResult(true, "Si la cuenta existe y tiene correo configurado, recibirá un código de recuperación. Si no llega, use la opción de soporte.");
        }

        if (!user.Activo)
        {
            RegistrarFallo(connection, clave);
            return new PasswordRecoveryResult(
                false,
                "La cuenta existe, pero está inactiva. Por seguridad debe reactivarla un administrador desde Usuarios o Centro de Seguridad.");
        }

        // BuscarUsuario turns a NULL Correo into an empty string, so a missing email reaches this
        // branch. The caller then gets a support request code instead of an emailed code.
        if (string.IsNullOrWhiteSpace(user.Correo))
        {
            RegistrarFallo(connection, clave);
            return new PasswordRecoveryResult(false, "La cuenta no tiene correo de recuperación configurado. Use soporte offline o solicite a un administrador registrar un correo real en el usuario.", CrearSolicitudSoporte(connection, user));
        }

        // The upper bound is exclusive, so the code is always exactly six digits, from 100000 to
        // 999999. This matches the six-digit check in RestablecerPassword.
        var codigo = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

        try
        {
            // The invalidate, the insert and the email all sit in one transaction. If Enviar
            // throws, the transaction is disposed without Commit, so neither the new code nor the
            // invalidation of the older ones is kept.
            using var transaction = connection.BeginTransaction();

            // Marks earlier unused codes as used, so only the newest code can be redeemed.
            using (var invalidateCommand = new SqlCommand(@"
UPDATE RecuperacionPassword
SET Usado = 1
WHERE UsuarioId = @UsuarioId
  AND Usado = 0;
", connection, transaction))
            {
                invalidateCommand.Parameters.AddWithValue("@UsuarioId", user.UsuarioId);
                invalidateCommand.ExecuteNonQuery();
            }

            using (var insertCommand = new SqlCommand(@"
INSERT INTO RecuperacionPassword
    (UsuarioId, CodigoVerificacion, FechaSolicitud, FechaExpiracion, Usado)
VALUES
    (@UsuarioId, @Codigo, SYSDATETIME(), DATEADD(MINUTE, 15, SYSDATETIME()), 0);
", connection, transaction))
            {
                insertCommand.Parameters.AddWithValue("@UsuarioId", user.UsuarioId);
                // Only the truncated SHA-256 of the code is stored. RestablecerPassword hashes the
                // user's input the same way and compares the two.
                insertCommand.Parameters.AddWithValue("@Codigo", HashCodigo(codigo));
                insertCommand.ExecuteNonQuery();
            }

            _emailService.Enviar(
                user.Correo,
                "SELNOLIA Enterprise - Código de recuperación",
                $"Hola {user.Nombre},{Environment.NewLine}{Environment.NewLine}Se solicitó una recuperación de acceso para SELNOLIA Enterprise.{Environment.NewLine}{Environment.NewLine}Si usted no solicitó este mensaje, ignore este correo y avise al administrador.{Environment.NewLine}{Environment.NewLine}Código de recuperación:{Environment.NewLine}{codigo}{Environment.NewLine}{Environment.NewLine}Este código vence en 15 minutos y solo puede utilizarse una vez.");

            // Commit comes after the email send, so a stored code always corresponds to a message
            // that Enviar accepted.
            transaction.Commit();
            RegistrarExito(connection, clave);

            return new PasswordRecoveryResult(true,
                $"Código de recuperación enviado a {EnmascararCorreo(user.Correo)}. El código vence en 15 minutos.",
                CorreoDestino: user.Correo);
        }
        catch
        {
            // The transaction from the try block has already been disposed here, so
            // CrearSolicitudSoporte can start its own transaction on this connection.
            RegistrarFallo(connection, clave);
            return new PasswordRecoveryResult(false, "No fue posible enviar el código por correo en este momento. SELNOLIA preparó una solicitud de soporte offline para continuar sin depender del correo.", CrearSolicitudSoporte(connection, user));
        }
    }

    public PasswordRecoveryResult GenerarSolicitudSoporte(string usuarioOCorreo)
    {
        if (string.IsNullOrWhiteSpace(usuarioOCorreo))
            return new PasswordRecoveryResult(false, "Ingrese su usuario o correo antes de generar la solicitud de soporte.");

        var clave = CrearClaveControl($"SUPPORT-REQ|{usuarioOCorreo}");
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        EnsureRecoverySupportSchema(connection);
        var bloqueado = VerificarBloqueo(connection, clave);
        if (bloqueado is not null) return bloqueado;

        var user = BuscarUsuario(connection, usuarioOCorreo.Trim(), soloCorreo: false, incluirInactivos: true);
        if (user is null)
        { RegistrarFallo(connection, clave); return new PasswordRecoveryResult(false, "No fue posible generar la solicitud. Verifique el usuario o correo, o pida a un administrador restablecer la cuenta."); }

        // Returns before RegistrarFallo, so an inactive account does not raise this key's failure
        // count.
        if (!user.Activo)
            return new PasswordRecoveryResult(false, "Un administrador debe reactivar la cuenta antes de generar una solicitud de soporte.");

        string request;
        try
        {
            // 51193 is the per-hour limit thrown by CrearSolicitudSoporte's SQL. Any other error
            // from it propagates out of this method.
            request = CrearSolicitudSoporte(connection, user);
        }
        catch (SqlException exception) when (exception.Number == 51193)
        { return new PasswordRecoveryResult(false, "Se alcanzo el limite de solicitudes de soporte para esta cuenta. Espere antes de generar otra."); }
        RegistrarExito(connection, clave);
        return new PasswordRecoveryResult(true, "Solicitud creada. Copie este código y envíelo al soporte autorizado de Soporte Ejemplo para recibir un código de soporte.", CodigoSolicitud: request);
    }
    public PasswordRecoveryResult RestablecerPassword(string usuarioOCorreo, string codigo, string nuevaPassword)
    {
        try
        {
            // Runs before any database work. An ArgumentException from the password rules is
            // caught below and its message returned unchanged.
            UserService.ValidarPasswordSegura(nuevaPassword);

            // After trimming, the code must be exactly six characters, each between '0' and '9'.
            // For example, " 012345 " passes, while "12345" or "12a456" fail without touching the
            // lock counters.
            if (string.IsNullOrWhiteSpace(usuarioOCorreo) || string.IsNullOrWhiteSpace(codigo) || codigo.Trim().Length != 6 || codigo.Trim().Any(c => c is < '0' or > '9'))
                return new PasswordRecoveryResult(false, "Ingrese el usuario o correo y el código de 6 dígitos.");

            var clave = CrearClaveControl($"MAIL-CODE|{usuarioOCorreo}");
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            EnsureRecoverySupportSchema(connection);

            var bloqueado = VerificarBloqueo(connection, clave);
            if (bloqueado is not null)
                return bloqueado;

            // From here on, failures are recorded inside this transaction and committed before
            // returning. A wrong code therefore still increments the counter even though nothing
            // else changes.
            using var transaction = connection.BeginTransaction();

            // Passing the transaction makes BuscarUsuario add UPDLOCK,HOLDLOCK. Without
            // incluirInactivos, only active accounts match.
            var user = BuscarUsuario(connection, usuarioOCorreo.Trim(), soloCorreo: false, transaction: transaction);
            if (user is null)
            {
                RegistrarFallo(connection, clave, transaction);
                transaction.Commit();
                return new PasswordRecoveryResult(false, "El codigo es incorrecto, ya fue usado o esta vencido.");
            }

            // Matches on the hashed code for this user only. Among unused, unexpired rows the
            // newest RecuperacionId wins, and the locks hold the row until commit.
            using (var selectCommand = new SqlCommand(@"
SELECT TOP 1 rp.RecuperacionId, rp.UsuarioId
FROM RecuperacionPassword rp WITH(UPDLOCK,HOLDLOCK)
WHERE rp.UsuarioId = @UsuarioId
  AND rp.CodigoVerificacion = @Codigo
  AND rp.Usado = 0
  AND rp.FechaExpiracion > SYSDATETIME()
ORDER BY rp.RecuperacionId DESC;
", connection, transaction))
            {
                selectCommand.Parameters.AddWithValue("@UsuarioId", user.UsuarioId);
                selectCommand.Parameters.AddWithValue("@Codigo", HashCodigo(codigo.Trim()));

                long recuperacionId = 0;
                int userId = 0;
                bool found;

                using (var reader = selectCommand.ExecuteReader())
                {
                    found = reader.Read();
                    if (found)
                    {
                        recuperacionId = reader.GetInt64(0);
                        userId = reader.GetInt32(1);
                    }
                }

                if (!found)
                {
                    RegistrarFallo(connection, clave, transaction);
                    transaction.Commit();
                    return new PasswordRecoveryResult(false, "El código es incorrecto, ya fue usado o está vencido.");
                }

                // The guarded update repeats the unused and unexpired conditions. If the row
                // changed since the select, @@ROWCOUNT is not 1 and error 51195 sends control to
                // the generic catch, where disposing the transaction rolls it back.
                using var consumeCommand = new SqlCommand(@"UPDATE RecuperacionPassword SET Usado = 1
WHERE RecuperacionId = @RecuperacionId AND UsuarioId = @UsuarioId
  AND Usado = 0 AND FechaExpiracion > SYSDATETIME();
IF @@ROWCOUNT <> 1 THROW 51195, 'Codigo de recuperacion no disponible.', 1;", connection, transaction);
                consumeCommand.Parameters.AddWithValue("@RecuperacionId", recuperacionId);
                consumeCommand.Parameters.AddWithValue("@UsuarioId", userId);
                consumeCommand.ExecuteNonQuery();

                // ActualizarPassword also marks every other unused code of this user as used and
                // clears the account lockout fields.
                ActualizarPassword(connection, transaction, userId, nuevaPassword);
                RegistrarExito(connection, clave, transaction);
                // The audit event is written in the same transaction, so it exists only if the
                // password change commits.
                AuditOutbox.Persist(connection, new PendingAuditEvent(Guid.NewGuid(), userId, "Seguridad",
                    "RecuperacionCorreo", "Contrasena restablecida mediante codigo de correo de un solo uso.",
                    userId.ToString(), Environment.MachineName, DateTime.UtcNow), transaction);
                transaction.Commit();

                return new PasswordRecoveryResult(true, "La contraseña fue actualizada. Ya puede iniciar sesión.");
            }
        }
        catch (ArgumentException ex)
        {
            return new PasswordRecoveryResult(false, ex.Message);
        }
        catch
        {
            return new PasswordRecoveryResult(false, "No fue posible restablecer la contraseña. Intente nuevamente.");
        }
    }

    public PasswordRecoveryResult RestablecerPasswordConSoporte(string usuarioOCorreo, string codigoSolicitud, string codigoSoporte, string nuevaPassword)
    {
        try
        {
            UserService.ValidarPasswordSegura(nuevaPassword);
            if (string.IsNullOrWhiteSpace(usuarioOCorreo) || string.IsNullOrWhiteSpace(codigoSolicitud) || string.IsNullOrWhiteSpace(codigoSoporte))
                return new PasswordRecoveryResult(false, "Complete usuario, solicitud, código de soporte y nueva contraseña.");

            var clave = CrearClaveControl($"SUPPORT-CODE|{usuarioOCorreo}");
            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            EnsureRecoverySupportSchema(connection);
            var bloqueado = VerificarBloqueo(connection, clave);
            if (bloqueado is not null) return bloqueado;

            // Read before the transaction starts. The same hardware id is handed to grant
            // verification, which ties the support code to this machine.
            var hardwareId = _hardwareId();
            using var transaction = connection.BeginTransaction();
            var user = BuscarUsuario(connection, usuarioOCorreo.Trim(), soloCorreo: false, incluirInactivos: true, transaction: transaction);
            if (user is null)
            {
                RegistrarFallo(connection, clave, transaction);
                transaction.Commit();
                return new PasswordRecoveryResult(false, "No fue posible validar la cuenta indicada.");
            }

            if (!user.Activo)
            {
                RegistrarFallo(connection, clave, transaction);
                transaction.Commit();
                return new PasswordRecoveryResult(
                    false,
                    "La cuenta está inactiva. Debe reactivarla un administrador antes de cambiar la contraseña por soporte.");
            }

            // The grant's timestamps feed the consumption insert below. The request code is parsed
            // and hashed the same way CrearSolicitudSoporte hashed it when it was stored.
            var grant = _verifySupport(codigoSoporte, codigoSolicitud, user.UsuarioLogin, hardwareId);
            var requestHash = RecoverySupportCodeService.RequestConsumptionHash(RecoverySupportCodeService.ParseRequestCode(codigoSolicitud));
            var auditId = Guid.NewGuid();
            // The first check requires a request row for this user that is under 7 days old on an
            // active account, and whose CredentialDigest still equals SHA-256 of the current
            // PasswordHash. Any password change after the request was made therefore invalidates
            // it (51191). The second check rejects a request hash already consumed (51192);
            // otherwise the consumption is inserted.
            using (var requestCommand = new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.SupportRecoveryRequests r WITH(UPDLOCK,HOLDLOCK)
    JOIN dbo.Usuarios u ON u.UsuarioId=r.UsuarioId
    WHERE r.RequestHash=@Request AND r.UsuarioId=@User AND u.Activo=1
      AND r.CredentialDigest=HASHBYTES('SHA2_256',CONVERT(varbinary(max),u.PasswordHash))
      AND r.CreatedUtc>DATEADD(day,-7,SYSUTCDATETIME()))
    THROW 51191, 'Solicitud no registrada, vencida o invalidada por un cambio de contrasena. Genere una solicitud nueva.', 1;
IF EXISTS(SELECT 1 FROM dbo.SupportRecoveryConsumptions WITH(UPDLOCK,HOLDLOCK) WHERE RequestHash=@Request)
    THROW 51192, 'Esta solicitud de soporte ya fue utilizada.', 1;
INSERT dbo.SupportRecoveryConsumptions(RequestHash,UsuarioId,GrantIssuedUnix,GrantExpiresUnix,AuditEventId)
    VALUES(@Request,@User,@Issued,@Expires,@Audit);", connection, transaction))
            {
                requestCommand.Parameters.AddWithValue("@Request", requestHash);
                requestCommand.Parameters.AddWithValue("@User", user.UsuarioId);
                requestCommand.Parameters.AddWithValue("@Issued", grant.IssuedUnix);
                requestCommand.Parameters.AddWithValue("@Expires", grant.ExpiresUnix);
                // The same auditId is stored on the consumption row and used as the audit event
                // id, which links the two records.
                requestCommand.Parameters.AddWithValue("@Audit", auditId);
                requestCommand.ExecuteNonQuery();
            }
            ActualizarPassword(connection, transaction, user.UsuarioId, nuevaPassword);
            RegistrarExito(connection, clave, transaction);
            AuditOutbox.Persist(connection, new PendingAuditEvent(auditId, user.UsuarioId, "Seguridad",
                "RecuperacionSoporte", "Contrasena restablecida por soporte autorizado; solicitud consumida una sola vez. Referencia=" + requestHash,
                user.UsuarioId.ToString(), Environment.MachineName, DateTime.UtcNow), transaction);
            transaction.Commit();
            return new PasswordRecoveryResult(true, "La contraseña fue actualizada con soporte autorizado. Ya puede iniciar sesión.");
        }
        catch (ArgumentException ex)
        {
            return new PasswordRecoveryResult(false, ex.Message);
        }
        catch
        {
            // The main transaction has been rolled back by disposal at this point, so the failure
            // is recorded on a fresh connection with no transaction. Errors during that recording
            // are swallowed so the caller still receives the message below.
            try
            {
                using var failureConnection = new SqlConnection(ConnectionString);
                failureConnection.Open(); EnsureRecoverySupportSchema(failureConnection);
                RegistrarFallo(failureConnection, CrearClaveControl($"SUPPORT-CODE|{usuarioOCorreo}"));
            }
            catch { }
            return new PasswordRecoveryResult(false, "No fue posible validar el codigo de soporte. La solicitud debe estar registrada, vigente y sin usar, para esta cuenta y equipo. Si cambio su contrasena o ya utilizo el codigo, genere una solicitud nueva.");
        }
    }

    /// <summary>
    /// Reports only Exito. An unknown account also returns true, because SolicitarCodigo answers it
    /// with a neutral success.
    /// </summary>
    public bool SolicitarRecuperacion(string usuarioOCorreo) => SolicitarCodigo(usuarioOCorreo).Exito;

    /// <summary>
    /// Requires an open transaction from the caller. It throws 51196 unless exactly one active row
    /// is updated, which rolls back the code or request consumption done earlier in that
    /// transaction.
    /// </summary>
    private static void ActualizarPassword(SqlConnection connection, SqlTransaction transaction, int userId, string nuevaPassword)
    {
        using var command = new SqlCommand(@"UPDATE Usuarios
SET PasswordHash = @PasswordHash,
    IntentosFallidos = 0,
    BloqueadoHasta = NULL,
    RequiereCambioPassword = 0
WHERE UsuarioId = @UsuarioId
  AND Activo = 1;

IF @@ROWCOUNT <> 1 THROW 51196, 'La cuenta ya no esta disponible para recuperacion.', 1;

UPDATE RecuperacionPassword
SET Usado = 1
WHERE UsuarioId = @UsuarioId
  AND Usado = 0;", connection, transaction);
        // BCrypt with work factor 12, so each hash takes 2^12 rounds of key expansion.
        command.Parameters.AddWithValue("@PasswordHash", BCrypt.Net.BCrypt.HashPassword(nuevaPassword, 12));
        command.Parameters.AddWithValue("@UsuarioId", userId);
        command.ExecuteNonQuery();
    }

    private UserRecoveryData? BuscarUsuario(SqlConnection connection, string valor, bool soloCorreo, bool incluirInactivos = false, SqlTransaction? transaction = null)
    {
        var condicion = soloCorreo
            ? "u.Correo = @Valor"
            : "(u.UsuarioLogin = @Valor OR u.Correo = @Valor)";

        var filtroActivo = incluirInactivos ? "" : " AND u.Activo = 1";

        // Lock hints are added only when a transaction is supplied, because outside a transaction
        // they would be released as soon as the statement finishes.
        using var command = new SqlCommand($@"SELECT TOP 1
    u.UsuarioId,
    u.Nombre,
    u.UsuarioLogin,
    ISNULL(u.Correo, ''),
    u.Activo
FROM Usuarios u {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}
WHERE {condicion}{filtroActivo};", connection, transaction);
        command.Parameters.AddWithValue("@Valor", valor);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        return new UserRecoveryData(
            reader.GetInt32(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetBoolean(4));
    }

    private sealed record UserRecoveryData(
        int UsuarioId,
        string Nombre,
        string UsuarioLogin,
        string Correo,
        bool Activo);
    /// <summary>
    /// Begins its own transaction on the connection, so callers must not have one open on it. Only
    /// the hash of the returned request code is stored; the plain code is returned to the caller
    /// once.
    /// </summary>
    private string CrearSolicitudSoporte(SqlConnection connection, UserRecoveryData user)
    {
        var code = RecoverySupportCodeService.CreateRequestCode(user.UsuarioLogin, _hardwareId());
        var requestHash = RecoverySupportCodeService.RequestConsumptionHash(RecoverySupportCodeService.ParseRequestCode(code));
        using var transaction = connection.BeginTransaction();
        // The first check fails with 51194 unless the account is active, the login still matches
        // and a password hash exists. The count check throws 51193 once 10 requests were created
        // for the user in the last hour. The insert stores a digest of the current password hash,
        // which RestablecerPasswordConSoporte later compares.
        using var command = new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.Usuarios WITH(UPDLOCK,HOLDLOCK)
    WHERE UsuarioId=@User AND Activo=1 AND UsuarioLogin=@Login AND LEN(PasswordHash)>0)
    THROW 51194, 'No se puede generar una solicitud para esta cuenta.', 1;
IF (SELECT COUNT(*) FROM dbo.SupportRecoveryRequests WHERE UsuarioId=@User AND CreatedUtc>DATEADD(hour,-1,SYSUTCDATETIME()))>=10
    THROW 51193, 'Limite de solicitudes de soporte alcanzado.', 1;
INSERT dbo.SupportRecoveryRequests(RequestHash,UsuarioId,CredentialDigest)
SELECT @Request,UsuarioId,HASHBYTES('SHA2_256',CONVERT(varbinary(max),PasswordHash))
FROM dbo.Usuarios WITH(UPDLOCK,HOLDLOCK)
WHERE UsuarioId=@User AND Activo=1 AND UsuarioLogin=@Login AND LEN(PasswordHash)>0;", connection, transaction);
        command.Parameters.AddWithValue("@Request", requestHash);
        command.Parameters.AddWithValue("@User", user.UsuarioId);
        command.Parameters.AddWithValue("@Login", user.UsuarioLogin);
        // When the insert affects no row, this throws and the uncommitted transaction is rolled
        // back by disposal.
        if (command.ExecuteNonQuery() != 1) throw new UnauthorizedAccessException("No se pudo registrar la solicitud para una cuenta activa.");
        transaction.Commit();
        return code;
    }

    /// <summary>
    /// Returns null when there is no row or the lock time has passed, because ExecuteScalar then
    /// yields null rather than a DateTime. A non-null result is passed straight back to the caller
    /// as the flow's answer.
    /// </summary>
    private static PasswordRecoveryResult? VerificarBloqueo(SqlConnection connection, string clave)
    {
        using var command = new SqlCommand(@"SELECT BloqueadoHasta
FROM RecuperacionAccesoControl
WHERE ClaveControl = @ClaveControl
  AND BloqueadoHasta IS NOT NULL
  AND BloqueadoHasta > SYSDATETIME();", connection);
        command.Parameters.AddWithValue("@ClaveControl", clave);

        var value = command.ExecuteScalar();
        if (value is not DateTime bloqueadoHasta)
            return null;

        return new PasswordRecoveryResult(false,
            $"Recuperación bloqueada temporalmente por seguridad hasta {bloqueadoHasta:g}. Si necesita acceso urgente, contacte soporte autorizado.",
            BloqueadoHasta: bloqueadoHasta);
    }

    private static void RegistrarFallo(SqlConnection connection, string clave, SqlTransaction? transaction = null)
    {
        // Trace with a limit of 3 for a new key: the SELECT finds no row, so @Fallos stays 1 and a
        // row is inserted with 1 failure. The third failure makes @Fallos 3, which sets level 1
        // with a 30-minute lock and resets the count to 0. Later rounds lock for 2h, 6h, then 24h,
        // and the level is capped at 4.
        using var command = new SqlCommand(@"DECLARE @Fallos int = 1;
DECLARE @Nivel int = 0;

SELECT
    @Fallos = IntentosFallidos + 1,
    @Nivel = NivelBloqueo
FROM RecuperacionAccesoControl
WHERE ClaveControl = @ClaveControl;

DECLARE @NuevoNivel int = @Nivel;
DECLARE @BloqueadoHasta datetime2 = NULL;

IF @Fallos >= @MaxIntentos
BEGIN
    SET @NuevoNivel = CASE WHEN @Nivel >= 4 THEN 4 ELSE @Nivel + 1 END;
    SET @Fallos = 0;
    SET @BloqueadoHasta =
        CASE @NuevoNivel
            WHEN 1 THEN DATEADD(MINUTE, 30, SYSDATETIME())
            WHEN 2 THEN DATEADD(HOUR, 2, SYSDATETIME())
            WHEN 3 THEN DATEADD(HOUR, 6, SYSDATETIME())
            ELSE DATEADD(HOUR, 24, SYSDATETIME())
        END;
END;

MERGE RecuperacionAccesoControl AS target
USING (SELECT @ClaveControl AS ClaveControl) AS source
ON target.ClaveControl = source.ClaveControl
WHEN MATCHED THEN UPDATE SET
    IntentosFallidos = @Fallos,
    NivelBloqueo = @NuevoNivel,
    BloqueadoHasta = @BloqueadoHasta,
    UltimoIntento = SYSDATETIME()
WHEN NOT MATCHED THEN
    INSERT (ClaveControl, IntentosFallidos, NivelBloqueo, BloqueadoHasta, UltimoIntento)
    VALUES (@ClaveControl, @Fallos, @NuevoNivel, @BloqueadoHasta, SYSDATETIME());", connection, transaction);
        command.Parameters.AddWithValue("@ClaveControl", clave);
        command.Parameters.AddWithValue("@MaxIntentos", MaxIntentosAntesDeBloqueo);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears the failure count and any lock but leaves NivelBloqueo as it was, so the next lock on
    /// this key starts from the level already reached.
    /// </summary>
    private static void RegistrarExito(SqlConnection connection, string clave, SqlTransaction? transaction = null)
    {
        using var command = new SqlCommand(@"MERGE RecuperacionAccesoControl AS target
USING (SELECT @ClaveControl AS ClaveControl) AS source
ON target.ClaveControl = source.ClaveControl
WHEN MATCHED THEN UPDATE SET
    IntentosFallidos = 0,
    BloqueadoHasta = NULL,
    UltimoExito = SYSDATETIME(),
    UltimoIntento = SYSDATETIME()
WHEN NOT MATCHED THEN
    INSERT (ClaveControl, IntentosFallidos, NivelBloqueo, BloqueadoHasta, UltimoIntento, UltimoExito)
    VALUES (@ClaveControl, 0, 0, NULL, SYSDATETIME(), SYSDATETIME());", connection, transaction);
        command.Parameters.AddWithValue("@ClaveControl", clave);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates only the control table, and only if it is absent, so calling it at the start of
    /// every flow is harmless.
    /// </summary>
    public static void EnsureRecoverySupportSchema(SqlConnection connection)
    {
        using var command = new SqlCommand(@"IF OBJECT_ID('dbo.RecuperacionAccesoControl', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.RecuperacionAccesoControl
    (
        ClaveControl nvarchar(80) NOT NULL CONSTRAINT PK_RecuperacionAccesoControl PRIMARY KEY,
        IntentosFallidos int NOT NULL CONSTRAINT DF_RecuperacionAccesoControl_Intentos DEFAULT (0),
        NivelBloqueo int NOT NULL CONSTRAINT DF_RecuperacionAccesoControl_Nivel DEFAULT (0),
        BloqueadoHasta datetime2 NULL,
        UltimoIntento datetime2 NOT NULL CONSTRAINT DF_RecuperacionAccesoControl_Ultimo DEFAULT (sysdatetime()),
        UltimoExito datetime2 NULL
    );
END;", connection);
        command.ExecuteNonQuery();
    }

    private static string CrearClaveControl(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant()))[..32]);
    }

    /// <summary>
    /// Keeps the first 20 hex characters, which are 80 bits of the SHA-256 digest. The same
    /// function must be used both when storing and when checking codes.
    /// </summary>
    public static string HashCodigo(string codigo)
    {
        var bytes = Encoding.UTF8.GetBytes(codigo);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash)[..20];
    }

    private static string EnmascararCorreo(string correo)
    {
        var safe = correo.Trim();
        var at = safe.IndexOf('@');
        if (at <= 0)
            return "el correo registrado";

        var usuario = safe[..at];
        var dominio = safe[at..];
        var visible = usuario.Length <= 2 ? usuario[0].ToString() : usuario[..Math.Min(2, usuario.Length)];
        return visible + new string('*', Math.Min(4, Math.Max(1, usuario.Length - 2))) + dominio;
    }
}
