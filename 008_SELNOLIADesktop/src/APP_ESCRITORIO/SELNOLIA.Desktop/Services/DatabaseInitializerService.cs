/*
 * Prepares the SQL Server database for use: it picks the target catalog, opens it, and when that
 * fails and creation is allowed, creates the database through master and reopens it with retries.
 * Once connected, a login without maintenance rights only gets an operational check. Otherwise,
 * under a schema lock, the embedded schema script runs if the Usuarios table is missing. Scripts
 * that add later tables, columns and indexes follow, and then baseline rows are seeded: company,
 * branch, administrator role and user, payment methods, permissions and receipt series. The
 * scripts after the schema guard each change with existence checks, so they run again on every
 * start without duplicating objects.
 */
using BCrypt.Net;
using Microsoft.Data.SqlClient;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SELNOLIA.Desktop.Services
{
    public sealed class DatabaseInitializerService
    {
        /// <summary>
        /// Optional source of the first administrator password. When it is null, or returns null,
        /// EnsureBaselineData generates one through InitialAdministratorAccessService.
        /// </summary>
        private readonly Func<string>? _initialPasswordProvider;

        public DatabaseInitializerService(Func<string>? initialPasswordProvider = null)
        {
            _initialPasswordProvider = initialPasswordProvider;
        }
        /// <summary>
        /// Catalog used whenever the connection string names none.
        /// </summary>
        private const string DatabaseName = "SELNOLIA_Enterprise_DB";
        /// <summary>
        /// The SQL in this class spells the same login as a literal rather than reading this
        /// constant.
        /// </summary>
        public const string InitialUser = "admin";
        /// <summary>
        /// Written into the administrator's Correo when the row is inserted, and when an existing
        /// administrator has a null or empty Correo.
        /// </summary>
        public const string InitialRecoveryEmail = "support@vendor.example";

        /// <summary>
        /// Creation of a missing database is allowed only when DatabaseService reports that the
        /// connection string was not configured explicitly. An explicitly configured server that
        /// cannot be opened therefore raises its error instead of getting a new database.
        /// </summary>
        public void EnsureInitialized()
        {
            string cadena = new DatabaseService().ObtenerConnectionString();
            bool configuracionExplicita = DatabaseService.TieneConnectionStringConfiguradoExplicito();

            EnsureInitialized(cadena, !configuracionExplicita);
        }

        /// <summary>
        /// Opens the target catalog or, if permitted, creates it, then applies schema and seed
        /// updates on one open connection. A blank string throws before any connection attempt.
        /// </summary>
        public void EnsureInitialized(string connectionString, bool allowCreateDatabase)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("La conexión de base de datos está vacía.");

            SqlException? primerFallo = null;
            // The builder is kept so that both the probe and later opens use the same resolved
            // catalog.
            SqlConnectionStringBuilder builder = new(connectionString);
            // For example, "Server=.;Integrated Security=true" has no InitialCatalog, so the
            // target becomes SELNOLIA_Enterprise_DB and is written back into the builder below.
            string baseDeDatos = string.IsNullOrWhiteSpace(builder.InitialCatalog)
                ? DatabaseName
                : builder.InitialCatalog;

            builder.InitialCatalog = baseDeDatos;

            // The probe connection is disposed as soon as it opens, and only its success or
            // failure is used. Only SqlException is caught; any other exception propagates.
            try
            {
                using SqlConnection pruebaDestino = new(builder.ConnectionString);
                pruebaDestino.Open();
            }
            catch (SqlException ex)
            {
                primerFallo = ex;

                // `throw;` rethrows the original SqlException with its stack when creation is not
                // permitted.
                if (!allowCreateDatabase)
                    throw;
            }

            // Success path: the probe worked, so a fresh connection is opened for the updates and
            // the creation path is skipped.
            if (primerFallo is null)
            {
                using SqlConnection conexion = new(builder.ConnectionString);
                conexion.Open();
                ApplySchemaAndRuntimeUpdates(conexion);
                return;
            }

            // The first open failure is passed along so that, if creation also fails, the reported
            // error carries both causes.
            EnsureDatabaseExists(builder, baseDeDatos, primerFallo);

            // EnsureDatabaseExists works on its own copy of the builder, so the catalog here still
            // names the target; the assignment restates it before reopening.
            builder.InitialCatalog = baseDeDatos;
            using SqlConnection databaseConnection = OpenTargetDatabaseWithRetry(builder.ConnectionString);

            ApplySchemaAndRuntimeUpdates(databaseConnection);
        }

        /// <summary>
        /// Makes up to five attempts and returns the first connection that opens; the caller owns
        /// and disposes it. After failed attempts 1 to 4 it sleeps 400 × attempt ms: 400, 800, 1200
        /// and 1600, about 4 s in all. The exception filter excludes attempt 5, so a fifth
        /// SqlException leaves the method directly. Non-SQL exceptions are never retried.
        /// </summary>
        private static SqlConnection OpenTargetDatabaseWithRetry(string connectionString)
        {
            SqlException? ultimoError = null;

            for (int intento = 1; intento <= 5; intento++)
            {
                try
                {
                    SqlConnection conexion = new(connectionString);
                    conexion.Open();
                    return conexion;
                }
                catch (SqlException ex) when (intento < 5)
                {
                    ultimoError = ex;
                    System.Threading.Thread.Sleep(400 * intento);
                }
            }

            if (ultimoError is not null)
                throw ultimoError;

            throw new InvalidOperationException("No fue posible abrir la base de datos configurada.");
        }

        /// <summary>
        /// Creates the target database on the same server and credentials by connecting to master,
        /// doing nothing if it already exists. Any failure, including being unable to open master,
        /// is wrapped together with the earlier open failure.
        /// </summary>
        private static void EnsureDatabaseExists(
            SqlConnectionStringBuilder targetBuilder,
            string targetDatabase,
            SqlException targetOpenException)
        {
            // The copy keeps the server, credentials and options of the target string and only
            // switches the catalog.
            SqlConnectionStringBuilder masterBuilder = new(targetBuilder.ConnectionString)
            {
                InitialCatalog = "master"
            };

            // CREATE DATABASE cannot take the name as a parameter. The name is therefore passed as
            // @Name and bracketed with QUOTENAME inside dynamic SQL, and DB_ID skips creation when
            // the database already exists.
            try
            {
                using SqlConnection conexionMaster = new(masterBuilder.ConnectionString);
                conexionMaster.Open();

                using SqlCommand cmdCreateDatabase = new(
                    @"IF DB_ID(@Name) IS NULL
BEGIN
    DECLARE @Sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@Name) + N';';
    EXEC(@Sql);
END;",
                    conexionMaster);

                cmdCreateDatabase.Parameters.AddWithValue("@Name", targetDatabase);
                cmdCreateDatabase.ExecuteNonQuery();
                // Empties the connection pools so that the following open of the target starts
                // from new physical connections.
                SqlConnection.ClearAllPools();
            }
            catch (Exception creationException) when (targetOpenException is not null)
            {
                throw new InvalidOperationException(
                    $"No fue posible abrir la base '{targetDatabase}' ni preparar una nueva base en SQL Server. " +
                    $"Detalle al abrir la base: {targetOpenException.Message}",
                    creationException);
            }
        }

        /// <summary>
        /// A connection that DatabaseSchemaAccess judges unable to maintain the schema only gets
        /// DatabaseMigrationService's operational check, and no DDL or seeding runs. Otherwise all
        /// steps run inside DatabaseSchemaLock, which is released when the using block ends. The
        /// order matters: the base schema must exist before the runtime scripts, whose first ALTERs
        /// on Ventas, Productos and Compras are not guarded by a table check. Baseline data comes
        /// last because it inserts Empresas columns and Comprobantes rows that the earlier steps
        /// may add.
        /// </summary>
        private void ApplySchemaAndRuntimeUpdates(SqlConnection connection)
        {
            if (!DatabaseSchemaAccess.CanMaintain(connection))
            {
                DatabaseMigrationService.VerificarInicioOperativo(connection);
                return;
            }

            using (new DatabaseSchemaLock(connection))
            {
                // Usuarios stands in for the whole base schema. When it exists, the embedded
                // script is not run again, even if other schema tables are missing.
                if (!TableExists(connection, "Usuarios"))
                    ExecuteSchema(connection);

                EnsureRuntimeTables(connection);
                EnsureRuntimeColumns(connection);
                EnsureBaselineData(connection);
            }
        }

        /// <summary>
        /// Matches sys.tables by name alone, so a table of that name in any schema counts.
        /// </summary>
        private static bool TableExists(SqlConnection connection, string table)
        {
            using SqlCommand cmd = new(
                "SELECT COUNT(*) FROM sys.tables WHERE name = @Name;",
                connection);
            cmd.Parameters.AddWithValue("@Name", table);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Runs the embedded schema script batch by batch on the given connection. Single throws
        /// when no resource name, or more than one, ends with the script name.
        /// </summary>
        private static void ExecuteSchema(SqlConnection connection)
        {
            Assembly assembly = typeof(DatabaseInitializerService).Assembly;
            string resource = assembly.GetManifestResourceNames().Single(x => x.EndsWith("SELNOLIA.Schema.sql", StringComparison.Ordinal));

            using Stream stream = assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("No se encontró el esquema de base de datos.");
            using StreamReader reader = new(stream);

            string script = reader.ReadToEnd();
            // GO is a client-side separator that SqlCommand cannot execute, so the script is cut
            // on lines holding only GO, in any case and with optional spaces. Multiline makes ^
            // and $ match at each line. For example, "CREATE TABLE A(...)\nGO\nCREATE TABLE
            // B(...)" yields two batches.
            string[] batches = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            foreach (string batch in batches)
            {
                // Skips the blank pieces left by a leading or trailing GO, or by two GO lines in a
                // row.
                if (string.IsNullOrWhiteSpace(batch))
                    continue;

                using SqlCommand cmd = new(batch, connection);
                // Allows 120 s per batch instead of SqlCommand's 30 s default. No transaction
                // wraps the batches, so batches run before a failing one stay applied, and the
                // exception propagates.
                cmd.CommandTimeout = 120;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates each listed table only when OBJECT_ID finds no user table of that name, all in a
        /// single batch. Tables that already exist are left untouched, so later column changes to
        /// them belong in EnsureRuntimeColumns. These tables are created without foreign keys. The
        /// step runs before EnsureBaselineData, which seeds Comprobantes.
        /// </summary>
        private static void EnsureRuntimeTables(SqlConnection connection)
        {
            const string sql = @"IF OBJECT_ID('dbo.LogsSistema', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LogsSistema
    (
        LogSistemaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nivel NVARCHAR(30) NOT NULL,
        Modulo NVARCHAR(100) NOT NULL,
        Mensaje NVARCHAR(MAX) NOT NULL,
        DetalleTecnico NVARCHAR(MAX) NULL,
        Equipo NVARCHAR(150) NULL,
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_LogsSistema_Fecha DEFAULT SYSDATETIME()
    );

    CREATE INDEX IX_LogsSistema_Fecha ON dbo.LogsSistema(Fecha DESC);
END;

IF OBJECT_ID('dbo.VentaDetalleLotes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.VentaDetalleLotes
    (
        VentaDetalleLoteId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        VentaId BIGINT NOT NULL,
        VentaDetalleId BIGINT NOT NULL,
        LoteId INT NOT NULL,
        Cantidad DECIMAL(18,2) NOT NULL,
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_VentaDetalleLotes_FechaCreacion DEFAULT SYSDATETIME()
    );

    CREATE INDEX IX_VentaDetalleLotes_VentaId ON dbo.VentaDetalleLotes(VentaId);
END;

IF OBJECT_ID('dbo.Comprobantes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Comprobantes
    (
        ComprobanteId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TipoComprobante NVARCHAR(50) NOT NULL,
        Serie NVARCHAR(20) NOT NULL,
        SecuenciaInicial BIGINT NOT NULL,
        SecuenciaFinal BIGINT NOT NULL,
        SecuenciaActual BIGINT NOT NULL,
        FechaVencimiento DATE NULL,
        Activo BIT NOT NULL CONSTRAINT DF_Comprobantes_Activo DEFAULT 1
    );
END;

IF OBJECT_ID('dbo.SecuenciasFiscales', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SecuenciasFiscales
    (
        SecuenciaFiscalId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ComprobanteId INT NOT NULL,
        NCF NVARCHAR(50) NOT NULL UNIQUE,
        Usado BIT NOT NULL CONSTRAINT DF_SecuenciasFiscales_Usado DEFAULT 0,
        FechaUso DATETIME2 NULL
    );
END;

IF OBJECT_ID('dbo.AbonosCuentasPorCobrar', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AbonosCuentasPorCobrar
    (
        AbonoCuentaCobrarId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CuentaCobrarId BIGINT NOT NULL,
        MetodoPagoId INT NULL,
        Monto DECIMAL(18,2) NOT NULL,
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_AbonosCuentasPorCobrar_Fecha DEFAULT SYSDATETIME(),
        Referencia NVARCHAR(120) NULL,
        Observacion NVARCHAR(250) NULL,
        UsuarioId INT NULL
    );

    CREATE INDEX IX_AbonosCuentasPorCobrar_CuentaFecha ON dbo.AbonosCuentasPorCobrar(CuentaCobrarId, Fecha DESC);
END;

IF OBJECT_ID('dbo.PagosCuentasPorPagar', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosCuentasPorPagar
    (
        PagoCuentaPagarId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CuentaPagarId BIGINT NOT NULL,
        MetodoPagoId INT NULL,
        Monto DECIMAL(18,2) NOT NULL,
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_PagosCuentasPorPagar_Fecha DEFAULT SYSDATETIME(),
        Referencia NVARCHAR(120) NULL,
        Observacion NVARCHAR(250) NULL,
        UsuarioId INT NULL
    );

    CREATE INDEX IX_PagosCuentasPorPagar_CuentaFecha ON dbo.PagosCuentasPorPagar(CuentaPagarId, Fecha DESC);
END;

IF OBJECT_ID('dbo.PagosNomina', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PagosNomina
    (
        PagoNominaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        NominaId BIGINT NOT NULL,
        Monto DECIMAL(18,2) NOT NULL,
        MetodoPago NVARCHAR(50) NULL,
        Referencia NVARCHAR(120) NULL,
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_PagosNomina_Fecha DEFAULT SYSDATETIME(),
        UsuarioId INT NULL,
        Anulado BIT NOT NULL CONSTRAINT DF_PagosNomina_Anulado DEFAULT 0
    );

    CREATE INDEX IX_PagosNomina_NominaFecha ON dbo.PagosNomina(NominaId, Fecha DESC);
END;

IF OBJECT_ID('dbo.RecuperacionAccesoControl', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.RecuperacionAccesoControl
    (
        ClaveControl NVARCHAR(80) NOT NULL CONSTRAINT PK_RecuperacionAccesoControl PRIMARY KEY,
        IntentosFallidos INT NOT NULL CONSTRAINT DF_RecuperacionAccesoControl_Intentos DEFAULT (0),
        NivelBloqueo INT NOT NULL CONSTRAINT DF_RecuperacionAccesoControl_Nivel DEFAULT (0),
        BloqueadoHasta DATETIME2 NULL,
        UltimoIntento DATETIME2 NOT NULL CONSTRAINT DF_RecuperacionAccesoControl_Ultimo DEFAULT (SYSDATETIME()),
        UltimoExito DATETIME2 NULL
    );
END;";

            using SqlCommand cmd = new(sql, connection);
            // Same 120 s allowance as the schema batches.
            cmd.CommandTimeout = 120;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds columns and indexes that existing databases may lack, each guarded by COL_LENGTH,
        /// OBJECT_ID or a sys.indexes lookup. New NOT NULL columns carry DEFAULT constraints so
        /// existing rows get a value, for example 'Contado' for TipoVenta. Indexes are created
        /// through EXEC because SQL Server compiles a batch before running it, and a direct
        /// reference to a column added earlier in the same batch would fail to compile. The
        /// filtered unique index on CodigoBarra leaves out NULL and '' values, so many products
        /// without a barcode can coexist. Indexes that EnsureRuntimeTables already created are
        /// skipped by the NOT EXISTS checks.
        /// </summary>
        private static void EnsureRuntimeColumns(SqlConnection connection)
        {
            const string sql = @"IF COL_LENGTH('dbo.Ventas', 'TipoVenta') IS NULL
    ALTER TABLE dbo.Ventas ADD TipoVenta NVARCHAR(30) NOT NULL CONSTRAINT DF_Ventas_TipoVenta DEFAULT ('Contado');

IF COL_LENGTH('dbo.Productos', 'ImagenRuta') IS NULL
    ALTER TABLE dbo.Productos ADD ImagenRuta NVARCHAR(600) NULL;

IF COL_LENGTH('dbo.Productos', 'CodigoBarra') IS NULL
    ALTER TABLE dbo.Productos ADD CodigoBarra NVARCHAR(80) NULL;

IF COL_LENGTH('dbo.Ventas', 'MetodoPago') IS NULL
    ALTER TABLE dbo.Ventas ADD MetodoPago NVARCHAR(50) NULL;

IF COL_LENGTH('dbo.Ventas', 'CajaId') IS NULL
    ALTER TABLE dbo.Ventas ADD CajaId BIGINT NULL;

IF COL_LENGTH('dbo.Ventas', 'NumeroComprobante') IS NULL
    ALTER TABLE dbo.Ventas ADD NumeroComprobante NVARCHAR(50) NULL;

IF COL_LENGTH('dbo.Compras', 'TipoCompra') IS NULL
    ALTER TABLE dbo.Compras ADD TipoCompra NVARCHAR(30) NOT NULL CONSTRAINT DF_Compras_TipoCompra DEFAULT ('Contado');

IF COL_LENGTH('dbo.Compras', 'MetodoPago') IS NULL
    ALTER TABLE dbo.Compras ADD MetodoPago NVARCHAR(50) NULL;

IF COL_LENGTH('dbo.Compras', 'FechaVencimientoCredito') IS NULL
    ALTER TABLE dbo.Compras ADD FechaVencimientoCredito DATE NULL;

IF OBJECT_ID('dbo.Productos', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Productos', 'CodigoBarra') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Productos') AND name = 'UX_Productos_CodigoBarra')
    EXEC(N'CREATE UNIQUE INDEX UX_Productos_CodigoBarra ON dbo.Productos(CodigoBarra) WHERE CodigoBarra IS NOT NULL AND CodigoBarra <> '''';');

IF OBJECT_ID('dbo.Ventas', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'TipoVenta') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'Estado') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Ventas') AND name = 'IX_Ventas_TipoVenta_Estado')
    EXEC(N'CREATE INDEX IX_Ventas_TipoVenta_Estado ON dbo.Ventas(TipoVenta, Estado);');

IF OBJECT_ID('dbo.Pagos', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'VentaId') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Pagos') AND name = 'IX_Pagos_VentaId')
    EXEC(N'CREATE INDEX IX_Pagos_VentaId ON dbo.Pagos(VentaId);');

IF OBJECT_ID('dbo.Pagos', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Pagos', 'CompraId') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Pagos') AND name = 'IX_Pagos_CompraId')
    EXEC(N'CREATE INDEX IX_Pagos_CompraId ON dbo.Pagos(CompraId);');

IF OBJECT_ID('dbo.CuentasPorCobrar', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasPorCobrar', 'Estado') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasPorCobrar', 'FechaVencimiento') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.CuentasPorCobrar') AND name = 'IX_CuentasPorCobrar_Estado_Vencimiento')
    EXEC(N'CREATE INDEX IX_CuentasPorCobrar_Estado_Vencimiento ON dbo.CuentasPorCobrar(Estado, FechaVencimiento);');

IF OBJECT_ID('dbo.CuentasPorPagar', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasPorPagar', 'Estado') IS NOT NULL
   AND COL_LENGTH('dbo.CuentasPorPagar', 'FechaVencimiento') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.CuentasPorPagar') AND name = 'IX_CuentasPorPagar_Estado_Vencimiento')
    EXEC(N'CREATE INDEX IX_CuentasPorPagar_Estado_Vencimiento ON dbo.CuentasPorPagar(Estado, FechaVencimiento);');

IF OBJECT_ID('dbo.BackupHistorial', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.BackupHistorial', 'Fecha') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.BackupHistorial') AND name = 'IX_BackupHistorial_Fecha')
    EXEC(N'CREATE INDEX IX_BackupHistorial_Fecha ON dbo.BackupHistorial(Fecha DESC);');

IF OBJECT_ID('dbo.Empresas', 'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Empresas', 'PaisCodigo') IS NULL
        ALTER TABLE dbo.Empresas ADD PaisCodigo NVARCHAR(10) NOT NULL CONSTRAINT DF_Empresas_PaisCodigo DEFAULT('DO');

    IF COL_LENGTH('dbo.Empresas', 'PaisNombre') IS NULL
        ALTER TABLE dbo.Empresas ADD PaisNombre NVARCHAR(100) NOT NULL CONSTRAINT DF_Empresas_PaisNombre DEFAULT(N'República Dominicana');

    IF COL_LENGTH('dbo.Empresas', 'SimboloMoneda') IS NULL
        ALTER TABLE dbo.Empresas ADD SimboloMoneda NVARCHAR(15) NOT NULL CONSTRAINT DF_Empresas_SimboloMoneda DEFAULT('RD$');

    IF COL_LENGTH('dbo.Empresas', 'NombreImpuesto') IS NULL
        ALTER TABLE dbo.Empresas ADD NombreImpuesto NVARCHAR(40) NOT NULL CONSTRAINT DF_Empresas_NombreImpuesto DEFAULT('ITBIS');

    IF COL_LENGTH('dbo.Empresas', 'NombreIdentificacionFiscal') IS NULL
        ALTER TABLE dbo.Empresas ADD NombreIdentificacionFiscal NVARCHAR(60) NOT NULL CONSTRAINT DF_Empresas_NombreIdentificacionFiscal DEFAULT('RNC');

    IF COL_LENGTH('dbo.Empresas', 'Cultura') IS NULL
        ALTER TABLE dbo.Empresas ADD Cultura NVARCHAR(20) NOT NULL CONSTRAINT DF_Empresas_Cultura DEFAULT('es-DO');
END;

IF OBJECT_ID('dbo.Comprobantes', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Comprobantes', 'Activo') IS NOT NULL
   AND COL_LENGTH('dbo.Comprobantes', 'Serie') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Comprobantes') AND name = 'IX_Comprobantes_Activo_Serie')
    EXEC(N'CREATE INDEX IX_Comprobantes_Activo_Serie ON dbo.Comprobantes(Activo, Serie);');

IF OBJECT_ID('dbo.Ventas', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'NumeroComprobante') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Ventas') AND name = 'IX_Ventas_NumeroComprobante')
    EXEC(N'CREATE INDEX IX_Ventas_NumeroComprobante ON dbo.Ventas(NumeroComprobante) WHERE NumeroComprobante IS NOT NULL;');

IF OBJECT_ID('dbo.AbonosCuentasPorCobrar', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.AbonosCuentasPorCobrar', 'CuentaCobrarId') IS NOT NULL
   AND COL_LENGTH('dbo.AbonosCuentasPorCobrar', 'Fecha') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.AbonosCuentasPorCobrar') AND name = 'IX_AbonosCuentasPorCobrar_CuentaFecha')
    EXEC(N'CREATE INDEX IX_AbonosCuentasPorCobrar_CuentaFecha ON dbo.AbonosCuentasPorCobrar(CuentaCobrarId, Fecha DESC);');

IF OBJECT_ID('dbo.PagosCuentasPorPagar', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCuentasPorPagar', 'CuentaPagarId') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCuentasPorPagar', 'Fecha') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.PagosCuentasPorPagar') AND name = 'IX_PagosCuentasPorPagar_CuentaFecha')
    EXEC(N'CREATE INDEX IX_PagosCuentasPorPagar_CuentaFecha ON dbo.PagosCuentasPorPagar(CuentaPagarId, Fecha DESC);');";

            using SqlCommand cmd = new(sql, connection);
            // One command runs the whole script with the same 120 s allowance.
            cmd.CommandTimeout = 120;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Seeds the rows the application needs to start, using one parameterized script.
        /// </summary>
        private void EnsureBaselineData(SqlConnection connection)
        {
            // The BCrypt hash, with work factor 12, is computed only when no admin login exists.
            // Otherwise an empty string is bound only to satisfy the parameter, because the script
            // uses @PasswordHash only in its insert branch, which runs when it finds no admin row.
            // The plain password comes from the provider or is generated from the connection
            // string by InitialAdministratorAccessService.
            string passwordHash = UsuarioAdminExiste(connection)
                ? string.Empty
                : BCrypt.Net.BCrypt.HashPassword(
                    _initialPasswordProvider?.Invoke()
                    ?? new InitialAdministratorAccessService(null).Generate(connection.ConnectionString),
                    12);

            // XACT_ABORT ON means any runtime error rolls back the whole transaction, so seeding
            // either completes or leaves nothing. The script takes the active company with the
            // lowest EmpresaId, or inserts a default one with Dominican Republic settings. It then
            // ensures that company has an active branch and ensures the Administrador role,
            // filling an empty description. A new admin is created with RequiereCambioPassword and
            // EsCuentaMaestra set to 1. An existing admin only gets a null company or an empty
            // Correo filled, and its password is never changed here.
            const string sql = @"SET XACT_ABORT ON;
BEGIN TRANSACTION;

DECLARE @EmpresaId int;
SELECT TOP 1 @EmpresaId = EmpresaId
FROM Empresas
WHERE Activo = 1
ORDER BY EmpresaId;

IF @EmpresaId IS NULL
BEGIN
    INSERT INTO Empresas
        (Nombre, RNC, Direccion, Telefono, Correo, LogoPath, Moneda, ImpuestoPorDefecto, PaisCodigo, PaisNombre, SimboloMoneda, NombreImpuesto, NombreIdentificacionFiscal, Cultura, Activo, FechaCreacion)
    VALUES
        ('Mi Empresa', NULL, NULL, NULL, NULL, NULL, 'DOP', 18, 'DO', N'República Dominicana', 'RD$', 'ITBIS', 'RNC', 'es-DO', 1, SYSDATETIME());
    SET @EmpresaId = SCOPE_IDENTITY();
END

IF NOT EXISTS (SELECT 1 FROM Sucursales WHERE EmpresaId = @EmpresaId AND Activo = 1)
BEGIN
    INSERT INTO Sucursales
        (EmpresaId, Nombre, Direccion, Telefono, Activo, FechaCreacion)
    VALUES
        (@EmpresaId, 'Sucursal Principal', NULL, NULL, 1, SYSDATETIME());
END

DECLARE @RolId int;
DECLARE @NuevoAdministrador bit = 0;
SELECT @RolId = RolId
FROM Roles
WHERE Nombre = 'Administrador';

IF @RolId IS NULL
BEGIN
    INSERT INTO Roles (Nombre, Descripcion, Activo)
    VALUES ('Administrador', 'Control total del sistema', 1);
    SET @RolId = SCOPE_IDENTITY();
END
ELSE
BEGIN
    UPDATE Roles
    SET Descripcion = COALESCE(NULLIF(Descripcion, ''), 'Control total del sistema')
    WHERE RolId = @RolId;
END

DECLARE @UsuarioId int;
SELECT @UsuarioId = UsuarioId
FROM Usuarios
WHERE UsuarioLogin = 'admin';

IF @UsuarioId IS NULL
BEGIN
    INSERT INTO Usuarios
    (
        EmpresaId, Nombre, UsuarioLogin, PasswordHash, Correo, Activo,
        IntentosFallidos, BloqueadoHasta, FechaCreacion, ResetToken, ResetTokenExpira,
        RequiereCambioPassword, EsCuentaMaestra, Telefono, UltimoAcceso
    )
    VALUES
    (
        @EmpresaId, 'Administrador General', 'admin', @PasswordHash, @InitialRecoveryEmail, 1,
        0, NULL, SYSDATETIME(), NULL, NULL,
        1, 1, NULL, NULL
    );
    SET @UsuarioId = SCOPE_IDENTITY();
    SET @NuevoAdministrador = 1;
END
ELSE
BEGIN
    UPDATE Usuarios
    SET EmpresaId = COALESCE(EmpresaId, @EmpresaId),
        Correo = COALESCE(NULLIF(Correo, ''), @InitialRecoveryEmail)
    WHERE UsuarioId = @UsuarioId;
END

IF @NuevoAdministrador = 1 AND NOT EXISTS (SELECT 1 FROM UsuarioRoles WHERE UsuarioId = @UsuarioId AND RolId = @RolId)
BEGIN
    INSERT INTO UsuarioRoles (UsuarioId, RolId)
    VALUES (@UsuarioId, @RolId);
END

DECLARE @MetodosPagoBase TABLE (Nombre nvarchar(80) NOT NULL);
INSERT INTO @MetodosPagoBase (Nombre)
VALUES ('Efectivo'), ('Tarjeta'), ('Transferencia'), ('Mixto');

INSERT INTO MetodosPago (Nombre, Activo)
SELECT mp.Nombre, 1
FROM @MetodosPagoBase mp
WHERE NOT EXISTS
(
    SELECT 1
    FROM MetodosPago m
    WHERE m.Nombre = mp.Nombre
);

UPDATE m
SET Activo = 1
FROM MetodosPago m
INNER JOIN @MetodosPagoBase mp ON mp.Nombre = m.Nombre;

DECLARE @PermisosBase TABLE
(
    Modulo nvarchar(80) NOT NULL,
    Accion nvarchar(80) NOT NULL,
    Descripcion nvarchar(250) NOT NULL
);

INSERT INTO @PermisosBase (Modulo, Accion, Descripcion)
VALUES
    ('*', '*', 'Permiso global de la cuenta maestra administradora.'),
    ('Dashboard', 'Ver', 'Ver dashboard ejecutivo.'),
    ('Ventas', 'Administrar', 'Crear, consultar, imprimir y anular ventas.'),
    ('Ventas', 'Crear', 'Crear ventas y facturas de venta.'),
    ('Ventas', 'Anular', 'Anular ventas registradas y revertir inventario.'),
    ('Ventas', 'Ver', 'Consultar historial y detalles de ventas.'),
    ('Compras', 'Administrar', 'Crear y consultar compras.'),
    ('Compras', 'Crear', 'Crear compras y entradas de inventario.'),
    ('Compras', 'Ver', 'Consultar historial y detalles de compras.'),
    ('Compras', 'Devolver', 'Registrar devoluciones de compra/proveedor con inventario, caja y cuentas por pagar.'),
    ('Caja', 'Administrar', 'Abrir, operar, cerrar y consultar caja.'),
    ('Caja', 'Abrir', 'Abrir caja operativa.'),
    ('Caja', 'Cerrar', 'Cerrar caja operativa.'),
    ('Inventario', 'Administrar', 'Administrar productos, existencias, lotes, vencimientos y kardex.'),
    ('Productos', 'Administrar', 'Crear, editar, desactivar y etiquetar productos.'),
    ('Productos', 'Crear', 'Crear productos.'),
    ('Productos', 'Editar', 'Editar productos.'),
    ('Clientes', 'Administrar', 'Administrar clientes.'),
    ('Proveedores', 'Administrar', 'Administrar proveedores.'),
    ('Finanzas', 'Administrar', 'Consultar cuentas por cobrar, cuentas por pagar, bancos y conciliaciones.'),
    ('Finanzas', 'AplicarAbono', 'Aplicar abonos a cuentas por cobrar.'),
    ('Finanzas', 'AplicarPago', 'Aplicar pagos a cuentas por pagar.'),
    ('Finanzas', 'Historial', 'Consultar historial de abonos y pagos financieros.'),
    ('RRHH', 'Administrar', 'Administrar recursos humanos.'),
    ('Nomina', 'Administrar', 'Administrar nómina.'),
    ('Nomina', 'Crear', 'Crear nóminas de empleados activos.'),
    ('Nomina', 'EditarDetalle', 'Editar deducciones, bonificaciones y horas extras en nómina.'),
    ('Nomina', 'Aprobar', 'Aprobar nóminas antes del pago.'),
    ('Nomina', 'Pagar', 'Registrar pago de nómina.'),
    ('Nomina', 'Anular', 'Anular nóminas no pagadas.'),
    ('FacturacionElectronica', 'Administrar', 'Administrar comprobantes y facturación electrónica.'),
    ('Reportes', 'Ver', 'Ver, exportar e imprimir reportes.'),
    ('Empresa', 'Administrar', 'Administrar datos de la empresa.'),
    ('Configuracion', 'Administrar', 'Administrar configuración del sistema.'),
    ('Licencia', 'Administrar', 'Verificar y activar licencia.'),
    ('Auditoria', 'Ver', 'Consultar auditoría e incidentes.'),
    ('Backup', 'Administrar', 'Crear y restaurar respaldos.'),
    ('Seguridad', 'Administrar', 'Administrar usuarios, roles y permisos.'),
    ('Usuarios', 'Administrar', 'Administrar usuarios.'),
    ('Roles', 'Administrar', 'Administrar roles.'),
    ('Permisos', 'Administrar', 'Administrar permisos.'),
    ('RolPermisos', 'Administrar', 'Asignar permisos a roles.'),
    ('UsuarioRoles', 'Administrar', 'Asignar roles a usuarios.'),
    ('Notificaciones', 'Ver', 'Ver notificaciones del sistema.');

INSERT INTO Permisos (Modulo, Accion, Descripcion, Activo)
SELECT pb.Modulo, pb.Accion, pb.Descripcion, 1
FROM @PermisosBase pb
WHERE NOT EXISTS
(
    SELECT 1
    FROM Permisos p
    WHERE p.Modulo = pb.Modulo
      AND p.Accion = pb.Accion
);

INSERT INTO RolPermisos (RolId, PermisoId)
SELECT @RolId, p.PermisoId
FROM Permisos p
WHERE @NuevoAdministrador = 1 AND p.Activo = 1
  AND NOT EXISTS
  (
      SELECT 1
      FROM RolPermisos rp
      WHERE rp.RolId = @RolId
        AND rp.PermisoId = p.PermisoId
  );

IF NOT EXISTS (SELECT 1 FROM Comprobantes WHERE TipoComprobante = 'Factura consumo' AND Serie = 'B02')
BEGIN
    INSERT INTO Comprobantes
        (TipoComprobante, Serie, SecuenciaInicial, SecuenciaFinal, SecuenciaActual, FechaVencimiento, Activo)
    VALUES
        ('Factura consumo', 'B02', 1, 999999, 1, DATEADD(year, 2, CAST(GETDATE() AS date)), 1);
END

IF NOT EXISTS (SELECT 1 FROM Comprobantes WHERE TipoComprobante = 'Crédito fiscal' AND Serie = 'B01')
BEGIN
    INSERT INTO Comprobantes
        (TipoComprobante, Serie, SecuenciaInicial, SecuenciaFinal, SecuenciaActual, FechaVencimiento, Activo)
    VALUES
        ('Crédito fiscal', 'B01', 1, 999999, 1, DATEADD(year, 2, CAST(GETDATE() AS date)), 1);
END

COMMIT TRANSACTION;";

            using SqlCommand cmd = new(sql, connection);
            cmd.CommandTimeout = 120;
            // Both values are passed as parameters instead of being concatenated into the script
            // text.
            cmd.Parameters.AddWithValue("@PasswordHash", passwordHash);
            cmd.Parameters.AddWithValue("@InitialRecoveryEmail", InitialRecoveryEmail);
            // @NuevoAdministrador is 1 only when this run inserted the admin. It gates both
            // linking the admin to the role and granting every active permission to that role. On
            // later runs, missing payment methods and permissions are still added, but new
            // permissions are not granted to an existing role. Permissions are matched on the
            // (Modulo, Accion) pair, and existing descriptions are not updated. The four base
            // payment methods are inserted if missing and reactivated if present. Receipt series
            // B02 and B01 are seeded once each, covering 1 to 999999 and expiring two years after
            // the current date.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Any row whose UsuarioLogin is 'admin' counts, whether active or not.
        /// </summary>
        private static bool UsuarioAdminExiste(SqlConnection connection)
        {
            using SqlCommand cmd = new("SELECT COUNT(1) FROM Usuarios WHERE UsuarioLogin = 'admin';", connection);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
    }
}
