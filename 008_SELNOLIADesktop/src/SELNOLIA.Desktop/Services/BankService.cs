/*
 * Inserts a new bank row with its name and account number, always marked active, using the
 * connection string from DatabaseService.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class BankService
    {
        private readonly DatabaseService _databaseService;

        public BankService()
        {
            _databaseService = new DatabaseService();
        }

        /// <summary>
        /// Returns true once the insert runs; any exception, such as a failed connection or a
        /// constraint violation, is swallowed and reported only as false.
        /// </summary>
        public bool CrearBanco(string nombre, string numeroCuenta)
        {
            try
            {
                using var conexion = new SqlConnection(_databaseService.ObtenerConnectionString());
                conexion.Open();

                var sql = @"
                INSERT INTO Bancos
                (
                    Nombre,
                    NumeroCuenta,
                    Activo
                )
                VALUES
                (
                    @Nombre,
                    @NumeroCuenta,
                    1
                );
            ";

                using var comando = new SqlCommand(sql, conexion);

                comando.Parameters.AddWithValue("@Nombre", nombre);
                comando.Parameters.AddWithValue("@NumeroCuenta", numeroCuenta);

                comando.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
