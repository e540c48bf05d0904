/*
 * Loads and saves the company profile row in Empresas, including its regional fields: country,
 * currency symbol, tax name, fiscal-id label and culture. Both paths call
 * AsegurarColumnasRegionalizacion before using those columns. GuardarEmpresa opens a connection
 * and passes it to GuardarEnConexion. That method validates the model, runs the permission and
 * company-scope checks, then updates or inserts inside one transaction that also records the
 * change. EmpresaId picks the branch: 0 inserts a new company, a positive id updates that company.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// Servicio responsable de obtener y guardar los datos principales de la empresa.
    ///
    /// Importancia:
    /// - Centraliza el perfil comercial de la empresa.
    /// - Permite cambiar nombre, RNC, teléfono y logo sin tocar ventanas.
    /// </summary>
    public class CompanyService
    {
        /// <summary>
        /// Used here only to supply the connection string.
        /// </summary>
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// Obtiene la empresa principal (la de menor EmpresaId).
        /// </summary>
        public CompanyModel? ObtenerEmpresaPrincipal()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            // Checked before the SELECT because the query names the regional columns; if one is
            // missing, the caller gets a maintenance exception instead of a SQL error.
            AsegurarColumnasRegionalizacion(connection);

            // Takes the lowest EmpresaId, whether or not it is active. ISNULL fills Dominican
            // Republic defaults (DOP, 18.00, ITBIS, RNC, es-DO) for rows stored without regional
            // values, so those columns can be read without null checks.
            const string query = @"
            SELECT TOP 1
                EmpresaId,
                Nombre,
                ISNULL(RNC, ''),
                ISNULL(Direccion, ''),
                ISNULL(Telefono, ''),
                ISNULL(Correo, ''),
                ISNULL(LogoPath, ''),
                ISNULL(Moneda, 'DOP'),
                ISNULL(ImpuestoPorDefecto, 18.00),
                ISNULL(PaisCodigo, 'DO'),
                ISNULL(PaisNombre, 'República Dominicana'),
                ISNULL(SimboloMoneda, 'RD$'),
                ISNULL(NombreImpuesto, 'ITBIS'),
                ISNULL(NombreIdentificacionFiscal, 'RNC'),
                ISNULL(Cultura, 'es-DO'),
                Activo
            FROM Empresas
            ORDER BY EmpresaId;
        ";

            using var command = new SqlCommand(query, connection);
            using var reader = command.ExecuteReader();

            // Null when Empresas has no rows.
            if (!reader.Read())
                return null;

            return new CompanyModel
            {
                EmpresaId = reader.GetInt32(0),
                Nombre = reader.GetString(1),
                RNC = reader.GetString(2),
                Direccion = reader.GetString(3),
                Telefono = reader.GetString(4),
                Correo = reader.GetString(5),
                LogoPath = reader.GetString(6),
                Moneda = reader.GetString(7),
                ImpuestoPorDefecto = reader.GetDecimal(8),
                PaisCodigo = reader.GetString(9),
                PaisNombre = reader.GetString(10),
                SimboloMoneda = reader.GetString(11),
                NombreImpuesto = reader.GetString(12),
                NombreIdentificacionFiscal = reader.GetString(13),
                Cultura = reader.GetString(14),
                Activa = reader.GetBoolean(15)
            };
        }

        /// <summary>
        /// Guarda o actualiza la empresa.
        ///
        /// Si EmpresaId es 0, se inserta.
        /// Si EmpresaId es mayor que 0, se actualiza.
        /// </summary>
        public bool GuardarEmpresa(CompanyModel empresa)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            // The shown save path returns only true; every failure surfaces as an exception.
            return GuardarEnConexion(connection, empresa);
        }

        private static bool GuardarEnConexion(SqlConnection connection, CompanyModel empresa)
        {
            ArgumentNullException.ThrowIfNull(empresa);
            // The tax must be 0 to 100 with at most two decimals. 18.5 passes, while 18.005 rounds
            // to 18.00, differs from itself, and is rejected. A negative EmpresaId or a blank name
            // also fails.
            if (empresa.EmpresaId < 0 || string.IsNullOrWhiteSpace(empresa.Nombre) || empresa.ImpuestoPorDefecto < 0 || empresa.ImpuestoPorDefecto > 100 || decimal.Round(empresa.ImpuestoPorDefecto, 2) != empresa.ImpuestoPorDefecto)
            {
                throw new ArgumentException("Revise la empresa, su nombre y el impuesto (0 a 100, hasta dos decimales).");
            }
            // Any throw before Commit leaves this transaction uncommitted, and its disposal at
            // method exit rolls it back.
            using var transaction = connection.BeginTransaction();
            // Runs the Empresa/Administrar requirement on this connection and transaction before
            // the scope query.
            ReturnWorkflowService.Require(connection, transaction, "Empresa", "Administrar");
            // Creating a company (EmpresaId 0) needs a master account. Updating needs the company
            // to exist and the session user to belong to it or be a master account.
            // UPDLOCK,HOLDLOCK hold the company row until commit, so it can't change between this
            // check and the UPDATE.
            using (var scopeCommand = new SqlCommand("""
SELECT COUNT(*) FROM dbo.Usuarios u WITH(HOLDLOCK)
WHERE u.UsuarioId=@Actor AND
    ((@Company=0 AND u.EsCuentaMaestra=1) OR
     (@Company>0 AND EXISTS(SELECT 1 FROM dbo.Empresas e WITH(UPDLOCK,HOLDLOCK)
       WHERE e.EmpresaId=@Company AND (u.EmpresaId=e.EmpresaId OR u.EsCuentaMaestra=1))));
""", connection, transaction))
            {
                scopeCommand.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
                scopeCommand.Parameters.AddWithValue("@Company", empresa.EmpresaId);
                if (Convert.ToInt32(scopeCommand.ExecuteScalar()) != 1)
                {
                    throw new System.UnauthorizedAccessException("La cuenta no tiene acceso para guardar esta empresa.");
                }
            }

            // Placed after the permission and scope checks, so a caller without access gets
            // UnauthorizedAccessException before any schema error.
            AsegurarColumnasRegionalizacion(connection, transaction);

            if (empresa.EmpresaId > 0)
            {
                // Every profile field, Activo included, is overwritten with the model's value; a
                // field left empty in the model is stored empty, not kept.
                const string updateQuery = @"
                UPDATE Empresas
                SET
                    Nombre = @Nombre,
                    RNC = @RNC,
                    Direccion = @Direccion,
                    Telefono = @Telefono,
                    Correo = @Correo,
                    LogoPath = @LogoPath,
                    Moneda = @Moneda,
                    ImpuestoPorDefecto = @ImpuestoPorDefecto,
                    PaisCodigo = @PaisCodigo,
                    PaisNombre = @PaisNombre,
                    SimboloMoneda = @SimboloMoneda,
                    NombreImpuesto = @NombreImpuesto,
                    NombreIdentificacionFiscal = @NombreIdentificacionFiscal,
                    Cultura = @Cultura,
                    Activo = @Activo
                WHERE EmpresaId = @EmpresaId;
            ";

                using var updateCommand = new SqlCommand(updateQuery, connection, transaction);
                updateCommand.Parameters.AddWithValue("@EmpresaId", empresa.EmpresaId);
                updateCommand.Parameters.AddWithValue("@Nombre", empresa.Nombre);
                updateCommand.Parameters.AddWithValue("@RNC", empresa.RNC);
                updateCommand.Parameters.AddWithValue("@Direccion", empresa.Direccion);
                updateCommand.Parameters.AddWithValue("@Telefono", empresa.Telefono);
                updateCommand.Parameters.AddWithValue("@Correo", empresa.Correo);
                updateCommand.Parameters.AddWithValue("@LogoPath", empresa.LogoPath);
                updateCommand.Parameters.AddWithValue("@Moneda", empresa.Moneda);
                updateCommand.Parameters.AddWithValue("@ImpuestoPorDefecto", empresa.ImpuestoPorDefecto);
                updateCommand.Parameters.AddWithValue("@PaisCodigo", empresa.PaisCodigo);
                updateCommand.Parameters.AddWithValue("@PaisNombre", empresa.PaisNombre);
                updateCommand.Parameters.AddWithValue("@SimboloMoneda", empresa.SimboloMoneda);
                updateCommand.Parameters.AddWithValue("@NombreImpuesto", empresa.NombreImpuesto);
                updateCommand.Parameters.AddWithValue("@NombreIdentificacionFiscal", empresa.NombreIdentificacionFiscal);
                updateCommand.Parameters.AddWithValue("@Cultura", empresa.Cultura);
                updateCommand.Parameters.AddWithValue("@Activo", empresa.Activa);
                // Zero affected rows means the id matched no company, and the throw rolls the
                // transaction back.
                if (updateCommand.ExecuteNonQuery() != 1)
                {
                    throw new System.InvalidOperationException("La empresa no pudo actualizarse.");
                }
                // Written in the same transaction, so the change record commits only together with
                // the update.
                SecurityAuthorization.RecordChange(connection, transaction, "Empresa", "Actualizar", empresa.EmpresaId.ToString(), "Configuracion general de empresa actualizada.");
                transaction.Commit();
                return true;
            }

            // FechaCreacion takes SYSDATETIME, the server's local time, not UTC. OUTPUT
            // INSERTED.EmpresaId returns the new identity as the scalar read below.
            const string insertQuery = @"
                INSERT INTO Empresas
                (
                    Nombre,
                    RNC,
                    Direccion,
                    Telefono,
                    Correo,
                    LogoPath,
                    Moneda,
                    ImpuestoPorDefecto,
                    PaisCodigo,
                    PaisNombre,
                    SimboloMoneda,
                    NombreImpuesto,
                    NombreIdentificacionFiscal,
                    Cultura,
                    Activo,
                    FechaCreacion
                )
                OUTPUT INSERTED.EmpresaId
                VALUES
                (
                    @Nombre,
                    @RNC,
                    @Direccion,
                    @Telefono,
                    @Correo,
                    @LogoPath,
                    @Moneda,
                    @ImpuestoPorDefecto,
                    @PaisCodigo,
                    @PaisNombre,
                    @SimboloMoneda,
                    @NombreImpuesto,
                    @NombreIdentificacionFiscal,
                    @Cultura,
                    @Activo,
                    SYSDATETIME()
                );
            ";

            using var insertCommand = new SqlCommand(insertQuery, connection, transaction);
            insertCommand.Parameters.AddWithValue("@Nombre", empresa.Nombre);
            insertCommand.Parameters.AddWithValue("@RNC", empresa.RNC);
            insertCommand.Parameters.AddWithValue("@Direccion", empresa.Direccion);
            insertCommand.Parameters.AddWithValue("@Telefono", empresa.Telefono);
            insertCommand.Parameters.AddWithValue("@Correo", empresa.Correo);
            insertCommand.Parameters.AddWithValue("@LogoPath", empresa.LogoPath);
            insertCommand.Parameters.AddWithValue("@Moneda", empresa.Moneda);
            insertCommand.Parameters.AddWithValue("@ImpuestoPorDefecto", empresa.ImpuestoPorDefecto);
            insertCommand.Parameters.AddWithValue("@PaisCodigo", empresa.PaisCodigo);
            insertCommand.Parameters.AddWithValue("@PaisNombre", empresa.PaisNombre);
            insertCommand.Parameters.AddWithValue("@SimboloMoneda", empresa.SimboloMoneda);
            insertCommand.Parameters.AddWithValue("@NombreImpuesto", empresa.NombreImpuesto);
            insertCommand.Parameters.AddWithValue("@NombreIdentificacionFiscal", empresa.NombreIdentificacionFiscal);
            insertCommand.Parameters.AddWithValue("@Cultura", empresa.Cultura);
            insertCommand.Parameters.AddWithValue("@Activo", empresa.Activa);

            // A non-positive id counts as a failed insert, and the transaction is left
            // uncommitted.
            var companyId = Convert.ToInt32(insertCommand.ExecuteScalar());
            if (companyId <= 0)
            {
                throw new System.InvalidOperationException("La empresa no pudo crearse.");
            }
            SecurityAuthorization.RecordChange(connection, transaction, "Empresa", "Crear", companyId.ToString(), "Configuracion general de empresa creada.");
            transaction.Commit();
            return true;
        }

        /// <summary>
        /// Only checks and adds nothing. COL_LENGTH is NULL for a missing column, so the result is
        /// 1 only when the table and all six regional columns exist. It runs on any open
        /// connection; if that connection has an active transaction, the transaction must be
        /// passed.
        /// </summary>
        public static void AsegurarColumnasRegionalizacion(SqlConnection connection, SqlTransaction? transaction = null)
        {
            const string query = @"SELECT CASE WHEN OBJECT_ID('dbo.Empresas', 'U') IS NOT NULL
    AND COL_LENGTH('dbo.Empresas', 'PaisCodigo') IS NOT NULL
    AND COL_LENGTH('dbo.Empresas', 'PaisNombre') IS NOT NULL
    AND COL_LENGTH('dbo.Empresas', 'SimboloMoneda') IS NOT NULL
    AND COL_LENGTH('dbo.Empresas', 'NombreImpuesto') IS NOT NULL
    AND COL_LENGTH('dbo.Empresas', 'NombreIdentificacionFiscal') IS NOT NULL
    AND COL_LENGTH('dbo.Empresas', 'Cultura') IS NOT NULL
    THEN 1 ELSE 0 END;";
            using var command = new SqlCommand(query, connection, transaction);
            if (Convert.ToInt32(command.ExecuteScalar()) != 1)
            {
                throw new DatabaseMaintenanceRequiredException(new System.InvalidOperationException("El esquema de empresa requiere mantenimiento administrativo."));
            }
        }
    }
}
