/*
 * Stores and reads the single fiscal configuration row for electronic invoicing in SQL Server,
 * creating its tables on demand, and writes fiscal event logs. Saving and certificate loading open
 * a transaction and capture the session's generation, user and branch first. RequireFiscalControl
 * is then called again around each sensitive step, so a logout, user switch or branch switch in
 * the middle of the operation aborts it. CertificateContext ties the protected certificate store
 * to the server, database, company and Windows user, and the saved RNC must match that company's
 * tax id. Reads always take the row with the highest ConfigId.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class DgiiFiscalConfigurationService
{
    /// <summary>
    /// Each service instance creates its own DatabaseService, used here only to obtain the
    /// connection string for every new connection.
    /// </summary>
    private readonly DatabaseService _databaseService = new DatabaseService();

    /// <summary>
    /// Returns the newest configuration row, with ISNULL defaults so the string and bit reads below
    /// never see DBNull. Only the two dates can come back null. When the table is empty it inserts
    /// a default row and returns that instead, so reading can write to the database.
    /// </summary>
    public DgiiFiscalConfigurationModel ObtenerConfiguracion()
    {
        using SqlConnection connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarTablas(connection);

        string sql = @"
            SELECT TOP 1
                ConfigId,
                ISNULL(Ambiente, 'PreparacionFisica') AS Ambiente,
                ISNULL(RncEmisor, '') AS RncEmisor,
                ISNULL(CertificadoRuta, '') AS CertificadoRuta,
                ISNULL(CertificadoSubject, '') AS CertificadoSubject,
                ISNULL(CertificadoThumbprint, '') AS CertificadoThumbprint,
                CertificadoVence,
                ISNULL(EndpointRecepcion, '') AS EndpointRecepcion,
                ISNULL(EndpointConsulta, '') AS EndpointConsulta,
                ISNULL(FirmaHabilitada, 0) AS FirmaHabilitada,
                ISNULL(EnvioHabilitado, 0) AS EnvioHabilitado,
                ISNULL(HomologacionConfirmada, 0) AS HomologacionConfirmada,
                FechaUltimaValidacion
            FROM dbo.DgiiFiscalConfiguracion
            ORDER BY ConfigId DESC;";

        using SqlCommand command = new SqlCommand(sql, connection);
        using SqlDataReader reader = command.ExecuteReader();

        if (!reader.Read())
        {
            // Inserts on a separate connection and returns a model with only ConfigId and Ambiente
            // filled in.
            return CrearConfiguracionInicial();
        }

        return new DgiiFiscalConfigurationModel
        {
            ConfigId = reader.GetInt32(0),
            Ambiente = reader.GetString(1),
            RncEmisor = reader.GetString(2),
            CertificadoRuta = reader.GetString(3),
            CertificadoSubject = reader.GetString(4),
            CertificadoThumbprint = reader.GetString(5),
            CertificadoVence = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
            EndpointRecepcion = reader.GetString(7),
            EndpointConsulta = reader.GetString(8),
            FirmaHabilitada = reader.GetBoolean(9),
            EnvioHabilitado = reader.GetBoolean(10),
            HomologacionConfirmada = reader.GetBoolean(11),
            FechaUltimaValidacion = reader.IsDBNull(12) ? null : reader.GetDateTime(12)
        };
    }

    /// <summary>
    /// Same result as ObtenerConfiguracion, including the insert of a default row when none exists.
    /// </summary>
    public DgiiFiscalConfigurationModel ObtenerConfiguracionActual()
    {
        return ObtenerConfiguracion();
    }

    /// <summary>
    /// Validates the input and imports the certificate, if one is given, into the protected store.
    /// It then upserts the newest row in one transaction, records an audit entry and commits, and
    /// only then writes a fiscal log. Every save turns sending and homologation off, whatever the
    /// two matching arguments hold. The password column is cleared, because the certificate secret
    /// is handed to the store rather than kept in the row.
    /// </summary>
    public void GuardarConfiguracion(
        string ambiente,
        string rncEmisor,
        string certificadoRuta,
        string certificadoPassword,
        string endpointRecepcion,
        string endpointConsulta,
        bool firmaHabilitada,
        bool envioHabilitado,
        bool homologacionConfirmada)
    {
        // Any mode other than ArchivoInterno, null included, is saved as PreparacionFisica.
        ambiente = NormalizarModoDocumental(ambiente);

        if (string.IsNullOrWhiteSpace(rncEmisor))
        {
            throw new InvalidOperationException(
                "El RNC del emisor es obligatorio para la configuración fiscal documental.");
        }

        // A blank path is only allowed while signing stays disabled.
        if (firmaHabilitada && string.IsNullOrWhiteSpace(certificadoRuta))
        {
            throw new InvalidOperationException(
                "Seleccione un certificado antes de habilitar la firma fiscal.");
        }
        // Snapshot of the session taken before any database work, so the later checks can detect a
        // change made while this save runs.
        long generation = SessionService.Generation;
        int expectedUser = SessionService.UsuarioId;
        int expectedBranch = SessionService.SucursalId;

        using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var operation = connection.BeginTransaction();
        RequireFiscalControl(connection, operation, generation, expectedUser, expectedBranch);
        // The tables are created inside the transaction, so a failed save also rolls back a table
        // that was just created.
        AsegurarTablas(connection, operation);

        string storedReference = "";
        string certificateSubject = "";
        string certificateThumbprint = "";
        DateTime? certificateExpires = null;
        if (!string.IsNullOrWhiteSpace(certificadoRuta))
        {
            // Resolves the authorized company and store for the current user and branch, and
            // checks the session and permissions again.
            var authorizedStore = CertificateContext(connection, operation);
            // Only ASCII digits are compared, so formatting does not matter: "1-01-23456-7" and
            // "101234567" both become "101234567" and match. An RNC with no digits is rejected
            // even if the company's tax id has none either.
            string signerDigits = new(rncEmisor.Where(char.IsAsciiDigit).ToArray());
            string storeDigits = new(authorizedStore.BusinessTaxId.Where(char.IsAsciiDigit).ToArray());
            if (signerDigits.Length == 0 || signerDigits != storeDigits)
            {
                throw new UnauthorizedAccessException(
                    "El emisor fiscal debe coincidir con la empresa de la sucursal autorizada.");
            }
            // The store returns a reference, which replaces the file path in the row, plus the
            // certificate's subject, thumbprint and expiry date.
            FiscalCertificateReceipt receipt = ProtectedFiscalCertificateStore.ImportOrReuse(
                certificadoRuta.Trim(), certificadoPassword, authorizedStore);
            certificadoRuta = receipt.Reference;
            certificateSubject = receipt.Subject;
            certificateThumbprint = receipt.Thumbprint;
            certificateExpires = receipt.Expires;
        }

        // Updates the newest row when any row exists and inserts otherwise, so one row is affected
        // in either branch. EnvioHabilitado and HomologacionConfirmada are forced to 0 in both
        // branches.
        string sql = @"
            IF EXISTS (SELECT 1 FROM dbo.DgiiFiscalConfiguracion)
            BEGIN
                UPDATE dbo.DgiiFiscalConfiguracion
                SET Ambiente = @Ambiente,
                    RncEmisor = @RncEmisor,
                    CertificadoRuta = @CertificadoRuta,
                    CertificadoPasswordProtegido = @PasswordProtegido,
                    CertificadoSubject = @CertificadoSubject,
                    CertificadoThumbprint = @CertificadoThumbprint,
                    CertificadoVence = @CertificadoVence,
                    EndpointRecepcion = @EndpointRecepcion,
                    EndpointConsulta = @EndpointConsulta,
                    FirmaHabilitada = @FirmaHabilitada,
                    EnvioHabilitado = 0,
                    HomologacionConfirmada = 0,
                    FechaUltimaValidacion = SYSDATETIME(),
                    FechaActualizacion = SYSDATETIME()
                WHERE ConfigId = (SELECT TOP 1 ConfigId FROM dbo.DgiiFiscalConfiguracion ORDER BY ConfigId DESC);
            END
            ELSE
            BEGIN
                INSERT INTO dbo.DgiiFiscalConfiguracion
                (
                    Ambiente, RncEmisor, CertificadoRuta, CertificadoPasswordProtegido,
                    CertificadoSubject, CertificadoThumbprint, CertificadoVence,
                    EndpointRecepcion, EndpointConsulta, FirmaHabilitada, EnvioHabilitado,
                    HomologacionConfirmada, FechaUltimaValidacion
                )
                VALUES
                (
                    @Ambiente, @RncEmisor, @CertificadoRuta, @PasswordProtegido,
                    @CertificadoSubject, @CertificadoThumbprint, @CertificadoVence,
                    @EndpointRecepcion, @EndpointConsulta, @FirmaHabilitada, 0,
                    0, SYSDATETIME()
                );
            END;";

        using SqlCommand command = new SqlCommand(sql, connection, operation);
        command.Parameters.AddWithValue("@Ambiente", ambiente);
        command.Parameters.AddWithValue("@RncEmisor", rncEmisor.Trim());
        command.Parameters.AddWithValue("@CertificadoRuta", certificadoRuta.Trim());
        command.Parameters.Add("@PasswordProtegido", System.Data.SqlDbType.VarBinary).Value = DBNull.Value;
        command.Parameters.AddWithValue("@CertificadoSubject", certificateSubject);
        command.Parameters.AddWithValue("@CertificadoThumbprint", certificateThumbprint);
        command.Parameters.AddWithValue("@CertificadoVence", certificateExpires.HasValue ? (object)certificateExpires.Value : DBNull.Value);
        command.Parameters.AddWithValue("@EndpointRecepcion", endpointRecepcion.Trim());
        command.Parameters.AddWithValue("@EndpointConsulta", endpointConsulta.Trim());
        command.Parameters.AddWithValue("@FirmaHabilitada", firmaHabilitada);

        // Any count other than one aborts before the commit, and disposing the transaction rolls
        // back.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("No se pudo guardar la configuracion fiscal.");
        }

        // Second check of the session and permissions after the write, so a session that changed
        // during the import or the upsert is never committed.
        RequireFiscalControl(connection, operation, generation, expectedUser, expectedBranch);
        SecurityAuthorization.RecordChange(
            connection, operation, "FacturacionElectronica", "Configurar", "Configuracion",
            $"Datos fiscales documentales actualizados. Modo: {ambiente}. Certificado: {certificateThumbprint}. Referencia: {certificadoRuta.Trim()}.");
        operation.Commit();

        // Written on its own connection after the commit; a failure here is swallowed and cannot
        // undo the save.
        RegistrarLog(
            null,
            "Configuración fiscal documental",
            "OK",
            "Datos fiscales documentales actualizados. Modo: " + ambiente + ".",
            "");
    }

    /// <summary>
    /// Reads only the fields needed for signing, inside the caller's transaction. UPDLOCK and
    /// HOLDLOCK keep the row locked until that transaction ends, so a concurrent save waits. Unlike
    /// ObtenerConfiguracion, a missing row is an error rather than a reason to create one. Model
    /// properties that are not read are left unset.
    /// </summary>
    internal DgiiFiscalConfigurationModel LoadSigningConfiguration(
        SqlConnection connection, SqlTransaction transaction)
    {
        ReturnWorkflowService.Require(
            connection, transaction, "FacturacionElectronica", "Administrar");
        string sql = @"SELECT TOP(1) ConfigId,ISNULL(RncEmisor,''),ISNULL(CertificadoRuta,''),
    ISNULL(CertificadoThumbprint,''),ISNULL(FirmaHabilitada,0),ISNULL(EnvioHabilitado,0)
FROM dbo.DgiiFiscalConfiguracion WITH(UPDLOCK,HOLDLOCK) ORDER BY ConfigId DESC;";
        using SqlCommand command = new(sql, connection, transaction);
        using SqlDataReader reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("Configure los datos fiscales antes de firmar.");
        return new DgiiFiscalConfigurationModel
        {
            ConfigId = reader.GetInt32(0), RncEmisor = reader.GetString(1),
            CertificadoRuta = reader.GetString(2), CertificadoThumbprint = reader.GetString(3),
            FirmaHabilitada = reader.GetBoolean(4), EnvioHabilitado = reader.GetBoolean(5)
        };
    }

    /// <summary>
    /// Opens the certificate named by a store reference under a fresh session snapshot and
    /// permission check. The caller owns the returned certificate and must dispose it.
    /// </summary>
    internal X509Certificate2 LoadManagedCertificateForCurrentSession(string reference)
    {
        long generation = SessionService.Generation;
        int expectedUser = SessionService.UsuarioId;
        int expectedBranch = SessionService.SucursalId;
        using SqlConnection connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var operation = connection.BeginTransaction();
        RequireFiscalControl(connection, operation, generation, expectedUser, expectedBranch);
        var certificate = ProtectedFiscalCertificateStore.Open(
            reference, CertificateContext(connection, operation));
        try
        {
            // Re-check the session and effective permissions
            // after the certificate has been opened.
            RequireFiscalControl(connection, operation, generation, expectedUser, expectedBranch);
            operation.Commit();
            return certificate;
        }
        catch
        {
            // The certificate is only released here when the recheck or the commit fails, so it is
            // never returned to a session that changed.
            certificate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the store context from the current session. It reads the company, its tax id, the
    /// server name and the database name for the active branch. The user must belong to that
    /// company or be a master account, or the method throws. HOLDLOCK keeps those rows read-stable
    /// until the transaction ends.
    /// </summary>
    internal static FiscalCertificateStoreContext CertificateContext(
        SqlConnection connection, SqlTransaction transaction)
    {
        long generation = SessionService.Generation;
        int actor = SessionService.UsuarioId;
        int branch = SessionService.SucursalId;
        RequireFiscalControl(connection, transaction, generation, actor, branch);
        // The Windows account SID becomes part of the store identity, so another Windows user on
        // the same machine gets a different store.
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        string sid = identity.User?.Value
            ?? throw new UnauthorizedAccessException("Falta la identidad Windows para el certificado.");
        string sql = @"SELECT e.EmpresaId,ISNULL(e.RNC,''),CONVERT(nvarchar(128),SERVERPROPERTY('ServerName')),DB_NAME()
FROM dbo.Sucursales s WITH(HOLDLOCK)
JOIN dbo.Empresas e WITH(HOLDLOCK) ON e.EmpresaId=s.EmpresaId
JOIN dbo.Usuarios u WITH(HOLDLOCK) ON u.UsuarioId=@Actor
WHERE s.SucursalId=@Branch AND s.Activo=1 AND (u.EmpresaId=e.EmpresaId OR u.EsCuentaMaestra=1);";
        using SqlCommand command = new(sql, connection, transaction);
        command.Parameters.AddWithValue("@Actor", actor);
        command.Parameters.AddWithValue("@Branch", branch);
        int empresaId;
        string taxId;
        string server;
        string database;
        using (SqlDataReader reader = command.ExecuteReader())
        {
            // A null server name is rejected along with a missing row, because the store id
            // depends on it.
            if (!reader.Read() || reader.IsDBNull(2))
                throw new UnauthorizedAccessException("Seleccione una empresa y sucursal autorizadas para el certificado.");
            empresaId = reader.GetInt32(0);
            taxId = reader.GetString(1);
            server = reader.GetString(2);
            database = reader.GetString(3);
        }
        // Checked again after the lookup, in case the session changed while the query ran.
        RequireFiscalControl(connection, transaction, generation, actor, branch);
        // The anonymous object always serializes its members in declared order, so the same
        // server, database, company and SID always give the same 64-character uppercase hex id.
        // Any change to one of them gives a different store.
        string storeId = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { server, database, empresaId, sid })));
        return new FiscalCertificateStoreContext(empresaId, storeId, sid, taxId);
    }

    /// <summary>
    /// Best-effort logging: it uses its own connection outside any caller transaction, and all
    /// exceptions are swallowed. A null invoice id is stored as NULL, and the machine name is
    /// stored with every entry.
    /// </summary>
    public void RegistrarLog(
        long? facturaElectronicaId,
        string evento,
        string estado,
        string mensaje,
        string detalleTecnico = "")
    {
        try
        {
            using SqlConnection connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            AsegurarTablas(connection);

            string sql = @"
                INSERT INTO dbo.DgiiFiscalLogs
                (
                    FacturaElectronicaId,
                    Evento,
                    Estado,
                    Mensaje,
                    DetalleTecnico,
                    Equipo,
                    Fecha
                )
                VALUES
                (
                    @FacturaElectronicaId,
                    @Evento,
                    @Estado,
                    @Mensaje,
                    @DetalleTecnico,
                    @Equipo,
                    SYSDATETIME()
                );";

            using SqlCommand command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue(
                "@FacturaElectronicaId",
                facturaElectronicaId.HasValue ? (object)facturaElectronicaId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Evento", evento);
            command.Parameters.AddWithValue("@Estado", estado);
            command.Parameters.AddWithValue("@Mensaje", mensaje);
            command.Parameters.AddWithValue("@DetalleTecnico", detalleTecnico);
            command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            command.ExecuteNonQuery();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Inserts a row with the default mode, empty RNC and endpoints, and all flags off. OUTPUT
    /// INSERTED.ConfigId returns the new identity value through ExecuteScalar.
    /// </summary>
    private DgiiFiscalConfigurationModel CrearConfiguracionInicial()
    {
        using SqlConnection connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarTablas(connection);

        string sql = @"
            INSERT INTO dbo.DgiiFiscalConfiguracion
            (
                Ambiente,
                RncEmisor,
                EndpointRecepcion,
                EndpointConsulta,
                FirmaHabilitada,
                EnvioHabilitado,
                HomologacionConfirmada
            )
            OUTPUT INSERTED.ConfigId
            VALUES
            (
                'PreparacionFisica',
                '',
                '',
                '',
                0,
                0,
                0
            );";

        using SqlCommand command = new SqlCommand(sql, connection);
        int id = Convert.ToInt32(command.ExecuteScalar());

        return new DgiiFiscalConfigurationModel
        {
            ConfigId = id,
            Ambiente = "PreparacionFisica"
        };
    }

    /// <summary>
    /// Comparison ignores case, so "archivointerno" becomes "ArchivoInterno", while "Produccion",
    /// an empty string and null all become "PreparacionFisica".
    /// </summary>
    private static string NormalizarModoDocumental(string? ambiente)
    {
        return string.Equals(
            ambiente,
            "ArchivoInterno",
            StringComparison.OrdinalIgnoreCase)
                ? "ArchivoInterno"
                : "PreparacionFisica";
    }

    /// <summary>
    /// Fails when the session generation is no longer current or when the user or branch differs
    /// from the snapshot. After that it requires the Administrar permission on
    /// FacturacionElectronica, checked in the given transaction.
    /// </summary>
    private static void RequireFiscalControl(
        SqlConnection connection,
        SqlTransaction transaction,
        long generation,
        int actor,
        int branch)
    {
        if (!SessionService.IsCurrent(generation)
            || SessionService.UsuarioId != actor
            || SessionService.SucursalId != branch)
        {
            throw new UnauthorizedAccessException("La sesion fiscal cambio. Vuelva a iniciar sesion.");
        }
        ReturnWorkflowService.Require(
            connection, transaction, "FacturacionElectronica", "Administrar");
    }

    /// <summary>
    /// Creates both tables only when they are missing, so it can run before every operation. When a
    /// transaction is given, the creation becomes part of it.
    /// </summary>
    private static void AsegurarTablas(
        SqlConnection connection,
        SqlTransaction? transaction = null)
    {
        string sql = @"
            IF OBJECT_ID('dbo.DgiiFiscalConfiguracion', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiFiscalConfiguracion
                (
                    ConfigId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    Ambiente NVARCHAR(40) NOT NULL CONSTRAINT DF_DgiiFiscalConfiguracion_Ambiente DEFAULT ('PreparacionFisica'),
                    RncEmisor NVARCHAR(30) NULL,
                    CertificadoRuta NVARCHAR(500) NULL,
                    CertificadoPasswordProtegido VARBINARY(MAX) NULL,
                    CertificadoSubject NVARCHAR(300) NULL,
                    CertificadoThumbprint NVARCHAR(120) NULL,
                    CertificadoVence DATETIME2 NULL,
                    EndpointRecepcion NVARCHAR(500) NULL,
                    EndpointConsulta NVARCHAR(500) NULL,
                    FirmaHabilitada BIT NOT NULL CONSTRAINT DF_DgiiFiscalConfiguracion_FirmaHabilitada DEFAULT 0,
                    EnvioHabilitado BIT NOT NULL CONSTRAINT DF_DgiiFiscalConfiguracion_EnvioHabilitado DEFAULT 0,
                    HomologacionConfirmada BIT NOT NULL CONSTRAINT DF_DgiiFiscalConfiguracion_HomologacionConfirmada DEFAULT 0,
                    FechaUltimaValidacion DATETIME2 NULL,
                    FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_DgiiFiscalConfiguracion_FechaCreacion DEFAULT SYSDATETIME(),
                    FechaActualizacion DATETIME2 NULL
                );
            END;

            IF OBJECT_ID('dbo.DgiiFiscalLogs', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiFiscalLogs
                (
                    LogId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    FacturaElectronicaId BIGINT NULL,
                    Evento NVARCHAR(100) NOT NULL,
                    Estado NVARCHAR(40) NOT NULL,
                    Mensaje NVARCHAR(500) NOT NULL,
                    DetalleTecnico NVARCHAR(MAX) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_DgiiFiscalLogs_Fecha DEFAULT SYSDATETIME()
                );
            END;";

        using SqlCommand command = new SqlCommand(sql, connection, transaction);
        // Allows 90 seconds for this batch instead of the default command timeout.
        command.CommandTimeout = 90;
        command.ExecuteNonQuery();
    }
}
