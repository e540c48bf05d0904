/*
 * Checks through the database whether a master account exists in Usuarios, using the connection
 * string from a private DatabaseService instance. ActivarCuentaMaestraTemporal returns false for
 * every input.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class EmergencyAccessService
    {
        private readonly DatabaseService
            _databaseService;

        public EmergencyAccessService()
        {
            _databaseService =
                new DatabaseService();
        }

        public bool ExisteCuentaMaestra()
        {
            try
            {
                using var connection =
                    new SqlConnection(
                        _databaseService
                            .ObtenerConnectionString());

                connection.Open();

                const string sql = @"
                SELECT COUNT(*)
                FROM Usuarios
                WHERE EsCuentaMaestra = 1;
            ";

                using var command =
                    new SqlCommand(
                        sql,
                        connection);

                int total =
                    Convert.ToInt32(
                        command.ExecuteScalar());

                // One or more rows with EsCuentaMaestra = 1 give true.
                return total > 0;
            }
            catch
            {
                // Any failure gives false, the same result as finding no master account. This
                // includes opening the connection, running the query and converting the result.
                return false;
            }
        }

        public bool ActivarCuentaMaestraTemporal(
            string codigoAutorizacion)
        {
            return false;
        }
    }
}
