/*
 * Tests whether the configured database is reachable by opening a connection built from a new
 * DatabaseService. It returns true on success and false on any exception, and the connection is
 * disposed when the method returns.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class DatabaseInitializationService
    {
        private readonly DatabaseService _databaseService;

        public DatabaseInitializationService()
        {
            _databaseService = new DatabaseService();
        }

        public bool CrearBaseDatos()
        {
            try
            {
                using SqlConnection conexion =
                    new SqlConnection(_databaseService.ObtenerConnectionString());

                conexion.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
