/*
 * Brings a SQL Server database up to the schema the application expects, or, for accounts that may
 * not maintain the schema, only checks it. A maintainer run takes a DatabaseSchemaLock and makes
 * sure the control table dbo.__SELNOLIASchemaMigrations exists. It then walks the ordered list
 * from ObtenerMigraciones, running each unrecorded action and its registration row in one
 * transaction, and stops at the first failure. One SQL batch then checks the required tables,
 * columns, triggers and a unique index, and the run is audited. Every action shares the
 * connection, the migration's transaction and one result list, and most guard each change with
 * existence checks so a rerun on a partly updated database repeats nothing. Codes whose phase
 * number exceeds MaxReleasedMigrationPhase are neither applied nor required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Instances carry only the audit directory. Every helper is static and works on the connection it
/// is given and, inside a migration, on that migration's transaction, so no state is shared between
/// calls.
/// </summary>
public class DatabaseMigrationService
{
    /// <summary>
    /// Passed unchanged to AuditoriaService at the end of a maintainer run. Null is accepted and
    /// forwarded as is; migrations and schema validation never read it.
    /// </summary>
    private readonly string? _auditDirectory;

    /// <summary>
    /// Highest phase number a migration code may carry and still be applied or required.
    /// IsReleasedMigration compares the digits after the leading F against it, so with 72 the code
    /// F72-014 passes and F73-001 through F76-001 are left out. Raising it makes those later
    /// entries pending on the next maintainer run and mandatory for VerificarInicioOperativo on
    /// every other machine.
    /// </summary>
    private const int MaxReleasedMigrationPhase = 72;

    public DatabaseMigrationService(string? auditDirectory = null)
    {
        _auditDirectory = auditDirectory;
    }

    /// <summary>
    /// Entry point for a full update. It opens its own connection, which is disposed when the
    /// method returns, and returns the lines built by AplicarEnConexion. Any exception from
    /// opening, locking, a migration or the final schema check propagates to the caller, and the
    /// lines gathered before it are lost with the list.
    /// </summary>
    public List<string> AplicarActualizacionesPendientes(string? connectionString = null)
    {
        // A null argument falls back to the configured connection string from
        // DatabaseService.ObtenerConnectionStringConfigurado.
        using var connection = new SqlConnection(connectionString ?? DatabaseService.ObtenerConnectionStringConfigurado());
        connection.Open();
        return AplicarEnConexion(connection);
    }

    /// <summary>
    /// Core routine on an already open connection. Non-maintainers get a read-only verification.
    /// Maintainers get, in this order: the lock, the control table, pending migrations in list
    /// order, the final schema check and the audit entry. The list can hold several lines per
    /// migration, because helpers add their own OK, OMITIDA or ERROR lines next to the APLICADA
    /// line.
    /// </summary>
    private List<string> AplicarEnConexion(SqlConnection connection)
    {
        var resultados = new List<string>();

        // Solo quienes pueden mantener el esquema ejecutan migraciones y
        // reparaciones. Los equipos operativos verifican el esquema publicado,
        // sin crear tablas, índices ni cambiar datos.
        if (!DatabaseSchemaAccess.CanMaintain(connection))
        {
            // Throws DatabaseMaintenanceRequiredException when the schema check fails or a
            // released code is not recorded. On success this branch returns a single line and
            // writes no audit entry.
            VerificarInicioOperativo(connection);
            resultados.Add("OK - Esquema vigente verificado en modo operativo, sin ejecutar migraciones ni reparaciones.");
            return resultados;
        }

        // The discard variable keeps the lock object alive until the method exits. Control-table
        // creation, every migration, the final validation and the audit write all run while it
        // exists, and it is disposed even when a migration throws.
        using var _ = new DatabaseSchemaLock(connection);

        // Las migraciones ajustan esquema o datos de forma atómica por migración.
        // La creación de la tabla de control debe estar aplicada antes de entrar a la
        // lista de migraciones para que el registro de cada cambio sea posible.
        CrearTablaControl(connection);

        // List order is execution order, and later actions rely on tables earlier ones create. For
        // example, F33-001 adds columns to FacturasElectronicas, which F29-001 creates, and
        // F71-001 grants permissions to the Vendedor Mostrador role, which F70-001 inserts.
        foreach (var migration in ObtenerMigraciones())
        {
            // Checked outside any transaction, one query per code. A recorded code is skipped
            // without running its action, so editing an action's SQL changes nothing on databases
            // that already list its code.
            if (MigracionAplicada(connection, migration.Codigo))
            {
                resultados.Add($"OK - {migration.Codigo}: ya estaba aplicada.");
                continue;
            }

            // Declared outside the try so that the catch and finally blocks can reach it. It stays
            // null if BeginTransaction itself throws, which the null-conditional calls below allow
            // for.
            SqlTransaction? transaction = null;

            try
            {
                transaction = connection.BeginTransaction();
                // The action and the registration row share this transaction, so a code is
                // recorded only when its changes commit. Every SqlCommand the action builds must
                // be given this transaction: SqlClient refuses to execute a command without it
                // while a local transaction is pending on the connection.
                migration.Accion(connection, transaction, resultados);
                RegistrarMigracion(connection, transaction, migration);
                // The commit happens before the APLICADA line is added, so that line only appears
                // for changes that reached the database.
                transaction.Commit();

                resultados.Add($"APLICADA - {migration.Codigo}: {migration.Descripcion}");
            }
            catch (Exception ex)
            {
                // Rollback is wrapped because it can itself throw when the server has already
                // ended the transaction after a severe error. Swallowing that keeps the
                // migration's own exception as the one reported and rethrown.
                try { transaction?.Rollback(); } catch { }
                // This line goes into resultados, but the method throws right after, so callers of
                // AplicarActualizacionesPendientes never receive the list. The failure is visible
                // through the system log entry and the exception.
                resultados.Add($"ERROR - {migration.Codigo}: {ex.Message}");
                new SystemLogService(connection.ConnectionString).Error("Migraciones SQL", $"No fue posible aplicar {migration.Codigo}.", ex);
                // Throwing ends the loop: later migrations are not attempted, while earlier ones
                // stay committed and recorded. The next run therefore resumes at the failing code.
                // The original exception is kept as InnerException.
                throw new InvalidOperationException($"No fue posible aplicar la migración crítica {migration.Codigo}. El sistema no continuará con una base de datos incompleta.", ex);
            }
            finally
            {
                // Runs after both the commit path and the rollback path. Disposing a
                // SqlTransaction that was never committed also rolls it back.
                transaction?.Dispose();
            }
        }

        // Reached only when nothing added a line, for example with an empty released list. Each
        // already-applied code adds its own OK line, so a database that is up to date still
        // produces one line per code.
        if (resultados.Count == 0)
        {
            resultados.Add("No había actualizaciones pendientes.");
        }

        // Runs after all migrations have committed and outside any transaction. If it throws, the
        // database keeps the applied migrations, the audit entry below is not written, and the
        // exception reaches the caller.
        ValidarSchemaPublicado(connection, resultados);

        // The logged count is the number of result lines, not of migrations. Helper lines and the
        // validation OK line are included, so 50 lines yield 'Actualizaciones
        // verificadas/aplicadas: 50.'.
        new AuditoriaService(connection.ConnectionString, _auditDirectory)
            .Registrar("Configuración", "Actualización SQL", $"Actualizaciones verificadas/aplicadas: {resultados.Count}.");

        return resultados;
    }

    /// <summary>
    /// Public wrapper for callers that only want the check, whatever the account's maintenance
    /// rights. It opens and disposes its own connection and sends only read queries and
    /// table-variable work.
    /// </summary>
    public void VerificarSchemaPublicado(string connectionString)
    {
        using var connection = new SqlConnection(connectionString);
        connection.Open();
        VerificarInicioOperativo(connection);
    }

    /// <summary>
    /// Read-only startup gate, shared by VerificarSchemaPublicado and the non-maintainer path of
    /// AplicarEnConexion. The published-schema check runs first, so a missing table is reported
    /// before any missing code. Then each released code must be in the control table: a database
    /// recorded up to F72-013 but lacking F72-014 fails with 'Falta una migracion requerida:
    /// F72-014'.
    /// </summary>
    internal static void VerificarInicioOperativo(SqlConnection connection)
    {
        try
        {
            // A fresh list is passed because result lines are discarded here; only a thrown
            // exception matters.
            ValidarSchemaPublicado(connection, new List<string>());

            // Uses the same phase filter as the maintainer path, so codes above
            // MaxReleasedMigrationPhase are not demanded. If the control table is absent,
            // MigracionAplicada answers false and the first code fails the check.
            foreach (var migration in ObtenerMigraciones())
            {
                if (!MigracionAplicada(connection, migration.Codigo))
                {
                    throw new InvalidOperationException($"Falta una migracion requerida: {migration.Codigo}");
                }
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            // SqlException from the queries and InvalidOperationException from both checks are
            // wrapped into one exception type, so callers can tell a database that needs
            // maintenance from other errors, which propagate unwrapped.
            throw new DatabaseMaintenanceRequiredException(ex);
        }
    }

    /// <summary>
    /// Sends one batch that gathers every missing object into a table variable and returns their
    /// names; an empty result means the database matches. On failure it adds one ERROR line listing
    /// all names and throws, so all gaps are reported together instead of one per start.
    /// </summary>
    private static void ValidarSchemaPublicado(SqlConnection connection, List<string> resultados)
    {
        // Checkpoint F72: valida tablas, columnas, triggers e índices de la instalación publicada.
        const string sql = @"DECLARE @Faltantes TABLE (Objeto NVARCHAR(160) NOT NULL);

DECLARE @Tablas TABLE (Nombre SYSNAME NOT NULL);
INSERT INTO @Tablas (Nombre)
VALUES
    ('__SELNOLIASchemaMigrations'),
    ('Usuarios'),
    ('Empleados'),
    ('Roles'),
    ('Permisos'),
    ('Empresas'),
    ('Sucursales'),
    ('Productos'),
    ('Inventario'),
    ('Ventas'),
    ('VentaDetalles'),
    ('FacturasElectronicas'),
    ('Licencias'),
    ('ConfiguracionSistema'),
    ('DgiiFiscalConfiguracion'),
    ('DgiiEnviosHistorial'),
    ('InventarioVencidoAcciones'),
    ('ExpiredInventoryActionEvents'),
    ('Preventas'),
    ('Cotizaciones'),
    ('Devoluciones'),
    ('DevolucionDetalles'),
    ('CompanyReturnPolicies'),
    ('ReturnSaleSnapshots'),
    ('ReturnLegacyReviews'),
    ('ReturnCompensations'),
    ('ReturnExchanges'),
    ('QuarantineDecisions'),
    ('SupportRecoveryRequests'),
    ('SupportRecoveryConsumptions'),
    ('ReturnCases'),
    ('ReturnCaseLines'),
    ('ReturnCaseEvents'),
    ('ReturnResolutions'),
    ('ReturnQuarantine'),
    ('Reportes'),
    ('ReportesA4Configuracion'),
    ('ReportesGenerados');

INSERT INTO @Faltantes (Objeto)
SELECT 'Tabla dbo.' + Nombre
FROM @Tablas t
WHERE OBJECT_ID('dbo.' + t.Nombre, 'U') IS NULL;

DECLARE @Columnas TABLE (Tabla SYSNAME NOT NULL, Columna SYSNAME NOT NULL);
INSERT INTO @Columnas (Tabla, Columna)
VALUES
    ('Usuarios', 'IntentosFallidos'),
    ('InventarioVencidoAcciones','OperacionId'),
    ('ExpiredInventoryActionEvents','AccionId'),
    ('ExpiredInventoryActionEvents','NewState'),
    ('ExpiredInventoryActionEvents','PreviousState'),
    ('ExpiredInventoryActionEvents','Observation'),
    ('ExpiredInventoryActionEvents','ActorId'),
    ('ExpiredInventoryActionEvents','CreatedUtc'),
    ('SupportRecoveryRequests', 'RequestHash'),
    ('SupportRecoveryRequests', 'UsuarioId'),
    ('SupportRecoveryRequests', 'CredentialDigest'),
    ('SupportRecoveryRequests', 'CreatedUtc'),
    ('SupportRecoveryConsumptions', 'RequestHash'),
    ('SupportRecoveryConsumptions', 'UsuarioId'),
    ('SupportRecoveryConsumptions', 'GrantIssuedUnix'),
    ('SupportRecoveryConsumptions', 'GrantExpiresUnix'),
    ('SupportRecoveryConsumptions', 'AuditEventId'),
    ('SupportRecoveryConsumptions', 'ConsumedUtc'),
    ('ReturnLegacyReviews', 'SaleId'),
    ('ReturnLegacyReviews', 'ActorId'),
    ('ReturnLegacyReviews', 'Reason'),
    ('ReturnLegacyReviews', 'TermsJson'),
    ('ReturnLegacyReviews', 'CreatedUtc'),
    ('ReturnCompensations', 'CompensationId'),
    ('ReturnCompensations', 'RequestId'),
    ('ReturnCompensations', 'DebtRestored'),
    ('ReturnCompensations', 'CashRecovered'),
    ('ReturnExchanges', 'RequestId'),
    ('ReturnExchanges', 'NewSaleId'),
    ('ReturnExchanges', 'AppliedCredit'),
    ('ReturnExchanges', 'Collected'),
    ('ReturnExchanges', 'Refunded'),
    ('QuarantineDecisions', 'OperationId'),
    ('QuarantineDecisions', 'RequestId'),
    ('QuarantineDecisions', 'SaleDetailId'),
    ('QuarantineDecisions', 'Quantity'),
    ('QuarantineDecisions', 'Action'),
    ('QuarantineDecisions', 'ActorId'),
    ('Usuarios', 'BloqueadoHasta'),
    ('Usuarios', 'RequiereCambioPassword'),
    ('Usuarios', 'EsCuentaMaestra'),
    ('Empleados', 'CumpleanosDia'),
    ('Empleados', 'CumpleanosMes'),
    ('Productos', 'ImagenRuta'),
    ('Productos', 'CodigoBarra'),
    ('ConfiguracionSistema', 'ModalidadVenta'),
    ('ConfiguracionSistema', 'PreventaActiva'),
    ('Ventas', 'TipoVenta'),
    ('Ventas', 'NumeroComprobante'),
    ('FacturasElectronicas', 'ModoFiscal'),
    ('Licencias', 'FuenteActivacion'),
    ('Licencias', 'FechaUltimaValidacion'),
    ('Devoluciones', 'Estado'),
    ('DevolucionDetalles', 'VentaDetalleId'),
    ('DevolucionDetalles', 'CompraDetalleId'),
    ('CompanyReturnPolicies','RulesJson'),
    ('ReturnSaleSnapshots','SoldAt');

INSERT INTO @Faltantes (Objeto)
SELECT 'Columna dbo.' + c.Tabla + '.' + c.Columna
FROM @Columnas c
WHERE OBJECT_ID('dbo.' + c.Tabla, 'U') IS NOT NULL
  AND COL_LENGTH('dbo.' + c.Tabla, c.Columna) IS NULL;

INSERT INTO @Faltantes(Objeto)
SELECT 'Trigger dbo.'+v.Nombre FROM (VALUES('TR_InventarioVencidoAcciones_Immutable'),('TR_ExpiredInventoryActionEvents_Immutable')) v(Nombre)
WHERE NOT EXISTS(SELECT 1 FROM sys.triggers WHERE name=v.Nombre AND OBJECT_SCHEMA_NAME(object_id)='dbo' AND is_disabled=0);
INSERT INTO @Faltantes(Objeto)
SELECT 'Indice dbo.InventarioVencidoAcciones.UX_Expired_Operation'
WHERE NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.InventarioVencidoAcciones') AND name='UX_Expired_Operation' AND is_unique=1 AND is_disabled=0);
SELECT Objeto FROM @Faltantes ORDER BY Objeto;";

        // The batch checks many objects through OBJECT_ID, COL_LENGTH and catalog views. A
        // 90-second timeout replaces SqlCommand's default of 30 seconds.
        using var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = 90
        };

        // Each row is one display string such as 'Tabla dbo.Preventas' or 'Columna
        // dbo.Usuarios.IntentosFallidos'. Columns are listed only for tables that exist, so a
        // missing table yields one Tabla entry rather than one per expected column. Triggers must
        // be in dbo and enabled, and UX_Expired_Operation must be unique and enabled. A disabled
        // trigger or index is reported exactly like a missing one.
        var faltantes = new List<string>();

        using var reader = command.ExecuteReader();

        // Rows arrive sorted by the full string, so every Columna entry comes before the Indice
        // entry, then the Tabla entries, then the Trigger entries.
        while (reader.Read())
        {
            faltantes.Add(reader.GetString(0));
        }

        // An empty result adds the OK line and returns without throwing.
        if (faltantes.Count == 0)
        {
            resultados.Add("OK - Schema publicado F72 validado.");
            return;
        }

        // Example: a missing Preventas table and a disabled TR_InventarioVencidoAcciones_Immutable
        // give 'Tabla dbo.Preventas, Trigger dbo.TR_InventarioVencidoAcciones_Immutable'. The same
        // text goes into the ERROR line and into the exception message.
        var detalle = string.Join(", ", faltantes);
        resultados.Add("ERROR - Schema publicado incompleto: " + detalle);

        throw new InvalidOperationException(
            "La base de datos no coincide con el schema publicado F72. Faltan: " + detalle);
    }

    /// <summary>
    /// Creates the control table outside any transaction, before the first MigracionAplicada
    /// lookup, so that both the lookup and RegistrarMigracion find it. The IF makes later runs a
    /// no-op, and an existing table's column definitions are not compared with this one.
    /// </summary>
    private static void CrearTablaControl(SqlConnection connection)
    {
        const string sql = @"
            IF OBJECT_ID('dbo.__SELNOLIASchemaMigrations', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.__SELNOLIASchemaMigrations
                (
                    Codigo NVARCHAR(80) NOT NULL PRIMARY KEY,
                    Descripcion NVARCHAR(250) NOT NULL,
                    FechaAplicacion DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
                    Equipo NVARCHAR(150) NULL
                );
            END;";

        using var command = new SqlCommand(sql, connection) { CommandTimeout = 90 };
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Answers whether a code is recorded. It takes no transaction, and its callers use it only
    /// while no transaction is open on the connection. Codigo is the primary key, so the count is 0
    /// or 1. A missing control table selects 0 instead of failing, which lets
    /// VerificarInicioOperativo report a missing migration rather than a SQL error.
    /// </summary>
    private static bool MigracionAplicada(SqlConnection connection, string codigo)
    {
        const string sql = @"
            IF OBJECT_ID('dbo.__SELNOLIASchemaMigrations', 'U') IS NULL
                SELECT 0;
            ELSE
                SELECT COUNT(1) FROM dbo.__SELNOLIASchemaMigrations WHERE Codigo = @Codigo;";

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@Codigo", codigo);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Writes the code, description and machine name inside the migration's transaction, so the row
    /// vanishes if the commit does not happen. The IF NOT EXISTS guard avoids a primary-key
    /// violation if the code is already present. FechaAplicacion comes from the column default. A
    /// Codigo longer than 80 characters or a Descripcion longer than 250 exceeds the column sizes
    /// and fails the insert, rolling the migration back.
    /// </summary>
    private static void RegistrarMigracion(SqlConnection connection, SqlTransaction transaction, MigrationDefinition migration)
    {
        const string sql = @"
            IF NOT EXISTS (SELECT 1 FROM dbo.__SELNOLIASchemaMigrations WHERE Codigo = @Codigo)
            BEGIN
                INSERT INTO dbo.__SELNOLIASchemaMigrations (Codigo, Descripcion, Equipo)
                VALUES (@Codigo, @Descripcion, @Equipo);
            END;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Codigo", migration.Codigo);
        command.Parameters.AddWithValue("@Descripcion", migration.Descripcion);
        // Equipo stores the name of the computer that applied the migration.
        command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the full ordered list on every call and returns only released entries. Codes must
    /// stay unique because they key the control table. Renaming a shipped code makes it pending
    /// again, so its action would run a second time on databases that recorded the old name.
    /// </summary>
    private static List<MigrationDefinition> ObtenerMigraciones()
    {
        // Some actions sit behind two codes: F72-005 and F74-001 both call
        // AplicarCreditoPreciosCliente, and F72-014 and F73-001 both call
        // AplicarDevolucionesCompraProveedor. With the limit at 72, F73-001 onward are filtered
        // out. When the limit is raised, the shared actions run again under the new codes, and
        // their existence checks then mostly produce 'ya existe' lines.
        var all = new List<MigrationDefinition>
        {
            new("F19-001-INDICES-OPERATIVOS", "Índices operativos para ventas, inventario, auditoría y finanzas.", AplicarIndicesOperativos),
            new("F19-002-TABLA-CONTROL", "Tabla interna de control de migraciones de base de datos.", (connection, transaction, resultados) =>
            {
                // On the maintainer path, CrearTablaControl has already created this table outside
                // the transaction. The IF therefore finds it, and only the result line below is
                // added.
                EjecutarSql(connection, transaction, @"
                        IF OBJECT_ID('dbo.__SELNOLIASchemaMigrations', 'U') IS NULL
                        BEGIN
                            CREATE TABLE dbo.__SELNOLIASchemaMigrations
                            (
                                Codigo NVARCHAR(80) NOT NULL PRIMARY KEY,
                                Descripcion NVARCHAR(250) NOT NULL,
                                FechaAplicacion DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
                                Equipo NVARCHAR(150) NULL
                            );
                        END;");
                resultados.Add("OK - Tabla de control de migraciones verificada.");
            }),
            new("F19-003-PERMISOS-MANTENIMIENTO", "Permisos base para mantenimiento técnico y actualizaciones SQL.", AplicarPermisosMantenimiento),
            new("F20-001-DIALOGOS-SELNOLIA", "Registro interno de actualización visual de diálogos SELNOLIA.", (connection, transaction, resultados) =>
            {
                // No se crean ni modifican tablas: la actualización es visual/local.
                resultados.Add("OK - Diálogos de confirmación estilo SELNOLIA verificados.");
            }),
            new("F22-001-SEGURIDAD-LOGIN", "Política de bloqueo de inicio de sesión y columnas de seguridad.", AplicarSeguridadLogin),
            new("F29-001-SELECTOR-FACTURAS-FE", "Columnas e índices para selector de facturas en Facturación Electrónica.", AplicarSelectorFacturasFE),
            new("F30-001-ASIGNAR-NCF-FE", "Soporte para asignar NCF/e-NCF desde Facturación Electrónica.", AplicarAsignarNcfFE),
            new("F32-001-FLUJO-OPERATIVO", "Índices y preparación para pruebas de flujo completo operativo.", AplicarFlujoOperativo),
            new("F33-001-XML-FISCAL-PREPARACION", "Campos e índices para archivo fiscal de preparación y validación local.", AplicarXmlFiscalPreparacion),
            new("F34-001-LICENCIAMIENTO-FINAL", "Campos, auditoría e índices para licenciamiento final comercial.", AplicarLicenciamientoFinal),
            new("F38-001-GESTION-VENCIDOS", "Tabla e índices para merma, devolución y cuarentena de productos vencidos.", AplicarGestionVencidos),
            new("F44-001-DGII-CORE-FIRMA", "Configuración fiscal documental, logs fiscales y campos para firma/sello local.", AplicarDgiiCoreFirma),
            new("F45-001-DGII-ENVIO-CONSULTA", "Historial fiscal documental compatible con bases anteriores.", AplicarDgiiEnvioConsulta),
            new("F48-001-PREPARACION-COMERCIAL", "Historial de preparación comercial, validación BD real y versión candidata.", AplicarPreparacionComercial),
            new("F49-001-VERSION-CANDIDATA-RC1", "Snapshots de versión candidata RC1 y checklist final de PC limpia.", AplicarVersionCandidataRc1),
            new("F50-001-SOPORTE-TECNICO", "Historial de paquetes de soporte técnico y diagnóstico exportable.", AplicarSoporteTecnico),
            new("F54-001-DGII-FINAL", "Centro fiscal documental final, snapshots de cumplimiento y evidencia fiscal.", AplicarDgiiFinal),
            new("F55-001-DGII-PRUEBA-GUIADA", "Prueba fiscal guiada y evidencia documental.", AplicarDgiiPruebaGuiada),
            new("F63-001-PAGINACION-RENDIMIENTO", "Indices de soporte para paginacion en historiales fiscales, auditoria, inventario y Kardex.", AplicarPaginacionRendimiento),
            new("F64-001-CIERRE-FINANZAS-OPERATIVO", "Reparacion historica de creditos sin CxC/CxP, caja CxC e indices de Finanzas.", AplicarCierreFinanzasOperativo),
            new("F64-002-REPORTES-A4-HISTORIAL", "Tablas base de reportes, configuracion A4 e historial de reportes generados.", AplicarReportesA4Historial),
            new("F65-001-POS-VISUAL-PRODUCTOS", "Imagen de producto para caja rapida visual y punto de venta.", AplicarPosVisualProductos),
            new("F66-001-CODIGO-INTERNO-BARRA-PRODUCTOS", "Codigo interno unico, codigo de barra comercial y busqueda avanzada de productos.", AplicarCodigoInternoBarraProductos),
            new("F67-001-CIERRE-SEGURIDAD-DGII", "Cierre profesional de permisos de almacen y sincronizacion fiscal documental.", AplicarCierreSeguridadDgii),
            new("F68-001-FISCAL-DOCUMENTAL-LIMPIEZA-E2E", "Limpieza fiscal documental: archiva pruebas E2E, apaga conexion directa DGII y normaliza modo fisico.", AplicarFiscalDocumentalLimpiezaE2E),
            new("F69-001-FISCAL-DOCUMENTAL-CATALOGOS", "Normalizacion de catalogos visibles fiscales documentales.", AplicarFiscalDocumentalCatalogos),
            new("F70-001-PREVENTA-MOSTRADOR-CAJA", "Base profesional opcional para preventa de mostrador, cola de caja y comisiones.", AplicarPreventaMostradorCaja),
            new("F71-001-COTIZACIONES-PROFORMAS", "Modulo comercial de cotizaciones/proformas convertibles a venta.", AplicarCotizacionesProformas),
            new("F72-001-DEVOLUCIONES-NOTA-CREDITO", "Flujo profesional de devoluciones de venta y base para nota de credito.", AplicarDevolucionesNotaCredito),
            new("F72-002-EMPLEADOS-FOTO", "Foto del empleado en SQL con limite de almacenamiento.", AplicarFotoEmpleado),
            new("F72-003-AUDITORIA-ENTREGA", "Identidad estable para entrega de auditoria durable.", AplicarAuditoriaEntrega),
            new("F72-004-CUMPLEANOS-EMPLEADOS", "Cumpleanos opcional sin ano y avisos en cada inicio de sesion.", AplicarCumpleanosEmpleado),
            new("F72-005-CREDITO-CAJA", "Dependencias de politicas de credito usadas por Caja.", AplicarCreditoPreciosCliente),
            new("F72-006-POLITICA-DEVOLUCION", "Configuracion versionada de politica comercial por empresa.", AplicarPoliticaDevolucion),
            new("F72-007-DEVOLUCIONES-SEGURAS", "Referencias, politica por venta e historial inmutable de devoluciones.", (c,t,r)=>{ReturnWorkflowSchema.Apply(c,t);r.Add("Devoluciones seguras preparadas; sin alterar ventas historicas.");}),
            new("F72-008-REVISION-DEVOLUCIONES-ANTERIORES", "Revision administrativa explicita de facturas sin politica historica.", (c,t,r)=>{ReturnWorkflowSchema.ApplyLegacyReview(c,t);r.Add("Revision administrativa disponible; ninguna factura autorizada automaticamente.");}),
            new("F72-009-COMPENSACION-DEVOLUCIONES", "Correcciones vinculadas inmutables de devoluciones por Caja.", (c,t,r)=>{ReturnWorkflowSchema.ApplyCompensations(c,t);r.Add("Compensaciones preparadas; no se modifica historial ni saldos existentes.");}),
            new("F72-010-CAMBIOS-CAJA", "Cambio atomico de mercancia vinculado a devolucion y nueva venta por Caja.", (c,t,r)=>{ReturnWorkflowSchema.ApplyExchanges(c,t);r.Add("Cambios preparados; sin alterar documentos historicos.");}),
            new("F72-011-CUARENTENA", "Inspeccion y destinos trazables de cuarentena.", (c,t,r)=>{QuarantineSchema.Apply(c,t);r.Add("Cuarentena preparada; sin liberar existencias automaticamente.");}),
            new("F72-012-SOPORTE-USO-UNICO", "Solicitudes de soporte registradas y consumo atomico de un solo uso.", (c,t,r)=>{SupportRecoverySchema.Apply(c,t);r.Add("Recuperacion por soporte de uso unico preparada; no modifica contrasenas existentes.");}),
            new("F72-013-VENCIDOS-HISTORIAL", "Acciones de vencidos inmutables y resolucion trazable de proveedor.", (c,t,r)=>{ExpiredInventorySchema.Apply(c,t);r.Add("Historial de vencidos protegido; sin modificar acciones ni existencias anteriores.");}),
            new("F72-014-DEVOLUCIONES-COMPRA-PROVEEDOR", "Dependencias de devoluciones de compra/proveedor usadas por Compras.", AplicarDevolucionesCompraProveedor),
            new("F73-001-DEVOLUCIONES-COMPRA-PROVEEDOR", "Flujo profesional de devoluciones de compra/proveedor con inventario, caja y CxP.", AplicarDevolucionesCompraProveedor),
            new("F74-001-CREDITO-PRECIOS-CLIENTE", "Politicas de credito y precios especiales por cliente.", AplicarCreditoPreciosCliente),
            new("F75-001-CEDULA-UNICA-CLIENTES", "Proteccion de cedula unica para clientes.", AplicarCedulaUnicaClientes),
            new("F76-001-REGIONALIZACION-EMPRESA", "Base multi-pais, moneda, impuesto e identificacion fiscal para empresa.", AplicarRegionalizacionEmpresa),
        };
        // Filtering keeps the relative order of the entries. The F72-007 to F72-013 lambdas pass
        // the connection and this migration's transaction to other schema classes and add one line
        // each. Their work is therefore tied to the commit or rollback that also covers the code's
        // registration row.
        return all.Where(IsReleasedMigration).ToList();
    }

    /// <summary>
    /// Adds optional day and month columns, a CHECK tying them together and a filtered index, all
    /// in one batch. The constraint and the index go through EXEC because a statement that
    /// references columns added earlier in the same batch fails to compile. EXEC compiles its text
    /// separately at run time, after the ALTERs have run.
    /// </summary>
    private static void AplicarCumpleanosEmpleado(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        // Rule traces: NULL/NULL passes; day 29, month 2 passes because no year is stored; day 30,
        // month 2 fails; day 31, month 4 fails; day 15 with a NULL month fails, since both must be
        // set or both empty. The filtered index also names Empleados.Activo and Nombre, which this
        // batch does not add and so must already exist.
        const string sql = @"IF COL_LENGTH('dbo.Empleados','CumpleanosDia') IS NULL
    ALTER TABLE dbo.Empleados ADD CumpleanosDia TINYINT NULL;
IF COL_LENGTH('dbo.Empleados','CumpleanosMes') IS NULL
    ALTER TABLE dbo.Empleados ADD CumpleanosMes TINYINT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE parent_object_id=OBJECT_ID('dbo.Empleados') AND name='CK_Empleados_Cumpleanos')
    EXEC('ALTER TABLE dbo.Empleados WITH CHECK ADD CONSTRAINT CK_Empleados_Cumpleanos CHECK (
        (CumpleanosDia IS NULL AND CumpleanosMes IS NULL) OR
        (CumpleanosDia IS NOT NULL AND CumpleanosMes IS NOT NULL AND CumpleanosMes BETWEEN 1 AND 12 AND CumpleanosDia BETWEEN 1 AND
            CASE WHEN CumpleanosMes=2 THEN 29 WHEN CumpleanosMes IN (4,6,9,11) THEN 30 ELSE 31 END));');
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Empleados') AND name='IX_Empleados_Cumpleanos')
    EXEC('CREATE INDEX IX_Empleados_Cumpleanos ON dbo.Empleados(CumpleanosMes,CumpleanosDia) INCLUDE (Nombre) WHERE Activo=1 AND CumpleanosDia IS NOT NULL;');";
        // Runs inside the migration's transaction. WITH CHECK validates existing rows, so if the
        // two columns already held a pair such as day 31, month 6, adding the constraint fails and
        // the whole batch rolls back.
        using var command = new SqlCommand(sql, connection, transaction);
        command.ExecuteNonQuery();
        resultados.Add("Cumpleanos: solo dia/mes opcionales y avisos en cada inicio de sesion.");
    }

    /// <summary>
    /// Creates one table only when it is absent; no rows are inserted. UNIQUE(CompanyId, Version)
    /// allows many versions per company but never two with the same number. Version must be
    /// positive, Days must be between 0 and 3650, and ReceiptText needs at least one non-blank
    /// character.
    /// </summary>
    private static void AplicarPoliticaDevolucion(SqlConnection connection,SqlTransaction transaction,List<string> resultados)
    {
        // The REFERENCES clauses to Empresas(EmpresaId) and Usuarios(UsuarioId) make the CREATE
        // fail when either table or key column is absent, which aborts the migration.
        EjecutarSql(connection,transaction,@"IF OBJECT_ID('dbo.CompanyReturnPolicies','U') IS NULL
CREATE TABLE dbo.CompanyReturnPolicies
(
    PolicyId BIGINT IDENTITY PRIMARY KEY,
    CompanyId INT NOT NULL REFERENCES dbo.Empresas(EmpresaId),
    Version INT NOT NULL CHECK(Version>0),
    AcceptReturns BIT NOT NULL,
    Days INT NOT NULL CHECK(Days BETWEEN 0 AND 3650),
    AllowPartial BIT NOT NULL,
    RequireAuthorization BIT NOT NULL,
    AllowedItems NVARCHAR(2000) NOT NULL,
    ExcludedItems NVARCHAR(2000) NOT NULL,
    ReceiptText NVARCHAR(1000) NOT NULL CHECK(LEN(LTRIM(RTRIM(ReceiptText)))>0),
    CreatedUtc DATETIME2 NOT NULL,
    CreatedBy INT NOT NULL REFERENCES dbo.Usuarios(UsuarioId),
    CONSTRAINT UQ_CompanyReturnPolicies_Version UNIQUE(CompanyId,Version)
);");
        resultados.Add("Politica comercial de devolucion: versiones por empresa preparadas sin activar reglas predeterminadas.");
    }

    /// <summary>
    /// Adds a nullable GUID column and a unique index filtered to non-NULL values. Any number of
    /// older rows can keep NULL, while each assigned EventoEntregaId may appear only once; a second
    /// insert of the same value raises a duplicate-key error. The index goes through EXEC for the
    /// same compile reason as the birthday constraint.
    /// </summary>
    private static void AplicarAuditoriaEntrega(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        const string sql = @"IF COL_LENGTH('dbo.AuditoriaEventos', 'EventoEntregaId') IS NULL
    ALTER TABLE dbo.AuditoriaEventos ADD EventoEntregaId UNIQUEIDENTIFIER NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.AuditoriaEventos') AND name='UX_Auditoria_EventoEntrega')
    EXEC('CREATE UNIQUE INDEX UX_Auditoria_EventoEntrega ON dbo.AuditoriaEventos(EventoEntregaId) WHERE EventoEntregaId IS NOT NULL;');";
        using var command = new SqlCommand(sql, connection, transaction);
        command.ExecuteNonQuery();
        resultados.Add("Auditoria: entrega idempotente preparada.");
    }

    /// <summary>
    /// Adds Foto through the shared helper, then adds the size CHECK in a separate EjecutarSql
    /// batch, which is what lets the constraint reference the column the previous call just
    /// created. Accepted lengths are 1 to 262144 bytes: NULL passes, a zero-length value fails and
    /// 262145 bytes fails. No summary line is added beyond the helper's column line.
    /// </summary>
    private static void AplicarFotoEmpleado(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empleados", "Foto", "VARBINARY(MAX) NULL");
        EjecutarSql(connection, transaction, @"IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE parent_object_id = OBJECT_ID('dbo.Empleados') AND name = 'CK_Empleados_Foto_Size')
    ALTER TABLE dbo.Empleados WITH CHECK ADD CONSTRAINT CK_Empleados_Foto_Size
    CHECK (Foto IS NULL OR DATALENGTH(Foto) BETWEEN 1 AND 262144);");
    }

    /// <summary>
    /// Decides from the code text alone whether an entry takes part in applying and verifying.
    /// Codes that cannot be read as F plus a number count as released, so only a parsed phase above
    /// the limit excludes an entry.
    /// </summary>
    private static bool IsReleasedMigration(MigrationDefinition migration)
    {
        var codigo = migration.Codigo;
        // Codes shorter than two characters, or not starting with an uppercase F, are never
        // filtered: 'X1' and 'f80-001' both return true.
        if (codigo.Length < 2 || codigo[0] != 'F') return true;

        // IndexOf gives -1 when there is no dash and 1 when the dash follows the F directly.
        // Neither passes dash > 1, so the whole remainder after F is parsed.
        var dash = codigo.IndexOf('-', StringComparison.Ordinal);
        // Traces: 'F19-001-…' has its dash at 3, so the text is '19'. 'F73-001-…' gives '73'.
        // 'F100' has no dash and gives '100'. 'F-001' has its dash at 1 and gives '-001'.
        var numberText = dash > 1 ? codigo[1..dash] : codigo[1..];
        // int.TryParse accepts a leading sign, so '-001' parses to -1 and is released. '19' is
        // released and '73' and '100' are not, since both exceed 72. Text that does not parse,
        // such as 'X' from 'FX-1', is treated as released.
        return !int.TryParse(numberText, out var phase) || phase <= MaxReleasedMigrationPhase;
    }

    /// <summary>
    /// Returns without any result line when Empresas is absent. Otherwise it adds six NOT NULL
    /// columns whose defaults fill existing rows, then replaces NULL or empty values with the same
    /// defaults. The UPDATE also sets Moneda to 'DOP' when it is blank. This method does not add
    /// Moneda, so the column must already exist or the batch fails and the migration rolls back.
    /// </summary>
    private static void AplicarRegionalizacionEmpresa(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Empresas")) return;

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empresas", "PaisCodigo", "NVARCHAR(10) NOT NULL CONSTRAINT DF_Empresas_PaisCodigo DEFAULT('DO')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empresas", "PaisNombre", "NVARCHAR(100) NOT NULL CONSTRAINT DF_Empresas_PaisNombre DEFAULT(N'República Dominicana')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empresas", "SimboloMoneda", "NVARCHAR(15) NOT NULL CONSTRAINT DF_Empresas_SimboloMoneda DEFAULT('RD$')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empresas", "NombreImpuesto", "NVARCHAR(40) NOT NULL CONSTRAINT DF_Empresas_NombreImpuesto DEFAULT('ITBIS')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empresas", "NombreIdentificacionFiscal", "NVARCHAR(60) NOT NULL CONSTRAINT DF_Empresas_NombreIdentificacionFiscal DEFAULT('RNC')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empresas", "Cultura", "NVARCHAR(20) NOT NULL CONSTRAINT DF_Empresas_Cultura DEFAULT('es-DO')");

        // NULLIF turns '' into NULL so that COALESCE can apply the default: '' becomes 'DO', NULL
        // becomes 'DO', 'MX' stays 'MX'. Rows that are already filled keep their values, so a
        // rerun changes nothing.
        EjecutarSql(connection, transaction, @"UPDATE dbo.Empresas
SET PaisCodigo = COALESCE(NULLIF(PaisCodigo, ''), 'DO'),
    PaisNombre = COALESCE(NULLIF(PaisNombre, ''), N'República Dominicana'),
    SimboloMoneda = COALESCE(NULLIF(SimboloMoneda, ''), 'RD$'),
    NombreImpuesto = COALESCE(NULLIF(NombreImpuesto, ''), 'ITBIS'),
    NombreIdentificacionFiscal = COALESCE(NULLIF(NombreIdentificacionFiscal, ''), 'RNC'),
    Cultura = COALESCE(NULLIF(Cultura, ''), 'es-DO'),
    Moneda = COALESCE(NULLIF(Moneda, ''), 'DOP');");

        resultados.Add("OK - Regionalización de empresa verificada.");
    }

    /// <summary>
    /// Installs a trigger that rejects a client whose normalized cedula matches another client's.
    /// Normalization trims the value, then removes '-' and spaces, so '12-34 5' and '12345'
    /// collide. Blank or NULL cedulas are exempt, so many clients may have none. Duplicates already
    /// stored are not checked at install time; they fail only when one of those rows is next
    /// inserted or updated.
    /// </summary>
    private static void AplicarCedulaUnicaClientes(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Clientes")) return;

        // CREATE OR ALTER replaces the trigger body on a rerun. It is sent as a batch of its own
        // because CREATE TRIGGER must be the first statement in its batch. On a match the trigger
        // raises a severity-16 error and issues ROLLBACK TRANSACTION, which undoes the caller's
        // whole transaction, not just the offending statement. Two equal new cedulas in one
        // multi-row insert also match each other.
        EjecutarSql(connection, transaction, @"CREATE OR ALTER TRIGGER dbo.TR_Clientes_Cedula_Unica
ON dbo.Clientes
AFTER INSERT, UPDATE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS
    (
        SELECT 1
        FROM inserted i
        WHERE NULLIF(REPLACE(REPLACE(LTRIM(RTRIM(ISNULL(i.Cedula, ''))), '-', ''), ' ', ''), '') IS NOT NULL
          AND EXISTS
          (
              SELECT 1
              FROM dbo.Clientes c
              WHERE c.ClienteId <> i.ClienteId
                AND REPLACE(REPLACE(LTRIM(RTRIM(ISNULL(c.Cedula, ''))), '-', ''), ' ', '') =
                    REPLACE(REPLACE(LTRIM(RTRIM(ISNULL(i.Cedula, ''))), '-', ''), ' ', '')
          )
    )
    BEGIN
        RAISERROR('La cedula del cliente ya existe. Una cedula no puede repetirse.', 16, 1);
        ROLLBACK TRANSACTION;
        RETURN;
    END;
END;");

        resultados.Add("OK - Protección de cédula única para clientes verificada.");
    }

    /// <summary>
    /// Adds credit columns to Clientes when that table exists, defaulting to inactive credit, a
    /// zero limit and 30 days. It then creates ClientePrecios even when Clientes is absent.
    /// UQ_ClientePrecios_Cliente_Producto allows one price row per client and product, so a new
    /// price for an existing pair has to update that row.
    /// </summary>
    private static void AplicarCreditoPreciosCliente(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (TablaExiste(connection, transaction, "Clientes"))
        {
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Clientes", "CreditoActivo", "BIT NOT NULL CONSTRAINT DF_Clientes_CreditoActivo DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Clientes", "LimiteCredito", "DECIMAL(18,2) NOT NULL CONSTRAINT DF_Clientes_LimiteCredito DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Clientes", "DiasCredito", "INT NOT NULL CONSTRAINT DF_Clientes_DiasCredito DEFAULT (30)");
        }

        // Each foreign key is added only when the referenced table exists and no foreign key with
        // that name exists anywhere in the database, so a later run adds it once the table
        // appears. WITH CHECK validates existing rows: a price row that points at an absent client
        // makes the ALTER fail and rolls the migration back.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.ClientePrecios', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ClientePrecios
    (
        ClientePrecioId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ClientePrecios PRIMARY KEY,
        ClienteId INT NOT NULL,
        ProductoId INT NOT NULL,
        Precio DECIMAL(18,2) NOT NULL,
        Activo BIT NOT NULL CONSTRAINT DF_ClientePrecios_Activo DEFAULT (1),
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_ClientePrecios_FechaCreacion DEFAULT SYSDATETIME(),
        ActualizadoEn DATETIME2 NULL,
        CONSTRAINT UQ_ClientePrecios_Cliente_Producto UNIQUE (ClienteId, ProductoId)
    );
END;

IF OBJECT_ID('dbo.ClientePrecios', 'U') IS NOT NULL
   AND OBJECT_ID('dbo.Clientes', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_ClientePrecios_Clientes')
BEGIN
    ALTER TABLE dbo.ClientePrecios WITH CHECK
    ADD CONSTRAINT FK_ClientePrecios_Clientes
    FOREIGN KEY (ClienteId) REFERENCES dbo.Clientes(ClienteId);
END;

IF OBJECT_ID('dbo.ClientePrecios', 'U') IS NOT NULL
   AND OBJECT_ID('dbo.Productos', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_ClientePrecios_Productos')
BEGIN
    ALTER TABLE dbo.ClientePrecios WITH CHECK
    ADD CONSTRAINT FK_ClientePrecios_Productos
    FOREIGN KEY (ProductoId) REFERENCES dbo.Productos(ProductoId);
END;");

        // Activo is a key column, so a query for one client's active prices can read ProductoId
        // and Precio from the index alone.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "ClientePrecios",
            "IX_ClientePrecios_Cliente_Activo",
            new[] { "ClienteId", "Activo" },
            "CREATE INDEX IX_ClientePrecios_Cliente_Activo ON dbo.ClientePrecios(ClienteId, Activo) INCLUDE (ProductoId, Precio);");

        resultados.Add("OK - Crédito por cliente y precios especiales verificados.");
    }

    /// <summary>
    /// Prepares return tables for purchase returns. It adds a nullable CompraDetalleId link on
    /// detail lines and two filtered indexes that cover only purchase rows. It also grants the
    /// Compras/Devolver permission, together with Compras/Administrar, to the Administrador,
    /// Supervisor and Contabilidad roles. Every step is guarded, so running it again under another
    /// code adds only 'ya existe' lines.
    /// </summary>
    private static void AplicarDevolucionesCompraProveedor(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        // The table check comes first because AgregarColumnaSiNoExiste does not test for the table
        // itself.
        if (TablaExiste(connection, transaction, "DevolucionDetalles"))
        {
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "DevolucionDetalles", "CompraDetalleId", "BIGINT NULL");

            CrearIndiceSiExisteTablaYColumnas(
                connection,
                transaction,
                resultados,
                "DevolucionDetalles",
                "IX_DevolucionDetalles_CompraDetalle",
                new[] { "CompraDetalleId" },
                "CREATE INDEX IX_DevolucionDetalles_CompraDetalle ON dbo.DevolucionDetalles(CompraDetalleId) WHERE CompraDetalleId IS NOT NULL;");
        }

        // Needs Devoluciones with CompraId, Estado and Fecha. On a database whose Devoluciones
        // lacks CompraId, the index is reported OMITIDA and the migration still commits.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Devoluciones",
            "IX_Devoluciones_Compra_Estado",
            new[] { "CompraId", "Estado", "Fecha" },
            "CREATE INDEX IX_Devoluciones_Compra_Estado ON dbo.Devoluciones(CompraId, Estado, Fecha DESC) WHERE CompraId IS NOT NULL;");

        // Only Permisos is tested. The grant also reads dbo.Roles and writes dbo.RolPermisos, so
        // both must exist whenever Permisos does. The CROSS JOIN pairs each active listed role
        // with both permissions, for example 3 roles × 2 permissions = 6 candidate rows, and NOT
        // EXISTS drops the pairs already granted. Compras/Administrar is granted only if it
        // already exists, since this batch does not insert it.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Permisos', 'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Permisos WHERE Modulo = 'Compras' AND Accion = 'Devolver')
        INSERT INTO dbo.Permisos (Modulo, Accion, Descripcion, Activo)
        VALUES ('Compras', 'Devolver', 'Registrar devoluciones de compra/proveedor con inventario, caja y cuentas por pagar.', 1);

    ;WITH PermisosDestino AS
    (
        SELECT PermisoId
        FROM dbo.Permisos
        WHERE Modulo = 'Compras'
          AND Accion IN ('Devolver', 'Administrar')
    ),
    RolesDestino AS
    (
        SELECT RolId
        FROM dbo.Roles
        WHERE Activo = 1
          AND Nombre IN ('Administrador', 'Supervisor', 'Contabilidad')
    )
    INSERT INTO dbo.RolPermisos (RolId, PermisoId)
    SELECT r.RolId, p.PermisoId
    FROM RolesDestino r
    CROSS JOIN PermisosDestino p
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.RolPermisos rp
        WHERE rp.RolId = r.RolId
          AND rp.PermisoId = p.PermisoId
    );
END;");

        resultados.Add("OK - Devoluciones de compra/proveedor, permisos e indices verificados.");
    }

    /// <summary>
    /// Creates the return header and detail tables, backfills Estado on an older Devoluciones, adds
    /// three indexes and seeds two permissions for four roles. VentaId and CompraId are both
    /// nullable, and the filtered indexes rely on that: sale returns are indexed by VentaId here,
    /// purchase returns by CompraId in AplicarDevolucionesCompraProveedor.
    /// </summary>
    private static void AplicarDevolucionesNotaCredito(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Devoluciones', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Devoluciones
    (
        DevolucionId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Devoluciones PRIMARY KEY,
        VentaId BIGINT NULL,
        CompraId BIGINT NULL,
        UsuarioId INT NOT NULL,
        TipoDevolucion NVARCHAR(30) NOT NULL,
        Motivo NVARCHAR(300) NULL,
        Total DECIMAL(18,2) NOT NULL CONSTRAINT DF_Devoluciones_Total DEFAULT (0),
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_Devoluciones_Fecha DEFAULT (SYSDATETIME()),
        Estado NVARCHAR(30) NOT NULL CONSTRAINT DF_Devoluciones_Estado DEFAULT ('Registrada')
    );
END;");

        // A table created just above already has Estado, so the helper only reports it. The
        // separate constraint name ending in _F72 keeps a late add on an older table from clashing
        // with DF_Devoluciones_Estado, because default constraint names must be unique within the
        // schema.
        if (TablaExiste(connection, transaction, "Devoluciones"))
        {
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Devoluciones", "Estado", "NVARCHAR(30) NOT NULL CONSTRAINT DF_Devoluciones_Estado_F72 DEFAULT ('Registrada')");
        }

        // Created after Devoluciones because its FK references that table. The FK rejects detail
        // rows whose DevolucionId has no header.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.DevolucionDetalles', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.DevolucionDetalles
    (
        DevolucionDetalleId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DevolucionDetalles PRIMARY KEY,
        DevolucionId BIGINT NOT NULL,
        VentaDetalleId BIGINT NULL,
        ProductoId INT NOT NULL,
        ProductoNombre NVARCHAR(250) NOT NULL,
        Cantidad DECIMAL(18,4) NOT NULL,
        PrecioUnitario DECIMAL(18,2) NOT NULL,
        Descuento DECIMAL(18,2) NOT NULL CONSTRAINT DF_DevolucionDetalles_Descuento DEFAULT (0),
        Impuesto DECIMAL(18,2) NOT NULL CONSTRAINT DF_DevolucionDetalles_Impuesto DEFAULT (0),
        Total DECIMAL(18,2) NOT NULL,
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_DevolucionDetalles_FechaCreacion DEFAULT (SYSDATETIME()),
        CONSTRAINT FK_DevolucionDetalles_Devoluciones FOREIGN KEY (DevolucionId) REFERENCES dbo.Devoluciones(DevolucionId)
    );
END;");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Devoluciones",
            "IX_Devoluciones_Venta_Estado",
            new[] { "VentaId", "Estado", "Fecha" },
            "CREATE INDEX IX_Devoluciones_Venta_Estado ON dbo.Devoluciones(VentaId, Estado, Fecha DESC) WHERE VentaId IS NOT NULL;");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "DevolucionDetalles",
            "IX_DevolucionDetalles_Devolucion",
            new[] { "DevolucionId" },
            "CREATE INDEX IX_DevolucionDetalles_Devolucion ON dbo.DevolucionDetalles(DevolucionId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "DevolucionDetalles",
            "IX_DevolucionDetalles_VentaDetalle",
            new[] { "VentaDetalleId" },
            "CREATE INDEX IX_DevolucionDetalles_VentaDetalle ON dbo.DevolucionDetalles(VentaDetalleId) WHERE VentaDetalleId IS NOT NULL;");

        // Grants Ventas/Devolver and Devoluciones/Ver to Administrador, Supervisor, Cajero and
        // Contabilidad when those roles are active. A role that is inactive now gets nothing, and
        // it is not picked up later, because the code is recorded after this single run.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Permisos', 'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Permisos WHERE Modulo = 'Ventas' AND Accion = 'Devolver')
        INSERT INTO dbo.Permisos (Modulo, Accion, Descripcion, Activo)
        VALUES ('Ventas', 'Devolver', 'Registrar devoluciones de venta con inventario, caja y nota de credito.', 1);

    IF NOT EXISTS (SELECT 1 FROM dbo.Permisos WHERE Modulo = 'Devoluciones' AND Accion = 'Ver')
        INSERT INTO dbo.Permisos (Modulo, Accion, Descripcion, Activo)
        VALUES ('Devoluciones', 'Ver', 'Consultar devoluciones registradas.', 1);

    ;WITH PermisosDestino AS
    (
        SELECT PermisoId, Modulo, Accion
        FROM dbo.Permisos
        WHERE (Modulo = 'Ventas' AND Accion = 'Devolver')
           OR (Modulo = 'Devoluciones' AND Accion = 'Ver')
    ),
    RolesDestino AS
    (
        SELECT RolId
        FROM dbo.Roles
        WHERE Activo = 1
          AND Nombre IN ('Administrador', 'Supervisor', 'Cajero', 'Contabilidad')
    )
    INSERT INTO dbo.RolPermisos (RolId, PermisoId)
    SELECT r.RolId, p.PermisoId
    FROM RolesDestino r
    CROSS JOIN PermisosDestino p
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.RolPermisos rp
        WHERE rp.RolId = r.RolId
          AND rp.PermisoId = p.PermisoId
    );
END;");

        resultados.Add("OK - Devoluciones de venta, detalle, permisos e indices verificados.");
    }

    /// <summary>
    /// Creates the quote header and detail tables, three indexes and five permissions with a
    /// per-role grant matrix. Estado is limited to Abierta, Convertida, Anulada and Vencida and
    /// defaults to Abierta. NumeroCotizacion must be unique. VentaId and FechaConversion start
    /// NULL, and nothing in the schema ties them to Estado.
    /// </summary>
    private static void AplicarCotizacionesProformas(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Cotizaciones', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Cotizaciones
    (
        CotizacionId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Cotizaciones PRIMARY KEY,
        NumeroCotizacion NVARCHAR(30) NOT NULL,
        ClienteId INT NULL,
        ClienteNombre NVARCHAR(200) NULL,
        UsuarioId INT NOT NULL,
        SucursalId INT NOT NULL,
        VentaId BIGINT NULL,
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_Cotizaciones_Fecha DEFAULT (SYSDATETIME()),
        FechaVencimiento DATE NOT NULL,
        FechaConversion DATETIME2 NULL,
        Subtotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_Cotizaciones_Subtotal DEFAULT (0),
        Impuesto DECIMAL(18,2) NOT NULL CONSTRAINT DF_Cotizaciones_Impuesto DEFAULT (0),
        Descuento DECIMAL(18,2) NOT NULL CONSTRAINT DF_Cotizaciones_Descuento DEFAULT (0),
        Total DECIMAL(18,2) NOT NULL CONSTRAINT DF_Cotizaciones_Total DEFAULT (0),
        Estado NVARCHAR(30) NOT NULL CONSTRAINT DF_Cotizaciones_Estado DEFAULT ('Abierta'),
        Observaciones NVARCHAR(500) NULL,
        CreadoPorUsuarioId INT NOT NULL,
        ActualizadoPorUsuarioId INT NULL,
        CONSTRAINT UQ_Cotizaciones_Numero UNIQUE (NumeroCotizacion),
        CONSTRAINT CK_Cotizaciones_Estado CHECK (Estado IN ('Abierta', 'Convertida', 'Anulada', 'Vencida'))
    );
END;

IF OBJECT_ID('dbo.CotizacionDetalles', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CotizacionDetalles
    (
        CotizacionDetalleId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CotizacionDetalles PRIMARY KEY,
        CotizacionId BIGINT NOT NULL,
        ProductoId INT NOT NULL,
        CodigoProducto NVARCHAR(80) NULL,
        ProductoNombre NVARCHAR(250) NOT NULL,
        Cantidad DECIMAL(18,4) NOT NULL,
        PrecioUnitario DECIMAL(18,2) NOT NULL,
        Descuento DECIMAL(18,2) NOT NULL CONSTRAINT DF_CotizacionDetalles_Descuento DEFAULT (0),
        Impuesto DECIMAL(18,2) NOT NULL CONSTRAINT DF_CotizacionDetalles_Impuesto DEFAULT (0),
        Total DECIMAL(18,2) NOT NULL,
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_CotizacionDetalles_FechaCreacion DEFAULT (SYSDATETIME()),
        CONSTRAINT FK_CotizacionDetalles_Cotizaciones FOREIGN KEY (CotizacionId) REFERENCES dbo.Cotizaciones(CotizacionId)
    );
END;");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Cotizaciones",
            "IX_Cotizaciones_Estado_Fecha",
            new[] { "Estado", "Fecha" },
            "CREATE INDEX IX_Cotizaciones_Estado_Fecha ON dbo.Cotizaciones(Estado, Fecha DESC);");

        // The check lists only ClienteId and Estado. Fecha is indexed as well and exists in the
        // table created above, but an older Cotizaciones without Fecha would make the CREATE INDEX
        // fail and abort the migration.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Cotizaciones",
            "IX_Cotizaciones_Cliente",
            new[] { "ClienteId", "Estado" },
            "CREATE INDEX IX_Cotizaciones_Cliente ON dbo.Cotizaciones(ClienteId, Estado, Fecha DESC) WHERE ClienteId IS NOT NULL;");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "CotizacionDetalles",
            "IX_CotizacionDetalles_Cotizacion",
            new[] { "CotizacionId" },
            "CREATE INDEX IX_CotizacionDetalles_Cotizacion ON dbo.CotizacionDetalles(CotizacionId);");

        // Inserts the missing Cotizaciones permissions, then grants them by role. Administrador
        // and Supervisor get all active ones, Cajero gets Ver, Crear and Convertir, Vendedor
        // Mostrador gets Ver and Crear, and Contabilidad gets Ver only. With all five active and
        // every role present, that makes 5+5+3+2+1 = 16 grants. Inactive permissions are not
        // granted.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Permisos', 'U') IS NOT NULL
BEGIN
    DECLARE @PermisosCotizaciones TABLE (Modulo NVARCHAR(80), Accion NVARCHAR(80), Descripcion NVARCHAR(250));

    INSERT INTO @PermisosCotizaciones (Modulo, Accion, Descripcion)
    VALUES
        ('Cotizaciones', 'Ver', 'Consultar cotizaciones y proformas.'),
        ('Cotizaciones', 'Crear', 'Crear cotizaciones y proformas.'),
        ('Cotizaciones', 'Convertir', 'Convertir cotizaciones vigentes en ventas.'),
        ('Cotizaciones', 'Anular', 'Anular cotizaciones no convertidas.'),
        ('Cotizaciones', 'Administrar', 'Administrar el módulo completo de cotizaciones.');

    INSERT INTO dbo.Permisos (Modulo, Accion, Descripcion, Activo)
    SELECT p.Modulo, p.Accion, p.Descripcion, 1
    FROM @PermisosCotizaciones p
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.Permisos existente
        WHERE existente.Modulo = p.Modulo
          AND existente.Accion = p.Accion
    );

    ;WITH PermisosCot AS
    (
        SELECT PermisoId, Accion
        FROM dbo.Permisos
        WHERE Modulo = 'Cotizaciones'
          AND Activo = 1
    ),
    RolesDestino AS
    (
        SELECT RolId, Nombre
        FROM dbo.Roles
        WHERE Activo = 1
          AND Nombre IN ('Administrador', 'Supervisor', 'Cajero', 'Vendedor Mostrador', 'Contabilidad')
    )
    INSERT INTO dbo.RolPermisos (RolId, PermisoId)
    SELECT r.RolId, p.PermisoId
    FROM RolesDestino r
    INNER JOIN PermisosCot p
        ON r.Nombre IN ('Administrador', 'Supervisor')
        OR (r.Nombre = 'Cajero' AND p.Accion IN ('Ver', 'Crear', 'Convertir'))
        OR (r.Nombre = 'Vendedor Mostrador' AND p.Accion IN ('Ver', 'Crear'))
        OR (r.Nombre = 'Contabilidad' AND p.Accion = 'Ver')
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.RolPermisos rp
        WHERE rp.RolId = r.RolId
          AND rp.PermisoId = p.PermisoId
    );
END;");

        resultados.Add("OK - Cotizaciones/proformas, detalle, permisos e indices verificados.");
    }

    /// <summary>
    /// Adds settings to ConfiguracionSistema and commission fields to Empleados when those tables
    /// exist. It then creates Preventas, PreventaDetalles and ComisionesVenta, six indexes,
    /// thirteen permissions and the Vendedor Mostrador role. The defaults leave the feature off on
    /// existing installs: ModalidadVenta 'Directa', PreventaActiva 0, no inventory reservation, and
    /// MinutosVencimientoPreventa 120.
    /// </summary>
    private static void AplicarPreventaMostradorCaja(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (TablaExiste(connection, transaction, "ConfiguracionSistema"))
        {
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "ConfiguracionSistema", "ModalidadVenta", "NVARCHAR(30) NOT NULL CONSTRAINT DF_ConfiguracionSistema_ModalidadVenta DEFAULT ('Directa')");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "ConfiguracionSistema", "PreventaActiva", "BIT NOT NULL CONSTRAINT DF_ConfiguracionSistema_PreventaActiva DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "ConfiguracionSistema", "MostrarVendedorEnFactura", "BIT NOT NULL CONSTRAINT DF_ConfiguracionSistema_MostrarVendedor DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "ConfiguracionSistema", "ReservarInventarioPreventa", "BIT NOT NULL CONSTRAINT DF_ConfiguracionSistema_ReservarInventarioPreventa DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "ConfiguracionSistema", "MinutosVencimientoPreventa", "INT NOT NULL CONSTRAINT DF_ConfiguracionSistema_MinutosVencimientoPreventa DEFAULT (120)");
        }

        // Empleados.UsuarioId is added as a plain nullable INT with no foreign key. The commission
        // flag defaults to 0 and the percentage to 0, so existing employees earn no commission
        // until these columns are set.
        if (TablaExiste(connection, transaction, "Empleados"))
        {
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empleados", "UsuarioId", "INT NULL");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empleados", "ComisionActiva", "BIT NOT NULL CONSTRAINT DF_Empleados_ComisionActiva DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "Empleados", "PorcentajeComisionVenta", "DECIMAL(9,4) NOT NULL CONSTRAINT DF_Empleados_PorcentajeComisionVenta DEFAULT (0)");
        }

        // Preventas.Estado is restricted to seven values and starts as 'EnviadaCaja'.
        // ComisionesVenta.Estado is restricted to Pendiente, Pagada, Anulada and Ajustada.
        // ComisionesVenta.VentaId is NOT NULL, so every commission row carries a sale id, although
        // no foreign key enforces it.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Preventas', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Preventas
    (
        PreventaId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Preventas PRIMARY KEY,
        NumeroPreventa NVARCHAR(30) NOT NULL,
        ClienteId INT NULL,
        ClienteNombre NVARCHAR(200) NULL,
        VendedorUsuarioId INT NOT NULL,
        VendedorEmpleadoId INT NULL,
        CajaUsuarioId INT NULL,
        SucursalId INT NULL,
        VentaId BIGINT NULL,
        Estado NVARCHAR(30) NOT NULL CONSTRAINT DF_Preventas_Estado DEFAULT ('EnviadaCaja'),
        Subtotal DECIMAL(18,2) NOT NULL CONSTRAINT DF_Preventas_Subtotal DEFAULT (0),
        Descuento DECIMAL(18,2) NOT NULL CONSTRAINT DF_Preventas_Descuento DEFAULT (0),
        Impuesto DECIMAL(18,2) NOT NULL CONSTRAINT DF_Preventas_Impuesto DEFAULT (0),
        Total DECIMAL(18,2) NOT NULL CONSTRAINT DF_Preventas_Total DEFAULT (0),
        Observaciones NVARCHAR(500) NULL,
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_Preventas_FechaCreacion DEFAULT (SYSDATETIME()),
        FechaEnvioCaja DATETIME2 NULL,
        FechaCobro DATETIME2 NULL,
        FechaCancelacion DATETIME2 NULL,
        CreadoPorUsuarioId INT NOT NULL,
        ActualizadoPorUsuarioId INT NULL,
        CONSTRAINT UQ_Preventas_NumeroPreventa UNIQUE (NumeroPreventa),
        CONSTRAINT CK_Preventas_Estado CHECK (Estado IN ('Borrador', 'EnviadaCaja', 'EnCobro', 'Facturada', 'Cancelada', 'Vencida', 'Devuelta'))
    );
END;

IF OBJECT_ID('dbo.PreventaDetalles', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PreventaDetalles
    (
        PreventaDetalleId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PreventaDetalles PRIMARY KEY,
        PreventaId BIGINT NOT NULL,
        ProductoId INT NOT NULL,
        CodigoProducto NVARCHAR(80) NULL,
        ProductoNombre NVARCHAR(250) NOT NULL,
        Cantidad DECIMAL(18,4) NOT NULL,
        PrecioUnitario DECIMAL(18,2) NOT NULL,
        Descuento DECIMAL(18,2) NOT NULL CONSTRAINT DF_PreventaDetalles_Descuento DEFAULT (0),
        Impuesto DECIMAL(18,2) NOT NULL CONSTRAINT DF_PreventaDetalles_Impuesto DEFAULT (0),
        Total DECIMAL(18,2) NOT NULL,
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_PreventaDetalles_FechaCreacion DEFAULT (SYSDATETIME()),
        CONSTRAINT FK_PreventaDetalles_Preventas FOREIGN KEY (PreventaId) REFERENCES dbo.Preventas(PreventaId)
    );
END;

IF OBJECT_ID('dbo.ComisionesVenta', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ComisionesVenta
    (
        ComisionVentaId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ComisionesVenta PRIMARY KEY,
        VentaId BIGINT NOT NULL,
        PreventaId BIGINT NULL,
        VendedorUsuarioId INT NOT NULL,
        VendedorEmpleadoId INT NULL,
        PorcentajeComision DECIMAL(9,4) NOT NULL,
        BaseComision DECIMAL(18,2) NOT NULL,
        MontoComision DECIMAL(18,2) NOT NULL,
        Estado NVARCHAR(30) NOT NULL CONSTRAINT DF_ComisionesVenta_Estado DEFAULT ('Pendiente'),
        FechaGeneracion DATETIME2 NOT NULL CONSTRAINT DF_ComisionesVenta_FechaGeneracion DEFAULT (SYSDATETIME()),
        FechaPago DATETIME2 NULL,
        Observaciones NVARCHAR(500) NULL,
        CreadoPorUsuarioId INT NOT NULL,
        CONSTRAINT CK_ComisionesVenta_Estado CHECK (Estado IN ('Pendiente', 'Pagada', 'Anulada', 'Ajustada'))
    );
END;");

        // Index creation runs after the CREATE TABLE batch, so on a fresh database each index
        // finds its table and columns instead of being reported OMITIDA.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Preventas",
            "IX_Preventas_Estado_Fecha",
            new[] { "Estado", "FechaCreacion" },
            "CREATE INDEX IX_Preventas_Estado_Fecha ON dbo.Preventas(Estado, FechaCreacion DESC);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Preventas",
            "IX_Preventas_Vendedor",
            new[] { "VendedorUsuarioId", "Estado" },
            "CREATE INDEX IX_Preventas_Vendedor ON dbo.Preventas(VendedorUsuarioId, Estado, FechaCreacion DESC);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Preventas",
            "IX_Preventas_Venta",
            new[] { "VentaId" },
            "CREATE INDEX IX_Preventas_Venta ON dbo.Preventas(VentaId) WHERE VentaId IS NOT NULL;");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "PreventaDetalles",
            "IX_PreventaDetalles_Preventa",
            new[] { "PreventaId" },
            "CREATE INDEX IX_PreventaDetalles_Preventa ON dbo.PreventaDetalles(PreventaId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "ComisionesVenta",
            "IX_ComisionesVenta_Vendedor_Estado",
            new[] { "VendedorUsuarioId", "Estado" },
            "CREATE INDEX IX_ComisionesVenta_Vendedor_Estado ON dbo.ComisionesVenta(VendedorUsuarioId, Estado, FechaGeneracion DESC);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "ComisionesVenta",
            "IX_ComisionesVenta_Venta",
            new[] { "VentaId" },
            "CREATE INDEX IX_ComisionesVenta_Venta ON dbo.ComisionesVenta(VentaId);");

        // Missing permissions are inserted by Modulo and Accion, so a rerun adds nothing. No
        // RolPermisos rows are written here, so neither the new role nor any existing role
        // receives these permissions from this migration. The role insert is guarded by name, so
        // at most one Vendedor Mostrador is created.
        EjecutarSql(connection, transaction, @"IF OBJECT_ID('dbo.Permisos', 'U') IS NOT NULL
BEGIN
    DECLARE @PermisosPreventa TABLE (Modulo NVARCHAR(80), Accion NVARCHAR(80), Descripcion NVARCHAR(250));

    INSERT INTO @PermisosPreventa (Modulo, Accion, Descripcion)
    VALUES
        ('Preventa', 'Ver', 'Consultar preventas de mostrador.'),
        ('Preventa', 'Crear', 'Crear preventas de mostrador.'),
        ('Preventa', 'EditarPropias', 'Editar preventas propias antes de enviarlas a caja.'),
        ('Preventa', 'EnviarCaja', 'Enviar preventas a la cola de caja.'),
        ('Preventa', 'CancelarPropia', 'Cancelar preventas propias no facturadas.'),
        ('Preventa', 'Administrar', 'Administrar preventas de todos los vendedores.'),
        ('Caja', 'CobrarPreventa', 'Cobrar preventas enviadas desde mostrador.'),
        ('Comisiones', 'Ver', 'Consultar comisiones de vendedores.'),
        ('Comisiones', 'Administrar', 'Administrar porcentajes, estados y pagos de comisiones.'),
        ('Comisiones', 'MarcarPagada', 'Marcar comisiones como pagadas.'),
        ('Inventario', 'Consultar', 'Consultar existencia y precio sin modificar inventario.'),
        ('Productos', 'Ver', 'Consultar productos sin modificar datos.'),
        ('Clientes', 'Ver', 'Consultar clientes sin modificar datos.');

    INSERT INTO dbo.Permisos (Modulo, Accion, Descripcion, Activo)
    SELECT p.Modulo, p.Accion, p.Descripcion, 1
    FROM @PermisosPreventa p
    WHERE NOT EXISTS
    (
        SELECT 1
        FROM dbo.Permisos existente
        WHERE existente.Modulo = p.Modulo
          AND existente.Accion = p.Accion
    );
END;

IF OBJECT_ID('dbo.Roles', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Nombre = 'Vendedor Mostrador')
BEGIN
    INSERT INTO dbo.Roles (Nombre, Descripcion, Activo)
    VALUES ('Vendedor Mostrador', 'Preventa de mostrador, consulta de inventario y envío controlado a caja.', 1);
END;");

        resultados.Add("OK - Base de preventa mostrador, cola de caja, permisos y comisiones verificada.");
    }

    /// <summary>
    /// Renames catalog rows from the DGII module to 'Fiscal documental' in two tables. Each table
    /// that is absent is skipped with an OMITIDA line, and the migration still commits.
    /// </summary>
    private static void AplicarFiscalDocumentalCatalogos(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (TablaExiste(connection, transaction, "Reportes"))
        {
            // Only rows with Modulo 'DGII' and one of the two listed names change, so another DGII
            // report keeps its module and name. A DGII row already named 'Historial fiscal
            // documental' only moves to the new module and gets the new description.
            EjecutarSql(connection, transaction, @"UPDATE dbo.Reportes
SET Modulo = 'Fiscal documental',
    Nombre = 'Historial fiscal documental',
    Descripcion = 'Reporte A4 de documentos fiscales preparados, firma/sello, PDF y entrega física.'
WHERE Modulo = 'DGII'
  AND Nombre IN ('Historial DGII', 'Historial fiscal documental');");

            resultados.Add("OK - Catálogo de reportes fiscales documentales normalizado.");
        }
        else
        {
            resultados.Add("OMITIDA - No existe tabla Reportes para normalizar catálogo fiscal.");
        }

        if (TablaExiste(connection, transaction, "ReportesA4Configuracion"))
        {
            // This WHERE uses OR. Every row with Modulo 'DGII' gets the new name whatever its
            // NombreReporte, and a row named 'Historial DGII A4' moves even when it sits under
            // another module. Trace: ('DGII', 'Libro ventas') becomes ('Fiscal documental',
            // 'Historial fiscal documental A4').
            EjecutarSql(connection, transaction, @"UPDATE dbo.ReportesA4Configuracion
SET Modulo = 'Fiscal documental',
    NombreReporte = 'Historial fiscal documental A4'
WHERE Modulo = 'DGII'
   OR NombreReporte IN ('Historico DGII A4', 'Historial DGII A4');");

            resultados.Add("OK - Configuración A4 fiscal documental normalizada.");
        }
        else
        {
            resultados.Add("OMITIDA - No existe tabla ReportesA4Configuracion para normalizar fiscal documental.");
        }
    }

    /// <summary>
    /// Archives fiscal test data in three steps, each skipped with an OMITIDA line if its table is
    /// absent. First it deactivates test sequences in Comprobantes, then it relabels matching
    /// FacturasElectronicas rows, then it switches the fiscal configuration to offline modes. All
    /// three run in order inside one transaction, and no row is deleted.
    /// </summary>
    private static void AplicarFiscalDocumentalLimpiezaE2E(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (TablaExiste(connection, transaction, "Comprobantes"))
        {
            // A sequence is deactivated when its type starts with 'E2E documental' or its Serie
            // starts with Z. NULL values are read as '', which matches neither pattern.
            EjecutarSql(connection, transaction, @"UPDATE dbo.Comprobantes
SET Activo = 0
WHERE ISNULL(TipoComprobante, '') LIKE 'E2E documental%'
   OR ISNULL(Serie, '') LIKE 'Z%';");
            resultados.Add("OK - Secuencias E2E/documentales de prueba desactivadas.");
        }
        else
        {
            resultados.Add("OMITIDA - No existe tabla Comprobantes para desactivar secuencias E2E.");
        }

        if (TablaExiste(connection, transaction, "FacturasElectronicas"))
        {
            // ModoFiscal is set only when the column exists, because naming a missing column would
            // make the UPDATE fail. The interpolated fragment is one of two fixed literals.
            var modoFiscalSet = ColumnaExiste(connection, transaction, "FacturasElectronicas", "ModoFiscal")
                ? ", ModoFiscal = 'PruebaInterna'"
                : string.Empty;

            // An invoice is archived when its NCF starts with Z or with the trimmed Serie of an
            // E2E documental sequence. Blank series are excluded, so an empty prefix cannot match
            // every NCF. Trace: Serie ' Q9 ' trims to 'Q9' and matches NCF 'Q9000001'. An existing
            // non-empty RespuestaDGII is kept. The subquery reads dbo.Comprobantes, so that table
            // must also exist.
            EjecutarSql(connection, transaction, $@"UPDATE fe
SET EstadoDGII = 'Archivado - prueba interna',
    RespuestaDGII = COALESCE(NULLIF(fe.RespuestaDGII, ''), 'Documento E2E interno archivado. No pertenece al flujo fiscal real del cliente.')
    {modoFiscalSet}
FROM dbo.FacturasElectronicas fe
WHERE ISNULL(fe.NCF, '') LIKE 'Z%'
   OR EXISTS
   (
       SELECT 1
       FROM dbo.Comprobantes c
       WHERE ISNULL(c.TipoComprobante, '') LIKE 'E2E documental%'
         AND NULLIF(LTRIM(RTRIM(ISNULL(c.Serie, ''))), '') IS NOT NULL
         AND ISNULL(fe.NCF, '') LIKE LTRIM(RTRIM(c.Serie)) + '%'
   );");
            resultados.Add("OK - Documentos fiscales E2E archivados fuera del flujo operativo real.");
        }
        else
        {
            resultados.Add("OMITIDA - No existe tabla FacturasElectronicas para archivar pruebas E2E.");
        }

        if (TablaExiste(connection, transaction, "DgiiFiscalConfiguracion"))
        {
            // Mapping: an Ambiente containing 'Produccion' becomes 'ArchivoInterno', one
            // containing 'Homologacion' becomes 'PreparacionFisica', a blank or NULL one becomes
            // 'PreparacionFisica', and any other value is kept, while both flags are set to 0.
            // Trace: 'Local' with EnvioHabilitado 1 keeps 'Local' and gets EnvioHabilitado 0. Rows
            // that are already offline with another named environment fall outside the WHERE.
            EjecutarSql(connection, transaction, @"UPDATE dbo.DgiiFiscalConfiguracion
SET Ambiente = CASE
        WHEN Ambiente LIKE '%Produccion%' THEN 'ArchivoInterno'
        WHEN Ambiente LIKE '%Homologacion%' THEN 'PreparacionFisica'
        ELSE COALESCE(NULLIF(Ambiente, ''), 'PreparacionFisica')
    END,
    EnvioHabilitado = 0,
    HomologacionConfirmada = 0
WHERE EnvioHabilitado = 1
   OR HomologacionConfirmada = 1
   OR Ambiente LIKE '%Produccion%'
   OR Ambiente LIKE '%Homologacion%'
   OR NULLIF(LTRIM(RTRIM(ISNULL(Ambiente, ''))), '') IS NULL;");
            resultados.Add("OK - Configuracion fiscal normalizada a modo documental fisico sin conexion directa.");
        }
        else
        {
            resultados.Add("OMITIDA - No existe tabla DgiiFiscalConfiguracion para normalizar modo documental.");
        }
    }

    /// <summary>
    /// The first block only reports: with Roles, Permisos and RolPermisos present it adds an OK
    /// line and changes no permission. The second block makes sure FacturasElectronicas has its
    /// fiscal columns, then creates a pending row for each historical sale that has a comprobante
    /// number but no invoice row.
    /// </summary>
    private static void AplicarCierreSeguridadDgii(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (TablaExiste(connection, transaction, "Roles") && TablaExiste(connection, transaction, "Permisos") && TablaExiste(connection, transaction, "RolPermisos"))
        {
            resultados.Add("OK - Permisos existentes de Almacen/Inventario conservados; las asignaciones se administran desde Seguridad.");
        }
        else
        {
            resultados.Add("OMITIDA - No existen Roles, Permisos o RolPermisos para cierre de seguridad.");
        }

        if (TablaExiste(connection, transaction, "Ventas") && TablaExiste(connection, transaction, "FacturasElectronicas"))
        {
            // On databases where F33-001 or F45-001 already added ModoFiscal or IntentosEnvioDGII,
            // these calls only report the columns. The _F67 constraint names differ from the names
            // those migrations use, so a fresh add here cannot collide with an existing default
            // constraint name.
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "ModoFiscal", "NVARCHAR(40) NOT NULL CONSTRAINT DF_FacturasElectronicas_ModoFiscal_F67 DEFAULT ('PreparacionLocal')");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "TipoECF", "NVARCHAR(20) NULL");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "IntentosEnvioDGII", "INT NOT NULL CONSTRAINT DF_FacturasElectronicas_IntentosEnvioDGII_F67 DEFAULT (0)");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "FechaGeneracion", "DATETIME2 NOT NULL CONSTRAINT DF_FacturasElectronicas_FechaGeneracion_F67 DEFAULT (SYSDATETIME())");

            // A sale qualifies when its Estado, read as 'Registrada' when NULL or blank, is not
            // 'Anulada'. Its trimmed NumeroComprobante must be non-empty, and no invoice row may
            // point at the sale or carry the same trimmed NCF, which NCF's UNIQUE constraint would
            // reject. TipoECF comes from the prefix: 'E31…' to 'E34…' give '31' to '34', 'B01…' to
            // 'B04…' give '01' to '04', and anything else gives '00'.
            EjecutarSql(connection, transaction, @"IF COL_LENGTH('dbo.Ventas', 'NumeroComprobante') IS NOT NULL
BEGIN
    INSERT INTO dbo.FacturasElectronicas
    (
        VentaId,
        NCF,
        EstadoDGII,
        ModoFiscal,
        TipoECF,
        IntentosEnvioDGII,
        FechaGeneracion
    )
    SELECT
        v.VentaId,
        LTRIM(RTRIM(v.NumeroComprobante)) AS NCF,
        'Pendiente' AS EstadoDGII,
        'PreparacionLocal' AS ModoFiscal,
        CASE
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E31%' THEN '31'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E32%' THEN '32'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E33%' THEN '33'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E34%' THEN '34'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B01%' THEN '01'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B02%' THEN '02'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B03%' THEN '03'
            WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B04%' THEN '04'
            ELSE '00'
        END AS TipoECF,
        0 AS IntentosEnvioDGII,
        SYSDATETIME() AS FechaGeneracion
    FROM dbo.Ventas v
    WHERE ISNULL(NULLIF(LTRIM(RTRIM(v.Estado)), ''), 'Registrada') <> 'Anulada'
      AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL
      AND NOT EXISTS
      (
          SELECT 1
          FROM dbo.FacturasElectronicas fe
          WHERE fe.VentaId = v.VentaId
      )
      AND NOT EXISTS
      (
          SELECT 1
          FROM dbo.FacturasElectronicas fe
          WHERE LTRIM(RTRIM(ISNULL(fe.NCF, ''))) = LTRIM(RTRIM(v.NumeroComprobante))
      );
END;");
            resultados.Add("OK - Ventas historicas con NCF sincronizadas con FacturasElectronicas.");
        }
        else
        {
            resultados.Add("OMITIDA - No existen Ventas o FacturasElectronicas para sincronizacion fiscal.");
        }
    }

    /// <summary>
    /// Adds a nullable 600-character ImagenRuta column; existing products get NULL. An absent
    /// Productos table ends the action with an OMITIDA line, and the code is still recorded.
    /// </summary>
    private static void AplicarPosVisualProductos(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Productos"))
        {
            resultados.Add("OMITIDA - No existe tabla Productos.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Productos", "ImagenRuta", "NVARCHAR(600) NULL");
        resultados.Add("OK - Productos.ImagenRuta disponible para modo supermercado rápido.");
    }

    private static void AplicarCodigoInternoBarraProductos(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Productos"))
        {
            resultados.Add("OMITIDA - No existe tabla Productos.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Productos", "CodigoBarra", "NVARCHAR(80) NULL");

        // The unique index is filtered to non-NULL, non-empty values, so many products may lack a
        // barcode while each real barcode can be used once. If CodigoBarra already existed with
        // repeated values, CREATE UNIQUE INDEX fails, the helper rethrows, and the whole migration
        // rolls back.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Productos",
            "UX_Productos_CodigoBarra",
            new[] { "CodigoBarra" },
            "CREATE UNIQUE INDEX UX_Productos_CodigoBarra ON dbo.Productos(CodigoBarra) WHERE CodigoBarra IS NOT NULL AND CodigoBarra <> '';");

        resultados.Add("OK - CodigoBarra disponible y protegido contra duplicados.");
    }

    /// <summary>
    /// Adds the login-tracking columns to Usuarios. IntentosFallidos is NOT NULL with default 0, so
    /// existing users start at zero; BloqueadoHasta and UltimoAcceso are nullable. This method
    /// stores no policy values; the counts in its result line are text only.
    /// </summary>
    private static void AplicarSeguridadLogin(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Usuarios"))
        {
            resultados.Add("OMITIDA - No existe tabla Usuarios.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Usuarios", "IntentosFallidos", "INT NOT NULL CONSTRAINT DF_Usuarios_IntentosFallidos DEFAULT 0");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Usuarios", "BloqueadoHasta", "DATETIME NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Usuarios", "UltimoAcceso", "DATETIME NULL");

        resultados.Add("OK - Seguridad de login verificada: 6 intentos fallidos bloquean 30 minutos.");
    }

    /// <summary>
    /// Creates six indexes, one per table. A missing table or column only adds an OMITIDA line, so
    /// this migration commits on a partial schema and is recorded, and the skipped indexes are not
    /// retried under this code later.
    /// </summary>
    private static void AplicarIndicesOperativos(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Ventas",
            "IX_Ventas_Fecha_Estado",
            new[] { "Fecha", "Estado" },
            "CREATE INDEX IX_Ventas_Fecha_Estado ON dbo.Ventas(Fecha, Estado);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Inventario",
            "IX_Inventario_Producto_Sucursal",
            new[] { "ProductoId", "SucursalId" },
            "CREATE INDEX IX_Inventario_Producto_Sucursal ON dbo.Inventario(ProductoId, SucursalId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Kardex",
            "IX_Kardex_Producto_Fecha",
            new[] { "ProductoId", "Fecha" },
            "CREATE INDEX IX_Kardex_Producto_Fecha ON dbo.Kardex(ProductoId, Fecha);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "AuditoriaEventos",
            "IX_AuditoriaEventos_Fecha_Modulo",
            new[] { "Fecha", "Modulo" },
            "CREATE INDEX IX_AuditoriaEventos_Fecha_Modulo ON dbo.AuditoriaEventos(Fecha, Modulo);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "CuentasPorCobrar",
            "IX_CuentasPorCobrar_Estado_FechaVencimiento",
            new[] { "Estado", "FechaVencimiento" },
            "CREATE INDEX IX_CuentasPorCobrar_Estado_FechaVencimiento ON dbo.CuentasPorCobrar(Estado, FechaVencimiento);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "CuentasPorPagar",
            "IX_CuentasPorPagar_Estado_FechaVencimiento",
            new[] { "Estado", "FechaVencimiento" },
            "CREATE INDEX IX_CuentasPorPagar_Estado_FechaVencimiento ON dbo.CuentasPorPagar(Estado, FechaVencimiento);");
    }

    /// <summary>
    /// Makes sure Permisos has Activo, inserts or reactivates the Mantenimiento / Actualizar SQL
    /// permission, and grants it to the Administrador role. The column is added in an earlier batch
    /// than the SQL that references Activo, which is what lets that SQL compile.
    /// </summary>
    private static void AplicarPermisosMantenimiento(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Permisos"))
        {
            resultados.Add("OMITIDA - No existe tabla Permisos.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Permisos", "Activo", "BIT NOT NULL CONSTRAINT DF_Permisos_Activo DEFAULT 1");

        // Upsert by Modulo and Accion. A missing row is inserted as active. An existing row is set
        // active and gets this description only when its own is NULL or empty.
        EjecutarSql(connection, transaction, @"
            IF NOT EXISTS (SELECT 1 FROM dbo.Permisos WHERE Modulo = 'Mantenimiento' AND Accion = 'Actualizar SQL')
                INSERT INTO dbo.Permisos (Modulo, Accion, Descripcion, Activo)
                VALUES ('Mantenimiento', 'Actualizar SQL', 'Permite aplicar actualizaciones internas de base de datos.', 1);
            ELSE
                UPDATE dbo.Permisos
                SET Activo = 1,
                    Descripcion = COALESCE(NULLIF(Descripcion, ''), 'Permite aplicar actualizaciones internas de base de datos.')
                WHERE Modulo = 'Mantenimiento'
                  AND Accion = 'Actualizar SQL';");

        if (TablaExiste(connection, transaction, "Roles") && TablaExiste(connection, transaction, "RolPermisos"))
        {
            // There are two variants because the INSERT column list must match RolPermisos. With
            // an Activo column, the grant is inserted as active or an existing grant is
            // reactivated; without it, only a missing grant is inserted. If the role or the
            // permission is not found, both variants do nothing and the OK line is still added.
            if (ColumnaExiste(connection, transaction, "RolPermisos", "Activo"))
            {
                EjecutarSql(connection, transaction, @"
                    DECLARE @RolAdminId INT = (SELECT TOP 1 RolId FROM dbo.Roles WHERE Nombre = 'Administrador');
                    DECLARE @PermisoId INT = (SELECT TOP 1 PermisoId FROM dbo.Permisos WHERE Modulo = 'Mantenimiento' AND Accion = 'Actualizar SQL');

                    IF @RolAdminId IS NOT NULL AND @PermisoId IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos WHERE RolId = @RolAdminId AND PermisoId = @PermisoId)
                        INSERT INTO dbo.RolPermisos (RolId, PermisoId, Activo)
                        VALUES (@RolAdminId, @PermisoId, 1);
                    ELSE IF @RolAdminId IS NOT NULL AND @PermisoId IS NOT NULL
                        UPDATE dbo.RolPermisos
                        SET Activo = 1
                        WHERE RolId = @RolAdminId AND PermisoId = @PermisoId;");
            }
            else
            {
                EjecutarSql(connection, transaction, @"
                    DECLARE @RolAdminId INT = (SELECT TOP 1 RolId FROM dbo.Roles WHERE Nombre = 'Administrador');
                    DECLARE @PermisoId INT = (SELECT TOP 1 PermisoId FROM dbo.Permisos WHERE Modulo = 'Mantenimiento' AND Accion = 'Actualizar SQL');

                    IF @RolAdminId IS NOT NULL AND @PermisoId IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos WHERE RolId = @RolAdminId AND PermisoId = @PermisoId)
                        INSERT INTO dbo.RolPermisos (RolId, PermisoId)
                        VALUES (@RolAdminId, @PermisoId);");
            }

            resultados.Add("OK - Permiso Mantenimiento / Actualizar SQL verificado para Administrador.");
        }
        else
        {
            resultados.Add("OMITIDA - No existen Roles/RolPermisos para asignar el permiso.");
        }
    }

    /// <summary>
    /// Adds TipoVenta (default 'Contado'), NumeroComprobante and MetodoPago (default 'Efectivo') to
    /// Ventas. It then creates FacturasElectronicas when absent and indexes both tables. NCF is
    /// UNIQUE in the created table, so two invoice rows cannot share a number; VentaId has no
    /// foreign key.
    /// </summary>
    private static void AplicarSelectorFacturasFE(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Ventas"))
        {
            resultados.Add("OMITIDA - No existe tabla Ventas.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Ventas", "TipoVenta", "NVARCHAR(30) NOT NULL CONSTRAINT DF_Ventas_TipoVenta DEFAULT ('Contado')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Ventas", "NumeroComprobante", "NVARCHAR(50) NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Ventas", "MetodoPago", "NVARCHAR(50) NOT NULL CONSTRAINT DF_Ventas_MetodoPago DEFAULT ('Efectivo')");

        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.FacturasElectronicas
                (
                    FacturaElectronicaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    VentaId BIGINT NOT NULL,
                    NCF NVARCHAR(50) NOT NULL UNIQUE,
                    EstadoDGII NVARCHAR(50) NOT NULL CONSTRAINT DF_FacturasElectronicas_EstadoDGII DEFAULT ('Pendiente'),
                    FechaEnvio DATETIME2 NULL,
                    RespuestaDGII NVARCHAR(MAX) NULL,
                    RutaXML NVARCHAR(300) NULL,
                    RutaPDF NVARCHAR(300) NULL
                );
            END;");

        // The column check includes the INCLUDE columns, so a Ventas without ClienteId, Total or
        // Estado skips this index with OMITIDA rather than failing.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Ventas",
            "IX_Ventas_FE_Selector",
            new[] { "Fecha", "Estado", "NumeroComprobante", "ClienteId", "Total", "TipoVenta" },
            "CREATE INDEX IX_Ventas_FE_Selector ON dbo.Ventas(Fecha DESC, Estado, NumeroComprobante) INCLUDE (ClienteId, Total, TipoVenta);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "FacturasElectronicas",
            "IX_FacturasElectronicas_VentaId",
            new[] { "VentaId" },
            "CREATE INDEX IX_FacturasElectronicas_VentaId ON dbo.FacturasElectronicas(VentaId);");

        resultados.Add("OK - Selector de facturas para Facturación Electrónica verificado.");
    }

    /// <summary>
    /// Adds Ventas.NumeroComprobante when F29-001 did not already, then creates SecuenciasFiscales
    /// when it is absent. The 'creada' line appears only on the run that actually creates the
    /// table.
    /// </summary>
    private static void AplicarAsignarNcfFE(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Ventas"))
        {
            resultados.Add("OMITIDA - No existe tabla Ventas.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Ventas", "NumeroComprobante", "NVARCHAR(50) NULL");

        // The existence test is made in C# with TablaExiste inside the same transaction, so the
        // CREATE TABLE below is sent without an IF of its own.
        if (!TablaExiste(connection, transaction, "SecuenciasFiscales"))
        {
            EjecutarSql(connection, transaction, @"
                CREATE TABLE dbo.SecuenciasFiscales
                (
                    SecuenciaFiscalId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    ComprobanteId INT NOT NULL,
                    NCF NVARCHAR(50) NOT NULL UNIQUE,
                    Usado BIT NOT NULL CONSTRAINT DF_SecuenciasFiscales_Usado DEFAULT 0,
                    FechaUso DATETIME2 NULL
                );");
            resultados.Add("OK - Tabla SecuenciasFiscales creada.");
        }

        // Filtered to non-NULL values, so sales without a comprobante number take no space in this
        // index.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Ventas",
            "IX_Ventas_NumeroComprobante_Unico_Aux",
            new[] { "NumeroComprobante" },
            "CREATE INDEX IX_Ventas_NumeroComprobante_Unico_Aux ON dbo.Ventas(NumeroComprobante) WHERE NumeroComprobante IS NOT NULL;");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "SecuenciasFiscales",
            "IX_SecuenciasFiscales_NCF",
            new[] { "NCF" },
            "CREATE INDEX IX_SecuenciasFiscales_NCF ON dbo.SecuenciasFiscales(NCF);");

        resultados.Add("OK - Asignación de NCF/e-NCF desde Facturación Electrónica verificada.");
    }

    /// <summary>
    /// Adds six composite indexes for sales, purchases, their details, Kardex and cash movements.
    /// Each one is skipped with OMITIDA when its table or any listed column is absent, and the code
    /// is recorded either way.
    /// </summary>
    private static void AplicarFlujoOperativo(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Ventas",
            "IX_F32_Ventas_FlujoOperativo",
            new[] { "Fecha", "Estado", "TipoVenta", "VentaId", "Total", "CajaId" },
            "CREATE INDEX IX_F32_Ventas_FlujoOperativo ON dbo.Ventas(Fecha, Estado, TipoVenta) INCLUDE (VentaId, Total, CajaId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Compras",
            "IX_F32_Compras_FlujoOperativo",
            new[] { "Fecha", "Estado", "TipoCompra", "CompraId", "Total" },
            "CREATE INDEX IX_F32_Compras_FlujoOperativo ON dbo.Compras(Fecha, Estado, TipoCompra) INCLUDE (CompraId, Total);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "VentaDetalles",
            "IX_F32_VentaDetalles_VentaProducto",
            new[] { "VentaId", "ProductoId" },
            "CREATE INDEX IX_F32_VentaDetalles_VentaProducto ON dbo.VentaDetalles(VentaId, ProductoId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "CompraDetalles",
            "IX_F32_CompraDetalles_CompraProducto",
            new[] { "CompraId", "ProductoId" },
            "CREATE INDEX IX_F32_CompraDetalles_CompraProducto ON dbo.CompraDetalles(CompraId, ProductoId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Kardex",
            "IX_F32_Kardex_FlujoOperativo",
            new[] { "ProductoId", "TipoMovimiento", "Referencia" },
            "CREATE INDEX IX_F32_Kardex_FlujoOperativo ON dbo.Kardex(ProductoId, TipoMovimiento, Referencia);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "MovimientosCaja",
            "IX_F32_MovimientosCaja_Referencia",
            new[] { "CajaId", "Referencia" },
            "CREATE INDEX IX_F32_MovimientosCaja_Referencia ON dbo.MovimientosCaja(CajaId, Referencia);");

        resultados.Add("OK - Preparación de pruebas de flujo completo verificada.");
    }

    /// <summary>
    /// Adds fiscal preparation columns to FacturasElectronicas, backfills TipoECF from the NCF
    /// prefix and adds one index. ModoFiscal is NOT NULL with default 'PreparacionLocal', so
    /// existing invoices receive that value.
    /// </summary>
    private static void AplicarXmlFiscalPreparacion(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "FacturasElectronicas"))
        {
            resultados.Add("OMITIDA - No existe tabla FacturasElectronicas.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "TipoECF", "NVARCHAR(20) NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "ModoFiscal", "NVARCHAR(40) NOT NULL CONSTRAINT DF_FacturasElectronicas_ModoFiscal DEFAULT ('PreparacionLocal')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "FechaGeneracionXML", "DATETIME2 NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "FacturasElectronicas", "ValidacionFiscal", "NVARCHAR(MAX) NULL");

        // Only rows whose TipoECF is NULL or '' are touched. An NCF starting 'E31' to 'E34' sets
        // '31' to '34'. Otherwise ISNULL keeps any non-NULL value, so a NULL TipoECF becomes '00'
        // while '' stays ''.
        EjecutarSql(connection, transaction, @"
            UPDATE dbo.FacturasElectronicas
            SET TipoECF = CASE
                    WHEN NCF LIKE 'E31%' THEN '31'
                    WHEN NCF LIKE 'E32%' THEN '32'
                    WHEN NCF LIKE 'E33%' THEN '33'
                    WHEN NCF LIKE 'E34%' THEN '34'
                    ELSE ISNULL(TipoECF, '00')
                END
            WHERE TipoECF IS NULL OR TipoECF = '';
        ");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "FacturasElectronicas",
            "IX_F33_FacturasElectronicas_PreparacionFiscal",
            new[] { "EstadoDGII", "NCF", "VentaId" },
            "CREATE INDEX IX_F33_FacturasElectronicas_PreparacionFiscal ON dbo.FacturasElectronicas(EstadoDGII, NCF, VentaId);");

        resultados.Add("OK - Preparación fiscal local fase 33 verificada. Conexión directa DGII permanece apagada.");
    }

    /// <summary>
    /// Adds licensing columns to Licencias, and two audit columns to HistorialLicencias when that
    /// table exists. FuenteActivacion is NOT NULL with a default, so existing licences receive the
    /// default text, and BloqueoActivo defaults to 0. The remaining new columns are nullable and
    /// start empty.
    /// </summary>
    private static void AplicarLicenciamientoFinal(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (!TablaExiste(connection, transaction, "Licencias"))
        {
            resultados.Add("OMITIDA - No existe tabla Licencias.");
            return;
        }

        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Licencias", "LicenciaExternaId", "NVARCHAR(120) NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Licencias", "HardwareIdHash", "NVARCHAR(128) NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Licencias", "DiasDuracion", "INT NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Licencias", "FuenteActivacion", "NVARCHAR(80) NOT NULL CONSTRAINT DF_Licencias_FuenteActivacion DEFAULT ('SELNOLIA Serial Generator')");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Licencias", "FechaUltimaValidacion", "DATETIME2 NULL");
        AgregarColumnaSiNoExiste(connection, transaction, resultados, "Licencias", "BloqueoActivo", "BIT NOT NULL CONSTRAINT DF_Licencias_BloqueoActivo DEFAULT 0");

        if (TablaExiste(connection, transaction, "HistorialLicencias"))
        {
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "HistorialLicencias", "Equipo", "NVARCHAR(150) NULL");
            AgregarColumnaSiNoExiste(connection, transaction, resultados, "HistorialLicencias", "UsuarioSistema", "NVARCHAR(150) NULL");
        }

        // Both indexes need Serial, Estado, FechaExpiracion and EquipoId, which this method does
        // not add. If any of them is missing, the index is reported OMITIDA.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Licencias",
            "IX_F34_Licencias_Serial_Estado",
            new[] { "Serial", "Estado", "FechaExpiracion", "EquipoId" },
            "CREATE INDEX IX_F34_Licencias_Serial_Estado ON dbo.Licencias(Serial, Estado) INCLUDE (FechaExpiracion, EquipoId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Licencias",
            "IX_F34_Licencias_Expiracion",
            new[] { "FechaExpiracion", "Estado" },
            "CREATE INDEX IX_F34_Licencias_Expiracion ON dbo.Licencias(FechaExpiracion, Estado);");

        resultados.Add("OK - Licenciamiento final fase 34 verificado: trial, activación, expiración, auditoría e índices.");
    }

    /// <summary>
    /// Creates InventarioVencidoAcciones. On an older table it instead adds any missing NOT NULL
    /// columns with defaults, so existing rows get 'Producto', 0, '', 'Registrado', 'Merma' or the
    /// current time. It then adds two indexes. Everything runs in one batch guarded by IF checks,
    /// so a rerun finds every piece present and changes nothing.
    /// </summary>
    private static void AplicarGestionVencidos(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.InventarioVencidoAcciones', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.InventarioVencidoAcciones
                (
                    AccionId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    ProductoId INT NOT NULL,
                    SucursalId INT NOT NULL,
                    LoteId INT NULL,
                    ProductoNombre NVARCHAR(180) NOT NULL,
                    NumeroLote NVARCHAR(80) NULL,
                    TipoAccion NVARCHAR(40) NOT NULL,
                    Cantidad DECIMAL(18,2) NOT NULL,
                    CostoUnitario DECIMAL(18,2) NOT NULL CONSTRAINT DF_InventarioVencidoAcciones_CostoUnitario DEFAULT 0,
                    CostoEstimado DECIMAL(18,2) NOT NULL CONSTRAINT DF_InventarioVencidoAcciones_CostoEstimado DEFAULT 0,
                    Motivo NVARCHAR(250) NOT NULL,
                    Observacion NVARCHAR(500) NULL,
                    Estado NVARCHAR(40) NOT NULL,
                    UsuarioId INT NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_InventarioVencidoAcciones_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF COL_LENGTH('dbo.InventarioVencidoAcciones', 'ProductoNombre') IS NULL
                ALTER TABLE dbo.InventarioVencidoAcciones
                ADD ProductoNombre NVARCHAR(180) NOT NULL
                    CONSTRAINT DF_InventarioVencidoAcciones_ProductoNombre_Auto DEFAULT 'Producto' WITH VALUES;

            IF COL_LENGTH('dbo.InventarioVencidoAcciones', 'CostoEstimado') IS NULL
                ALTER TABLE dbo.InventarioVencidoAcciones
                ADD CostoEstimado DECIMAL(18,2) NOT NULL
                    CONSTRAINT DF_InventarioVencidoAcciones_CostoEstimado_Auto DEFAULT 0 WITH VALUES;

            IF COL_LENGTH('dbo.InventarioVencidoAcciones', 'Motivo') IS NULL
                ALTER TABLE dbo.InventarioVencidoAcciones
                ADD Motivo NVARCHAR(250) NOT NULL
                    CONSTRAINT DF_InventarioVencidoAcciones_Motivo_Auto DEFAULT '' WITH VALUES;

            IF COL_LENGTH('dbo.InventarioVencidoAcciones', 'Estado') IS NULL
                ALTER TABLE dbo.InventarioVencidoAcciones
                ADD Estado NVARCHAR(40) NOT NULL
                    CONSTRAINT DF_InventarioVencidoAcciones_Estado_Auto DEFAULT 'Registrado' WITH VALUES;

            IF COL_LENGTH('dbo.InventarioVencidoAcciones', 'TipoAccion') IS NULL
                ALTER TABLE dbo.InventarioVencidoAcciones
                ADD TipoAccion NVARCHAR(40) NOT NULL
                    CONSTRAINT DF_InventarioVencidoAcciones_TipoAccion_Auto DEFAULT 'Merma' WITH VALUES;

            IF COL_LENGTH('dbo.InventarioVencidoAcciones', 'Fecha') IS NULL
                ALTER TABLE dbo.InventarioVencidoAcciones
                ADD Fecha DATETIME2 NOT NULL
                    CONSTRAINT DF_InventarioVencidoAcciones_Fecha_Auto DEFAULT SYSDATETIME() WITH VALUES;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F38_InventarioVencidoAcciones_Fecha' AND object_id = OBJECT_ID('dbo.InventarioVencidoAcciones'))
                CREATE INDEX IX_F38_InventarioVencidoAcciones_Fecha ON dbo.InventarioVencidoAcciones(Fecha DESC, TipoAccion, Estado);

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F38_InventarioVencidoAcciones_Producto' AND object_id = OBJECT_ID('dbo.InventarioVencidoAcciones'))
                CREATE INDEX IX_F38_InventarioVencidoAcciones_Producto ON dbo.InventarioVencidoAcciones(ProductoId, SucursalId, LoteId);
        ");

        resultados.Add("OK - Gestión de productos vencidos verificada: merma, devolución a proveedor y cuarentena.");
    }

    /// <summary>
    /// Creates the fiscal configuration and fiscal log tables, adds signing columns to
    /// FacturasElectronicas when that table exists, and adds two indexes. New configuration rows
    /// default to Ambiente 'Homologacion' with the signing, sending and homologation flags off. The
    /// FacturasElectronicas parts are skipped inside the SQL when the table is absent, so the
    /// migration commits either way.
    /// </summary>
    private static void AplicarDgiiCoreFirma(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.DgiiFiscalConfiguracion', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiFiscalConfiguracion
                (
                    ConfigId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    Ambiente NVARCHAR(40) NOT NULL CONSTRAINT DF_DgiiFiscalConfiguracion_Ambiente DEFAULT ('Homologacion'),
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
            END;

            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NOT NULL
            BEGIN
                IF COL_LENGTH('dbo.FacturasElectronicas', 'RutaXMLFirmado') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD RutaXMLFirmado NVARCHAR(500) NULL;

                IF COL_LENGTH('dbo.FacturasElectronicas', 'FechaFirmaXML') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD FechaFirmaXML DATETIME2 NULL;

                IF COL_LENGTH('dbo.FacturasElectronicas', 'HashXMLFirmado') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD HashXMLFirmado NVARCHAR(128) NULL;

                IF COL_LENGTH('dbo.FacturasElectronicas', 'AmbienteDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD AmbienteDGII NVARCHAR(40) NULL;
            END;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F44_DgiiFiscalLogs_Fecha' AND object_id = OBJECT_ID('dbo.DgiiFiscalLogs'))
                CREATE INDEX IX_F44_DgiiFiscalLogs_Fecha ON dbo.DgiiFiscalLogs(Fecha DESC, Evento, Estado);

            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F44_FacturasElectronicas_Firma' AND object_id = OBJECT_ID('dbo.FacturasElectronicas'))
                CREATE INDEX IX_F44_FacturasElectronicas_Firma ON dbo.FacturasElectronicas(EstadoDGII, FechaFirmaXML);
        ");

        resultados.Add("OK - Fiscal documental fase 44 verificada: configuración, logs fiscales y campos para firma/sello local.");
    }

    /// <summary>
    /// Creates DgiiEnviosHistorial and adds tracking columns to FacturasElectronicas when it
    /// exists. IntentosEnvioDGII is NOT NULL with default 0, so existing invoices start at zero
    /// attempts, and F67-001 later finds the column present. The other tracking columns are
    /// nullable.
    /// </summary>
    private static void AplicarDgiiEnvioConsulta(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.DgiiEnviosHistorial', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiEnviosHistorial
                (
                    EnvioId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    FacturaElectronicaId BIGINT NOT NULL,
                    Evento NVARCHAR(80) NOT NULL,
                    Endpoint NVARCHAR(500) NULL,
                    Metodo NVARCHAR(20) NOT NULL,
                    Estado NVARCHAR(80) NOT NULL,
                    CodigoRespuesta NVARCHAR(80) NULL,
                    TrackId NVARCHAR(150) NULL,
                    Mensaje NVARCHAR(500) NULL,
                    RespuestaCruda NVARCHAR(MAX) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_DgiiEnviosHistorial_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NOT NULL
            BEGIN
                IF COL_LENGTH('dbo.FacturasElectronicas', 'TrackIdDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD TrackIdDGII NVARCHAR(150) NULL;
                IF COL_LENGTH('dbo.FacturasElectronicas', 'CodigoRespuestaDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD CodigoRespuestaDGII NVARCHAR(80) NULL;
                IF COL_LENGTH('dbo.FacturasElectronicas', 'FechaUltimaConsultaDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD FechaUltimaConsultaDGII DATETIME2 NULL;
                IF COL_LENGTH('dbo.FacturasElectronicas', 'IntentosEnvioDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD IntentosEnvioDGII INT NOT NULL CONSTRAINT DF_FacturasElectronicas_IntentosEnvioDGII DEFAULT 0;
                IF COL_LENGTH('dbo.FacturasElectronicas', 'EndpointUltimoEnvioDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD EndpointUltimoEnvioDGII NVARCHAR(500) NULL;
                IF COL_LENGTH('dbo.FacturasElectronicas', 'EndpointUltimaConsultaDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD EndpointUltimaConsultaDGII NVARCHAR(500) NULL;
            END;

            IF OBJECT_ID('dbo.DgiiEnviosHistorial', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F45_DgiiEnviosHistorial_Factura' AND object_id = OBJECT_ID('dbo.DgiiEnviosHistorial'))
                CREATE INDEX IX_F45_DgiiEnviosHistorial_Factura ON dbo.DgiiEnviosHistorial(FacturaElectronicaId, Fecha DESC);

            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F45_FacturasElectronicas_DGII' AND object_id = OBJECT_ID('dbo.FacturasElectronicas'))
                CREATE INDEX IX_F45_FacturasElectronicas_DGII ON dbo.FacturasElectronicas(EstadoDGII, TrackIdDGII, FechaEnvio DESC);
        ");

        resultados.Add("OK - Historial fiscal documental fase 45 verificado.");
    }

    /// <summary>
    /// Creates a history table of readiness runs with counts and percentages, plus one index on
    /// Fecha descending so the latest run is read first. No rows are inserted.
    /// </summary>
    private static void AplicarPreparacionComercial(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.PreparacionComercialHistorial', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.PreparacionComercialHistorial
                (
                    PreparacionId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_PreparacionComercial_Fecha DEFAULT SYSDATETIME(),
                    EstadoGeneral NVARCHAR(120) NOT NULL,
                    PorcentajeInterno DECIMAL(5,2) NOT NULL,
                    PorcentajeComercial DECIMAL(5,2) NOT NULL,
                    PorcentajeInstalacion DECIMAL(5,2) NOT NULL,
                    TotalPruebas INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Advertencias INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL
                );
            END;

            IF OBJECT_ID('dbo.PreparacionComercialHistorial', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F48_PreparacionComercial_Fecha' AND object_id = OBJECT_ID('dbo.PreparacionComercialHistorial'))
                CREATE INDEX IX_F48_PreparacionComercial_Fecha ON dbo.PreparacionComercialHistorial(Fecha DESC);
        ");

        resultados.Add("OK - Historial de preparación comercial verificado para versión candidata.");
    }

    /// <summary>
    /// Same pattern for release-candidate snapshots: the table is created only when absent, and the
    /// index orders by Fecha descending, then VersionCandidata.
    /// </summary>
    private static void AplicarVersionCandidataRc1(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.ReleaseCandidateSnapshots', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.ReleaseCandidateSnapshots
                (
                    SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    VersionCandidata NVARCHAR(80) NOT NULL,
                    EstadoGeneral NVARCHAR(120) NOT NULL,
                    PorcentajeRC1 DECIMAL(5,2) NOT NULL,
                    TotalValidaciones INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Advertencias INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_ReleaseCandidateSnapshots_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.ReleaseCandidateSnapshots', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F49_ReleaseCandidateSnapshots_Fecha' AND object_id = OBJECT_ID('dbo.ReleaseCandidateSnapshots'))
                CREATE INDEX IX_F49_ReleaseCandidateSnapshots_Fecha ON dbo.ReleaseCandidateSnapshots(Fecha DESC, VersionCandidata);
        ");

        resultados.Add("OK - ReleaseCandidateSnapshots verificado para RC1 y prueba en PC limpia.");
    }

    /// <summary>
    /// Creates the support-package history table and an index on Fecha descending and
    /// CodigoPaquete. Ok, Advertencias and Criticos are NOT NULL without defaults, so every insert
    /// must supply them.
    /// </summary>
    private static void AplicarSoporteTecnico(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.SoporteTecnicoHistorial', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.SoporteTecnicoHistorial
                (
                    SoporteId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    CodigoPaquete NVARCHAR(80) NOT NULL,
                    RutaZip NVARCHAR(600) NULL,
                    TotalItems INT NOT NULL,
                    Ok INT NOT NULL,
                    Advertencias INT NOT NULL,
                    Criticos INT NOT NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_SoporteTecnicoHistorial_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.SoporteTecnicoHistorial', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F50_SoporteTecnicoHistorial_Fecha' AND object_id = OBJECT_ID('dbo.SoporteTecnicoHistorial'))
                CREATE INDEX IX_F50_SoporteTecnicoHistorial_Fecha ON dbo.SoporteTecnicoHistorial(Fecha DESC, CodigoPaquete);
        ");

        resultados.Add("OK - SoporteTecnicoHistorial verificado para paquetes de soporte técnico.");
    }

    /// <summary>
    /// Creates the final fiscal snapshot table and index, and adds three nullable evidence columns
    /// to FacturasElectronicas when that table exists. Existing invoices get NULL in all three.
    /// </summary>
    private static void AplicarDgiiFinal(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.DgiiFinalizacionSnapshots', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiFinalizacionSnapshots
                (
                    SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    EstadoGeneral NVARCHAR(120) NOT NULL,
                    PorcentajeDGII DECIMAL(5,2) NOT NULL,
                    TotalValidaciones INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Advertencias INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_DgiiFinalizacionSnapshots_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.DgiiFinalizacionSnapshots', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F54_DgiiFinalizacionSnapshots_Fecha' AND object_id = OBJECT_ID('dbo.DgiiFinalizacionSnapshots'))
                CREATE INDEX IX_F54_DgiiFinalizacionSnapshots_Fecha ON dbo.DgiiFinalizacionSnapshots(Fecha DESC, PorcentajeDGII DESC);

            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NOT NULL
            BEGIN
                IF COL_LENGTH('dbo.FacturasElectronicas', 'FechaAceptacionDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD FechaAceptacionDGII DATETIME2 NULL;

                IF COL_LENGTH('dbo.FacturasElectronicas', 'EvidenciaDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD EvidenciaDGII NVARCHAR(600) NULL;

                IF COL_LENGTH('dbo.FacturasElectronicas', 'UltimaValidacionLocalDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD UltimaValidacionLocalDGII DATETIME2 NULL;
            END;
        ");

        resultados.Add("OK - DGII final verificado: snapshots, evidencia fiscal y columnas finales.");
    }

    /// <summary>
    /// Same pattern as AplicarDgiiFinal: a snapshot table with a date-first index, and two nullable
    /// evidence columns on FacturasElectronicas added only when the table exists.
    /// </summary>
    private static void AplicarDgiiPruebaGuiada(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.DgiiPruebaGuiadaSnapshots', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.DgiiPruebaGuiadaSnapshots
                (
                    SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    EstadoGeneral NVARCHAR(140) NOT NULL,
                    PorcentajeListo DECIMAL(5,2) NOT NULL,
                    TotalPasos INT NOT NULL,
                    Aprobadas INT NOT NULL,
                    Pendientes INT NOT NULL,
                    Criticas INT NOT NULL,
                    RutaReporte NVARCHAR(600) NULL,
                    Equipo NVARCHAR(150) NULL,
                    Fecha DATETIME2 NOT NULL CONSTRAINT DF_DgiiPruebaGuiadaSnapshots_Fecha DEFAULT SYSDATETIME()
                );
            END;

            IF OBJECT_ID('dbo.DgiiPruebaGuiadaSnapshots', 'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_F55_DgiiPruebaGuiadaSnapshots_Fecha' AND object_id = OBJECT_ID('dbo.DgiiPruebaGuiadaSnapshots'))
                CREATE INDEX IX_F55_DgiiPruebaGuiadaSnapshots_Fecha ON dbo.DgiiPruebaGuiadaSnapshots(Fecha DESC, PorcentajeListo DESC);

            IF OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NOT NULL
            BEGIN
                IF COL_LENGTH('dbo.FacturasElectronicas', 'EvidenciaHomologacionDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD EvidenciaHomologacionDGII NVARCHAR(600) NULL;

                IF COL_LENGTH('dbo.FacturasElectronicas', 'FechaPruebaGuiadaDGII') IS NULL
                    ALTER TABLE dbo.FacturasElectronicas ADD FechaPruebaGuiadaDGII DATETIME2 NULL;
            END;
        ");

        resultados.Add("OK - Prueba fiscal guiada verificada: snapshots y campos de evidencia documental.");
    }

    /// <summary>
    /// Adds indexes keyed by id descending, or by search columns, for paged lists. Only the listed
    /// columns are checked before CREATE INDEX. Unlisted INCLUDE columns, such as Inventario.Minimo
    /// and Maximo or Kardex.Entrada and Salida, must also exist; otherwise the CREATE fails, the
    /// helper rethrows, and the migration rolls back.
    /// </summary>
    private static void AplicarPaginacionRendimiento(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Ventas",
            "IX_F63_Ventas_Paginacion",
            new[] { "VentaId", "Fecha", "Estado", "ClienteId", "Total" },
            "CREATE INDEX IX_F63_Ventas_Paginacion ON dbo.Ventas(VentaId DESC) INCLUDE (Fecha, Estado, ClienteId, Total);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Compras",
            "IX_F63_Compras_Paginacion",
            new[] { "CompraId", "Fecha", "Estado", "ProveedorId", "Total" },
            "CREATE INDEX IX_F63_Compras_Paginacion ON dbo.Compras(CompraId DESC) INCLUDE (Fecha, Estado, ProveedorId, Total);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Inventario",
            "IX_F63_Inventario_Paginacion",
            new[] { "InventarioId", "ProductoId", "SucursalId", "Existencia" },
            "CREATE INDEX IX_F63_Inventario_Paginacion ON dbo.Inventario(InventarioId, ProductoId, SucursalId) INCLUDE (Existencia, Minimo, Maximo);");

        // Keyed on Nombre, then Codigo, so prefix searches by name can seek. Activo is included so
        // that active-only filters are answered from the index.
        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Productos",
            "IX_F63_Productos_Busqueda",
            new[] { "ProductoId", "Nombre", "Codigo", "Activo" },
            "CREATE INDEX IX_F63_Productos_Busqueda ON dbo.Productos(Nombre, Codigo, ProductoId) INCLUDE (Activo);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Kardex",
            "IX_F63_Kardex_Paginacion",
            new[] { "KardexId", "ProductoId", "TipoMovimiento", "Fecha" },
            "CREATE INDEX IX_F63_Kardex_Paginacion ON dbo.Kardex(KardexId DESC) INCLUDE (ProductoId, TipoMovimiento, Referencia, Entrada, Salida, ExistenciaAnterior, ExistenciaNueva, UsuarioId, Fecha);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "AuditoriaEventos",
            "IX_F63_Auditoria_Paginacion",
            new[] { "AuditoriaId", "Fecha", "Modulo", "Accion", "UsuarioId" },
            "CREATE INDEX IX_F63_Auditoria_Paginacion ON dbo.AuditoriaEventos(AuditoriaId DESC) INCLUDE (Fecha, Modulo, Accion, UsuarioId, RegistroId);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "FacturasElectronicas",
            "IX_F63_FacturasElectronicas_Paginacion",
            new[] { "FacturaElectronicaId", "VentaId", "NCF", "EstadoDGII", "FechaGeneracion" },
            "CREATE INDEX IX_F63_FacturasElectronicas_Paginacion ON dbo.FacturasElectronicas(FacturaElectronicaId DESC) INCLUDE (VentaId, NCF, EstadoDGII, FechaGeneracion, FechaEnvio, TrackIdDGII);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "DgiiEnviosHistorial",
            "IX_F63_DgiiEnviosHistorial_Paginacion",
            new[] { "EnvioId", "FacturaElectronicaId", "Fecha", "Estado" },
            "CREATE INDEX IX_F63_DgiiEnviosHistorial_Paginacion ON dbo.DgiiEnviosHistorial(EnvioId DESC) INCLUDE (FacturaElectronicaId, Fecha, Estado, CodigoRespuesta, TrackId);");

        resultados.Add("OK - Indices F63 de paginacion y busqueda verificados.");
    }

    /// <summary>
    /// Creates receivables and payables for historical credit documents that lack one, normalizes
    /// the type of cash movements for receivable payments, and adds three indexes. Each part runs
    /// only when its tables exist and adds no line otherwise. The NOT EXISTS filters let a rerun
    /// proceed without duplicating accounts.
    /// </summary>
    private static void AplicarCierreFinanzasOperativo(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        if (TablaExiste(connection, transaction, "CuentasPorCobrar") && TablaExiste(connection, transaction, "Ventas"))
        {
            // A sale gets one CxC when TipoVenta is exactly 'Credito', it has a client, Total > 0,
            // and Estado is not Anulada or Cancelada. A NULL Estado makes NOT IN unknown, so that
            // sale is skipped. The whole total is pending and falls due 30 days after the sale's
            // date with the time dropped: a sale on day D at 18:00 falls due on day D+30.
            EjecutarSql(connection, transaction, @"INSERT INTO dbo.CuentasPorCobrar
    (ClienteId, VentaId, MontoOriginal, MontoPendiente, FechaVencimiento, Estado)
SELECT
    v.ClienteId,
    v.VentaId,
    v.Total,
    v.Total,
    DATEADD(day, 30, CAST(v.Fecha AS date)),
    'Pendiente'
FROM dbo.Ventas v
WHERE ISNULL(v.TipoVenta, '') = 'Credito'
  AND v.ClienteId IS NOT NULL
  AND v.Estado NOT IN ('Anulada', 'Cancelada')
  AND v.Total > 0
  AND NOT EXISTS
  (
      SELECT 1
      FROM dbo.CuentasPorCobrar c
      WHERE c.VentaId = v.VentaId
  );");

            CrearIndiceSiExisteTablaYColumnas(
                connection,
                transaction,
                resultados,
                "CuentasPorCobrar",
                "IX_F64_CuentasPorCobrar_Finanzas",
                new[] { "Estado", "FechaVencimiento", "CuentaCobrarId", "VentaId", "MontoPendiente" },
                "CREATE INDEX IX_F64_CuentasPorCobrar_Finanzas ON dbo.CuentasPorCobrar(Estado, FechaVencimiento, CuentaCobrarId DESC) INCLUDE (VentaId, ClienteId, MontoOriginal, MontoPendiente);");

            resultados.Add("OK - Ventas credito historicas con cliente tienen CxC verificada.");
        }

        if (TablaExiste(connection, transaction, "CuentasPorPagar") && TablaExiste(connection, transaction, "Compras"))
        {
            // Purchases follow the same rules, except that no supplier check is made. The due date
            // is FechaVencimientoCredito when set, otherwise 30 days after the purchase date.
            EjecutarSql(connection, transaction, @"INSERT INTO dbo.CuentasPorPagar
    (ProveedorId, CompraId, MontoOriginal, MontoPendiente, FechaVencimiento, Estado)
SELECT
    c.ProveedorId,
    c.CompraId,
    c.Total,
    c.Total,
    COALESCE(c.FechaVencimientoCredito, DATEADD(day, 30, CAST(c.Fecha AS date))),
    'Pendiente'
FROM dbo.Compras c
WHERE ISNULL(c.TipoCompra, '') = 'Credito'
  AND c.Estado NOT IN ('Anulada', 'Cancelada')
  AND c.Total > 0
  AND NOT EXISTS
  (
      SELECT 1
      FROM dbo.CuentasPorPagar p
      WHERE p.CompraId = c.CompraId
  );");

            CrearIndiceSiExisteTablaYColumnas(
                connection,
                transaction,
                resultados,
                "CuentasPorPagar",
                "IX_F64_CuentasPorPagar_Finanzas",
                new[] { "Estado", "FechaVencimiento", "CuentaPagarId", "CompraId", "MontoPendiente" },
                "CREATE INDEX IX_F64_CuentasPorPagar_Finanzas ON dbo.CuentasPorPagar(Estado, FechaVencimiento, CuentaPagarId DESC) INCLUDE (CompraId, ProveedorId, MontoOriginal, MontoPendiente);");

            resultados.Add("OK - Compras credito historicas tienen CxP verificada.");
        }

        if (TablaExiste(connection, transaction, "MovimientosCaja"))
        {
            // Movements typed 'Pago' whose Concepto starts with 'Abono CxC' become 'Entrada'.
            // Other 'Pago' rows keep their type.
            EjecutarSql(connection, transaction, @"UPDATE dbo.MovimientosCaja
SET TipoMovimiento = 'Entrada'
WHERE TipoMovimiento = 'Pago'
  AND Concepto LIKE 'Abono CxC%';");

            CrearIndiceSiExisteTablaYColumnas(
                connection,
                transaction,
                resultados,
                "MovimientosCaja",
                "IX_F64_MovimientosCaja_Cierre",
                new[] { "CajaId", "TipoMovimiento", "Fecha", "Monto" },
                "CREATE INDEX IX_F64_MovimientosCaja_Cierre ON dbo.MovimientosCaja(CajaId, TipoMovimiento, Fecha DESC) INCLUDE (Monto, Concepto, Referencia);");

            resultados.Add("OK - Movimientos de abono CxC normalizados como Entrada.");
        }
    }

    /// <summary>
    /// Creates the report catalog, the generated-report history and the A4 configuration tables. It
    /// seeds seven catalog rows and nine A4 rows and adds three indexes. It runs before F69-001,
    /// whose renames target the same module and report names seeded here.
    /// </summary>
    private static void AplicarReportesA4Historial(SqlConnection connection, SqlTransaction transaction, List<string> resultados)
    {
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.Reportes', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.Reportes
                (
                    ReporteId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Reportes PRIMARY KEY,
                    Nombre NVARCHAR(150) NOT NULL,
                    Modulo NVARCHAR(80) NOT NULL,
                    Descripcion NVARCHAR(500) NOT NULL CONSTRAINT DF_Reportes_Descripcion DEFAULT '',
                    Activo BIT NOT NULL CONSTRAINT DF_Reportes_Activo DEFAULT 1
                );
            END;");

        // ReporteId has no foreign key to Reportes, so a history row may name a catalog id that no
        // longer exists.
        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.ReportesGenerados', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.ReportesGenerados
                (
                    ReporteGeneradoId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ReportesGenerados PRIMARY KEY,
                    ReporteId INT NOT NULL,
                    UsuarioId INT NULL,
                    Formato NVARCHAR(20) NOT NULL,
                    RutaArchivo NVARCHAR(500) NOT NULL,
                    FechaGeneracion DATETIME2 NOT NULL CONSTRAINT DF_ReportesGenerados_FechaGeneracion DEFAULT SYSDATETIME()
                );
            END;");

        EjecutarSql(connection, transaction, @"
            IF OBJECT_ID('dbo.ReportesA4Configuracion', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.ReportesA4Configuracion
                (
                    ReporteA4Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ReportesA4Configuracion PRIMARY KEY,
                    Modulo NVARCHAR(80) NOT NULL,
                    NombreReporte NVARCHAR(150) NOT NULL,
                    Formato NVARCHAR(20) NOT NULL CONSTRAINT DF_ReportesA4Configuracion_Formato DEFAULT 'A4',
                    Activo BIT NOT NULL CONSTRAINT DF_ReportesA4Configuracion_Activo DEFAULT 1,
                    FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_ReportesA4Configuracion_FechaCreacion DEFAULT SYSDATETIME()
                );
            END;");

        // Each IF checks Modulo and Nombre together, so a row with the same name under another
        // module does not block the seed. Descripcion is set here; Activo comes from its default
        // of 1.
        EjecutarSql(connection, transaction, @"
            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Ventas' AND Nombre = 'Ventas del mes')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Ventas del mes', 'Ventas', 'Reporte A4 de ventas por rango de fechas.');

            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Inventario' AND Nombre = 'Inventario completo')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Inventario completo', 'Inventario', 'Reporte A4 de inventario y existencias.');

            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Caja' AND Nombre = 'Cierre de caja')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Cierre de caja', 'Caja', 'Reporte A4 de movimientos y cierre de caja.');

            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Finanzas' AND Nombre = 'Cuentas por cobrar')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Cuentas por cobrar', 'Finanzas', 'Reporte A4 de saldos por cobrar.');

            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Finanzas' AND Nombre = 'Cuentas por pagar')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Cuentas por pagar', 'Finanzas', 'Reporte A4 de saldos por pagar.');

            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Fiscal documental' AND Nombre = 'Historial fiscal documental')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Historial fiscal documental', 'Fiscal documental', 'Reporte A4 de documentos fiscales preparados, firma/sello, PDF y entrega física.');

            IF NOT EXISTS (SELECT 1 FROM dbo.Reportes WHERE Modulo = 'Auditoria' AND Nombre = 'Auditoria del sistema')
                INSERT INTO dbo.Reportes (Nombre, Modulo, Descripcion) VALUES ('Auditoria del sistema', 'Auditoria', 'Reporte A4 de eventos de auditoria.');");

        // One INSERT…SELECT from a VALUES list adds only pairs not already present, so a rerun
        // inserts zero rows. Formato and Activo take their column defaults, 'A4' and 1.
        EjecutarSql(connection, transaction, @"INSERT INTO dbo.ReportesA4Configuracion (Modulo, NombreReporte)
SELECT v.Modulo, v.NombreReporte
FROM
(
    VALUES
        ('Ventas', 'Factura / reporte de venta A4'),
        ('Inventario', 'Inventario completo A4'),
        ('Inventario', 'Kardex completo A4'),
        ('Caja', 'Cierre de caja A4'),
        ('Finanzas', 'Cuentas por cobrar A4'),
        ('Finanzas', 'Cuentas por pagar A4'),
        ('Fiscal documental', 'Historial fiscal documental A4'),
        ('Nomina', 'Nomina A4'),
        ('Auditoria', 'Auditoria del sistema A4')
) AS v(Modulo, NombreReporte)
WHERE NOT EXISTS
(
    SELECT 1
    FROM dbo.ReportesA4Configuracion c
    WHERE c.Modulo = v.Modulo
      AND c.NombreReporte = v.NombreReporte
);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "Reportes",
            "IX_F64_Reportes_Modulo_Activo",
            new[] { "Modulo", "Activo", "Nombre" },
            "CREATE INDEX IX_F64_Reportes_Modulo_Activo ON dbo.Reportes(Modulo, Activo, Nombre);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "ReportesGenerados",
            "IX_F64_ReportesGenerados_Historial",
            new[] { "FechaGeneracion", "ReporteId", "UsuarioId" },
            "CREATE INDEX IX_F64_ReportesGenerados_Historial ON dbo.ReportesGenerados(FechaGeneracion DESC, ReporteId, UsuarioId) INCLUDE (Formato, RutaArchivo);");

        CrearIndiceSiExisteTablaYColumnas(
            connection,
            transaction,
            resultados,
            "ReportesA4Configuracion",
            "IX_F64_ReportesA4Configuracion_Modulo",
            new[] { "Modulo", "Activo", "NombreReporte" },
            "CREATE INDEX IX_F64_ReportesA4Configuracion_Modulo ON dbo.ReportesA4Configuracion(Modulo, Activo, NombreReporte);");

        resultados.Add("OK - Reportes, historial de reportes generados y configuracion A4 verificados.");
    }

    /// <summary>
    /// Creates an index only when the table and each listed column exist and the table has no index
    /// of that name. Existence is judged by name only, so an older index with the same name but
    /// different columns is kept as it is. Any exception, whether from a check or from the CREATE,
    /// adds an ERROR line and is rethrown wrapped, which fails the migration.
    /// </summary>
    private static void CrearIndiceSiExisteTablaYColumnas(
        SqlConnection connection,
        SqlTransaction transaction,
        List<string> resultados,
        string tabla,
        string indice,
        string[] columnas,
        string sqlCrearIndice)
    {
        try
        {
            if (!TablaExiste(connection, transaction, tabla))
            {
                resultados.Add($"OMITIDA - Tabla {tabla} no existe.");
                return;
            }

            // The first missing column ends the check with an OMITIDA line naming that column, and
            // the rest are not inspected.
            foreach (var columna in columnas)
            {
                if (!ColumnaExiste(connection, transaction, tabla, columna))
                {
                    resultados.Add($"OMITIDA - {tabla}.{columna} no existe.");
                    return;
                }
            }

            if (IndiceExiste(connection, transaction, tabla, indice))
            {
                resultados.Add($"OK - Índice {indice} ya existe.");
                return;
            }

            EjecutarSql(connection, transaction, sqlCrearIndice);
            resultados.Add($"OK - Índice {indice} creado.");
        }
        catch (Exception ex)
        {
            // This line comes before the one AplicarEnConexion adds for the migration code, so a
            // failed index shows two ERROR lines.
            resultados.Add($"ERROR - Índice {indice}: {ex.Message}");
            throw new InvalidOperationException($"No fue posible crear o validar el índice {indice}.", ex);
        }
    }

    /// <summary>
    /// Adds a column only when ColumnaExiste reports it absent. The table is not tested, so for a
    /// missing table the ALTER fails and the migration rolls back, which is why callers test
    /// TablaExiste first. Because the test is by name, an existing column with another type or
    /// nullability is left unchanged.
    /// </summary>
    private static void AgregarColumnaSiNoExiste(SqlConnection connection, SqlTransaction transaction, List<string> resultados, string tabla, string columna, string definicion)
    {
        if (ColumnaExiste(connection, transaction, tabla, columna))
        {
            resultados.Add($"OK - Columna {tabla}.{columna} ya existe.");
            return;
        }

        // Table and column names are validated before being spliced into the ALTER. definicion is
        // inserted exactly as given, so it must be a complete column definition, and any
        // constraint name it contains must not already exist in the schema.
        var tablaEscapada = EscapeSqlIdentifier(tabla);
        var columnaEscapada = EscapeSqlIdentifier(columna);
        EjecutarSql(connection, transaction, $"ALTER TABLE dbo.[{tablaEscapada}] ADD [{columnaEscapada}] {definicion};");
        resultados.Add($"OK - Columna {tabla}.{columna} creada.");
    }

    /// <summary>
    /// Accepts only letters, digits and underscores; char.IsLetterOrDigit also accepts non-ASCII
    /// letters such as 'ñ'. Null, blank, 'Foto Perfil' and 'dbo.Empleados' throw ArgumentException
    /// before any SQL runs.
    /// </summary>
    private static string EscapeSqlIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier) || identifier.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_'))
        {
            throw new ArgumentException("Identificador SQL no válido: " + identifier, nameof(identifier));
        }

        return identifier.Replace("]", "]]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks for a user table named dbo.&lt;tabla&gt;. For a view, or a table in another schema,
    /// the count is 0, so the method returns false. It runs inside the given transaction, so a
    /// table created earlier in the same migration is already visible.
    /// </summary>
    private static bool TablaExiste(SqlConnection connection, SqlTransaction transaction, string tabla)
    {
        const string sql = @"
            SELECT COUNT(1)
            FROM sys.objects
            WHERE object_id = OBJECT_ID(@TablaCompleta)
              AND type = 'U';";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@TablaCompleta", $"dbo.{tabla}");
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// When the table is absent, OBJECT_ID is NULL and the query counts 0, so a missing table reads
    /// as a missing column. The name comparison follows the database collation: under a
    /// case-insensitive collation, 'activo' matches 'Activo'.
    /// </summary>
    private static bool ColumnaExiste(SqlConnection connection, SqlTransaction transaction, string tabla, string columna)
    {
        const string sql = @"
            SELECT COUNT(1)
            FROM sys.columns
            WHERE object_id = OBJECT_ID(@TablaCompleta)
              AND name = @Columna;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@TablaCompleta", $"dbo.{tabla}");
        command.Parameters.AddWithValue("@Columna", columna);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Index names are unique per table, not per database. The same name on another table counts as
    /// absent here, and heaps, whose sys.indexes row has a NULL name, never match.
    /// </summary>
    private static bool IndiceExiste(SqlConnection connection, SqlTransaction transaction, string tabla, string indice)
    {
        const string sql = @"
            SELECT COUNT(1)
            FROM sys.indexes
            WHERE object_id = OBJECT_ID(@TablaCompleta)
              AND name = @Indice;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@TablaCompleta", $"dbo.{tabla}");
        command.Parameters.AddWithValue("@Indice", indice);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Runs a batch without parameters inside the migration's transaction, with a 90-second
    /// timeout. Each call is a separate batch, which is what lets a column added by one call be
    /// referenced by SQL in the next call.
    /// </summary>
    private static void EjecutarSql(SqlConnection connection, SqlTransaction transaction, string sql)
    {
        using var command = new SqlCommand(sql, connection, transaction);
        command.CommandTimeout = 90;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Pairs a code, a description and an action. Codigo keys the control table as NVARCHAR(80),
    /// and Descripcion is stored as NVARCHAR(250). The action receives the open connection, the
    /// migration's transaction and the shared result list, to which it appends its lines.
    /// </summary>
    private sealed record MigrationDefinition(
        string Codigo,
        string Descripcion,
        Action<SqlConnection, SqlTransaction, List<string>> Accion);
}
