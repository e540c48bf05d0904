/*
 * Manages the signed license for the desktop app and picks its source by installation mode:
 * non-client installs use the local state service, while client installs read the license held by
 * the network server. Activation validates a signed grant against this machine's hardware id and
 * records it in local state. It then mirrors the grant into the Licencias and HistorialLicencias
 * tables in one transaction and writes an audit entry. The SQL mirror is secondary: its failures
 * are logged and do not undo the local activation. The remaining members take their answers from
 * ObtenerEstadoActual.
 */
using SELNOLIA.Desktop.Models;
using Microsoft.Data.SqlClient;
using SELNOLIA.Security.Licensing;

namespace SELNOLIA.Desktop.Services;

public class LicenciaService
{
    private readonly LicenseStateService _stateService = new();
    private readonly SignedLicenseService _signedLicenseService = new();
    private readonly DatabaseService _databaseService = new();

    public EstadoLicenciaModel ObtenerEstadoActual()
    {
        // Every mode other than Client reads the local state store.
        if (InstallationModeService.ReadInstalled() != InstallationMode.Client)
            return _stateService.ObtenerEstado();

        return NetworkClientLicense.Read();
    }

    public LicenciaModel? ObtenerLicenciaActiva()
    {
        var estado = ObtenerEstadoActual();

        // Builds the model from the current state rather than from a database row. It never
        // returns null, LicenciaId is always 0, and Serial is a fixed label, not the activated
        // serial.
        return new LicenciaModel
        {
            LicenciaId = 0,
            Serial = estado.EsTrialAutomatico ? "TRIAL-AUTOMATICO" : "LICENCIA-FIRMADA",
            TipoLicencia = estado.Tipo,
            FechaActivacion = estado.FechaInicio,
            FechaExpiracion = estado.FechaExpiracion,
            Estado = estado.EsValida ? "Activa" : "Vencida",
            FirmaDigital = "ECDSA P-256"
        };
    }

    public bool ActivarLicencia(string serial)
    {
        // Client stations are refused before anything else, so they never write local state or the
        // database.
        if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            throw new InvalidOperationException("La licencia se activa en el Servidor, no en este Cliente.");

        if (string.IsNullOrWhiteSpace(serial))
            throw new ArgumentException("Debe ingresar un serial válido.");

        var hardwareId = ObtenerEquipoId();
        // The grant is checked against the hardware id and the current UTC time before local state
        // is touched; the local activation below runs only if this call returns. If the hardware
        // lookup failed, an empty id is passed.
        var license = SignedLicenseService.ToLicenseData(_signedLicenseService.ValidateGrant(serial, hardwareId, DateTimeOffset.UtcNow));

        // The untrimmed serial goes to validation and local state, while the SQL copy stores the
        // trimmed form.
        var estado = _stateService.Activar(serial);

        // This returns normally even when the database write fails, so the method still returns
        // true once the local activation has succeeded.
        SincronizarLicenciaEnSql(serial.Trim(), license, estado, hardwareId);

        // The audit entry is written after the sync attempt and carries the signed license id, not
        // the database row id.
        var auditoria = new AuditoriaService();
        auditoria.Registrar(
            "Licencia",
            "Activar",
            $"Licencia {license.LicenseType} activada en {Environment.MachineName}.",
            license.LicenseId);

        return true;
    }

    public bool LicenciaValida()
    {
        return ObtenerEstadoActual().EsValida;
    }

    public string ObtenerResumenTecnico()
    {
        var estado = ObtenerEstadoActual();

        return
            $"Tipo: {estado.Tipo} | " +
            $"Inicio: {estado.FechaInicio:dd/MM/yyyy HH:mm} | " +
            $"Expira: {estado.FechaExpiracion:dd/MM/yyyy HH:mm} | " +
            $"Días: {estado.DiasRestantes} | " +
            $"Equipo: {Environment.MachineName}";
    }

    public string ObtenerEquipoId()
    {
        // Clients report an empty id. On other installs, only InvalidOperationException from the
        // hardware lookup is swallowed and other exceptions propagate. A blank result also becomes
        // an empty id.
        if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            return "";
        try
        {
            var hardware = new HardwareIdService().ObtenerHardwareId();
            if (!string.IsNullOrWhiteSpace(hardware)) return hardware;
        }
        catch (InvalidOperationException) { }
        return "";
    }

    private void SincronizarLicenciaEnSql(
        string serial,
        SignedLicenseData license,
        EstadoLicenciaModel estado,
        string hardwareId)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            // The company lookup, upsert and history insert share this transaction. If any step
            // throws before Commit, disposing the uncommitted transaction rolls all of them back,
            // and the error is only logged.
            using var transaction = connection.BeginTransaction();
            var empresaId = ObtenerEmpresaId(connection, transaction);
            var licenciaId = UpsertLicencia(connection, transaction, empresaId, serial, license, estado, hardwareId);

