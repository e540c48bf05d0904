/*
 * Checks that the initial setup is in place: at least one company row and at least one active
 * branch. It also resolves the main branch as the active branch with the lowest id. Each method
 * opens its own connection from DatabaseService.
 */
using Microsoft.Data.SqlClient;
using System;

namespace SELNOLIA.Desktop.Services
{
    public class ConfiguracionInicialService
    {
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// With active branches 3 and 7 this returns 3; with no active branch it throws the setup
        /// message.
        /// </summary>
        public int ObtenerSucursalPrincipalId()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            const string sql = """
            SELECT TOP 1 SucursalId
            FROM Sucursales
            WHERE Activo = 1
            ORDER BY SucursalId;
        """;

            using var command = new SqlCommand(sql, connection);

            var result = command.ExecuteScalar();

            if (result == null || result == DBNull.Value)
            {
                throw new Exception("Debe registrar una Empresa y una Sucursal Principal antes de usar inventario, productos, compras, ventas o caja.");
            }

            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Counts every company row, with no active-state filter.
        /// </summary>
        public bool ExisteEmpresa()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            const string sql = "SELECT COUNT(*) FROM Empresas;";

            using var command = new SqlCommand(sql, connection);

            var result = Convert.ToInt32(command.ExecuteScalar());

            return result > 0;
        }

        /// <summary>
        /// Only branches with Activo = 1 count.
        /// </summary>
        public bool ExisteSucursal()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            const string sql = "SELECT COUNT(*) FROM Sucursales WHERE Activo = 1;";

            using var command = new SqlCommand(sql, connection);

            var result = Convert.ToInt32(command.ExecuteScalar());

            return result > 0;
        }

        /// <summary>
        /// Checks the company first, so its message takes priority; each check opens a separate
        /// connection.
        /// </summary>
        public void ValidarEmpresaYSucursal()
        {
            if (!ExisteEmpresa())
            {
                throw new Exception("Debe registrar la Empresa antes de continuar.");
            }

            if (!ExisteSucursal())
            {
                throw new Exception("Debe registrar una Sucursal Principal antes de continuar.");
            }
        }
    }
}
