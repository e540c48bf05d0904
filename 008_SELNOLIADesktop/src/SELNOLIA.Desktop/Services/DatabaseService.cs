/*
 * Holds three pieces: a result record for database auto-recovery, a static helper that creates a
 * restricted SQL role for business runtime access, and a service that saves a company's database
 * settings. Role preparation runs as one transaction on a caller-supplied open connection and
 * refuses to start unless DatabaseSchemaAccess.CanMaintain accepts that connection. Saving
 * settings deactivates the company's active rows and inserts a new active row in one transaction,
 * so a save either fully replaces the active entry or leaves it untouched.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Windows;
using SELNOLIA.LocalClient;
using SELNOLIA.Security;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// A positional record, so equality compares all five values.
    /// </summary>
    public sealed record DatabaseAutoRecoveryResult(
        bool Recovered,
        string ConnectionString,
        string DataSource,
        string Database,
        string Diagnostic);

    /// <summary>Creates the business runtime role with fixed per-table permissions.</summary>
    internal static class DatabaseBusinessRole
    {
        /// <summary>
        /// The loops use this constant, but the fixed batches below spell the role name literally,
        /// so a rename must change both.
        /// </summary>
        internal const string Name = "selnolia_business_v1";
        /// <summary>
        /// Tables granted SELECT only. Several of these also appear in Protected, which later
        /// denies writes on them explicitly.
        /// </summary>
        private static readonly string[] ReadOnly = { "__SELNOLIASchemaMigrations", "Roles", "Permisos", "UsuarioRoles", "RolPermisos", "Productos", "Clientes", "Proveedores", "Sucursales", "Empresas", "CompanyReturnPolicies", "ClientePrecios", "Comprobantes", "SecuenciasFiscales" };
        private static readonly string[] InsertOnly = { "VentaDetalles", "CompraDetalles", "Kardex", "Pagos", "MovimientosCaja", "VentaDetalleLotes", "ReturnSaleSnapshots", "AuditoriaEventos", "MovimientosInventario", "InventarioVencidoAcciones", "ExpiredInventoryActionEvents" };
        private static readonly string[] Mutable = { "Ventas", "Compras", "Inventario", "Lotes", "Caja", "CuentasPorCobrar", "CuentasPorPagar", "MetodosPago", "Cotizaciones" };
        /// <summary>
        /// DENY is applied last, and in SQL Server DENY outweighs GRANT. For example, Roles keeps
        /// SELECT from ReadOnly but can never be inserted, updated or deleted.
        /// </summary>
        private static readonly string[] Protected = { "Usuarios", "Roles", "Permisos", "UsuarioRoles", "RolPermisos", "__SELNOLIASchemaMigrations", "Licencias", "SupportRecoveryRequests", "SupportRecoveryConsumptions", "RecuperacionPassword", "RecuperacionAccesoControl", "CompanyReturnPolicies", "ReturnLegacyReviews", "ReturnCompensations", "ReturnExchanges", "QuarantineDecisions", "ReturnCases", "ReturnCaseLines", "ReturnCaseEvents", "ReturnResolutions", "ReturnQuarantine", "Devoluciones", "DevolucionDetalles" };

        /// <summary>
        /// The connection must already be open for BeginTransaction. The permission check throws
        /// before any transaction starts.
        /// </summary>
        internal static void Prepare(SqlConnection connection)
        {
            if (!DatabaseSchemaAccess.CanMaintain(connection))
                throw new UnauthorizedAccessException("Preparar permisos SQL requiere una identidad administrativa separada.");
            // All statements share one transaction. If any of them throws, Commit is never reached
            // and disposal rolls back, so the role and its grants appear all at once or not at
            // all.
            SqlTransaction? transaction = connection.BeginTransaction();
            // Binds every command to the same connection and pending transaction, which SqlClient
            // requires while a transaction is open.
            void Execute(string sql)
            {
                using SqlCommand command = new(sql, connection, transaction);
                command.ExecuteNonQuery();
            }
            try
            {
                // Fails with an error if the role already exists, so preparation succeeds only
                // once per database. It then creates the role, denies DDL and schema changes, and
                // exposes Usuarios only through the listed columns, with PasswordHash denied.
                Execute("IF DATABASE_PRINCIPAL_ID('selnolia_business_v1') IS NOT NULL\n    THROW 51210, 'El rol candidato ya existe. Revise su contrato; no se alteraran permisos existentes.', 1;\nCREATE ROLE [selnolia_business_v1] AUTHORIZATION dbo;\nGRANT CONNECT, VIEW DEFINITION TO [selnolia_business_v1];\nDENY CREATE TABLE, CREATE PROCEDURE, CREATE VIEW, CREATE FUNCTION,\n    ALTER ANY USER, ALTER ANY ROLE, ALTER ANY SCHEMA TO [selnolia_business_v1];\nDENY ALTER, TAKE OWNERSHIP ON SCHEMA::dbo TO [selnolia_business_v1];\nGRANT SELECT ON dbo.Usuarios(UsuarioId,Nombre,UsuarioLogin,Activo,RequiereCambioPassword,EmpresaId) TO [selnolia_business_v1];\nDENY SELECT ON dbo.Usuarios(PasswordHash) TO [selnolia_business_v1];");
                foreach (string table in ReadOnly) Execute($"GRANT SELECT ON dbo.[{table}] TO [{Name}];");
                // Insert-only tables accept new rows, but their existing rows cannot be updated or
                // deleted.
                foreach (string table in InsertOnly) Execute($"GRANT SELECT,INSERT ON dbo.[{table}] TO [{Name}]; DENY UPDATE,DELETE ON dbo.[{table}] TO [{Name}];");
                // Mutable tables allow updates but deny DELETE.
                foreach (string table in Mutable) Execute($"GRANT SELECT,INSERT,UPDATE ON dbo.[{table}] TO [{Name}]; DENY DELETE ON dbo.[{table}] TO [{Name}];");
                // Comprobantes stays read-only except for the SecuenciaActual column.
                // SecuenciasFiscales gains insert and update but not delete.
                Execute("GRANT UPDATE ON dbo.Comprobantes(SecuenciaActual) TO [selnolia_business_v1]; GRANT INSERT,UPDATE ON dbo.SecuenciasFiscales TO [selnolia_business_v1]; DENY DELETE ON dbo.SecuenciasFiscales TO [selnolia_business_v1];");
                Execute("GRANT SELECT ON dbo.FacturasElectronicas(NCF) TO [selnolia_business_v1];");
                // Runs after all grants so these denies take effect over any overlapping grant.
                foreach (string table in Protected) Execute($"DENY INSERT,UPDATE,DELETE ON dbo.[{table}] TO [{Name}];");
                transaction.Commit();
            }
            finally { transaction?.Dispose(); }
        }
    }

    public class DatabaseConfigurationService
    {
        private readonly DatabaseService _databaseService;

        public DatabaseConfigurationService()
        {
            _databaseService = new DatabaseService();
        }

        /// <summary>
        /// Returns true only after the commit succeeds. Any failure is logged and returns false.
        /// passwordProtegido is stored exactly as passed, and no protection happens here.
        /// </summary>
        public bool GuardarConfiguracionBD(
            int empresaId,
            string servidor,
            string baseDatos,
            string tipoAutenticacion,
            string usuarioBD,
            string passwordProtegido)
        {
            try
            {
                using SqlConnection conexion =
                    new SqlConnection(_databaseService.ObtenerConnectionString());

                conexion.Open();

                using SqlTransaction transaction = conexion.BeginTransaction();

                // Deactivating first keeps at most one row active per company from this path. The
                // new row gets the server's current time.
                const string sql =
                    @"
                UPDATE ConfiguracionBaseDatos
                SET Activo = 0
                WHERE EmpresaId = @EmpresaId
                  AND Activo = 1;

                INSERT INTO ConfiguracionBaseDatos
                (
                    EmpresaId,
                    Servidor,
                    BaseDatos,
                    TipoAutenticacion,
                    UsuarioBD,
                    PasswordProtegido,
                    Activo,
                    FechaCreacion
                )
                VALUES
                (
                    @EmpresaId,
                    @Servidor,
                    @BaseDatos,
                    @TipoAutenticacion,
                    @UsuarioBD,
                    @PasswordProtegido,
                    1,
                    SYSDATETIME()
                );
            ";

                using SqlCommand comando =
                    new SqlCommand(sql, conexion, transaction);

                comando.Parameters.AddWithValue("@EmpresaId", empresaId);
                comando.Parameters.AddWithValue("@Servidor", servidor);
                comando.Parameters.AddWithValue("@BaseDatos", baseDatos);
                comando.Parameters.AddWithValue("@TipoAutenticacion", tipoAutenticacion);
                comando.Parameters.AddWithValue("@UsuarioBD", usuarioBD);
                comando.Parameters.AddWithValue("@PasswordProtegido", passwordProtegido);

                comando.ExecuteNonQuery();

                // An exception before this line leaves the transaction uncommitted, so disposal
                // rolls it back and the previous active row remains.
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                new SystemLogService(null).Error(
                    "Configuración BD",
                    "No fue posible guardar la configuración de base de datos.",
                    ex);

                return false;
            }
        }
    }
}