            RegistrarHistorialLicencia(
                connection,
                transaction,
                licenciaId,
                "Activación",
                $"Licencia {license.LicenseType} activada para el equipo {Environment.MachineName}.");

            transaction.Commit();
        }
        catch (Exception ex)
        {
            new SystemLogService().Error(
                "Licencia",
                "La licencia fue activada localmente, pero no pudo sincronizarse con la base de datos.",
                ex);
        }
    }

    private static int? ObtenerEmpresaId(SqlConnection connection, SqlTransaction transaction)
    {
        const string sql = "SELECT TOP 1 EmpresaId FROM Empresas WHERE Activo = 1 ORDER BY EmpresaId;";
        using var command = new SqlCommand(sql, connection, transaction);
        var result = command.ExecuteScalar();

        // ExecuteScalar gives null when no active company exists and DBNull for a NULL column;
        // both map to null. Otherwise the lowest active EmpresaId is used.
        return result == null || result == DBNull.Value
            ? null
            : Convert.ToInt32(result);
    }

    private static int UpsertLicencia(
        SqlConnection connection,
        SqlTransaction transaction,
        int? empresaId,
        string serial,
        SignedLicenseData license,
        EstadoLicenciaModel estado,
        string hardwareId)
    {
        // The lookup is by serial, so re-activating the same serial updates its existing row
        // instead of adding another. On update, a null @EmpresaId keeps the stored company. The
        // final SELECT returns either the new identity or the existing id.
        const string sql = @"DECLARE @LicenciaId int;

SELECT @LicenciaId = LicenciaId
FROM Licencias
WHERE Serial = @Serial;

IF @LicenciaId IS NULL
BEGIN
    INSERT INTO Licencias
    (
        EmpresaId,
        TipoLicencia,
        Serial,
        FirmaDigital,
        FechaActivacion,
        FechaExpiracion,
        Estado,
        FechaCreacion,
        EquipoId,
        UsuarioActivacion,
        Observacion
    )
    VALUES
    (
        @EmpresaId,
        @TipoLicencia,
        @Serial,
        @FirmaDigital,
        @FechaActivacion,
        @FechaExpiracion,
        @Estado,
        SYSDATETIME(),
        @EquipoId,
        @UsuarioActivacion,
        @Observacion
    );

    SET @LicenciaId = SCOPE_IDENTITY();
END
ELSE
BEGIN
    UPDATE Licencias
    SET EmpresaId = COALESCE(@EmpresaId, EmpresaId),
        TipoLicencia = @TipoLicencia,
        FirmaDigital = @FirmaDigital,
        FechaActivacion = @FechaActivacion,
        FechaExpiracion = @FechaExpiracion,
        Estado = @Estado,
        EquipoId = @EquipoId,
        UsuarioActivacion = @UsuarioActivacion,
        Observacion = @Observacion
    WHERE LicenciaId = @LicenciaId;
END

SELECT @LicenciaId;";

        using var command = new SqlCommand(sql, connection, transaction);

        command.Parameters.AddWithValue("@EmpresaId", empresaId.HasValue ? empresaId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@TipoLicencia", license.LicenseType);
        command.Parameters.AddWithValue("@Serial", serial);
        command.Parameters.AddWithValue("@FirmaDigital", "ECDSA P-256");
        command.Parameters.AddWithValue("@FechaActivacion", estado.FechaInicio);
        command.Parameters.AddWithValue("@FechaExpiracion", estado.FechaExpiracion);
        command.Parameters.AddWithValue("@Estado", estado.EsValida ? "Activa" : "Vencida");
        command.Parameters.AddWithValue("@EquipoId", hardwareId);
        // Falls back to the Windows account name when no application user is signed in.
        command.Parameters.AddWithValue("@UsuarioActivacion", string.IsNullOrWhiteSpace(SessionService.Usuario)
            ? Environment.UserName
            : SessionService.Usuario);
        command.Parameters.AddWithValue("@Observacion",
            $"LicenciaId firmada: {license.LicenseId}. Duración: {license.DurationDays} días. " +
            "Validación profesional local DPAPI + ECDSA P-256.");

        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void RegistrarHistorialLicencia(
        SqlConnection connection,
        SqlTransaction transaction,
        int licenciaId,
        string accion,
        string descripcion)
    {
        // Adds one history row per call, stamped with the database server's time.
        const string sql = @"INSERT INTO HistorialLicencias
    (LicenciaId, Accion, Descripcion, Fecha)
VALUES
    (@LicenciaId, @Accion, @Descripcion, SYSDATETIME());";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@LicenciaId", licenciaId);
        command.Parameters.AddWithValue("@Accion", accion);
        command.Parameters.AddWithValue("@Descripcion", descripcion);

        command.ExecuteNonQuery();
    }
}
