/*
 * Records a payment row in the Pagos table, tied either to a sale or to a purchase. Each call
 * builds its own connection from the string DatabaseService supplies and inserts one row that
 * takes the server's current time as the payment date. It then reports the outcome as a bool. The
 * two public methods share that flow. They differ only in which link column gets the id, while the
 * other column is written as NULL.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class PaymentService
    {
        /// <summary>
        /// Used only to fetch the connection string. Each call opens and disposes its own
        /// connection, so no connection state is kept between calls.
        /// </summary>
        private readonly DatabaseService _databaseService;

        public PaymentService()
        {
            _databaseService = new DatabaseService();
        }

        /// <summary>
        /// Writes VentaId and leaves CompraId NULL, so the row is linked to a sale and not to a
        /// purchase. Fecha comes from SYSDATETIME on the server, not from the client clock.
        /// </summary>
        public bool RegistrarPagoVenta(
            long ventaId,
            int metodoPagoId,
            decimal monto,
            string referencia)
        {
            try
            {
                using SqlConnection connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                string query = @"
                INSERT INTO Pagos
                (
                    MetodoPagoId,
                    VentaId,
                    CompraId,
                    Monto,
                    Fecha,
                    Referencia
                )
                VALUES
                (
                    @MetodoPagoId,
                    @VentaId,
                    NULL,
                    @Monto,
                    SYSDATETIME(),
                    @Referencia
                );
            ";

                using SqlCommand command =
                    new SqlCommand(query, connection);

                command.Parameters.AddWithValue(
                    "@MetodoPagoId",
                    metodoPagoId);

                command.Parameters.AddWithValue(
                    "@VentaId",
                    ventaId);

                command.Parameters.AddWithValue(
                    "@Monto",
                    monto);

                command.Parameters.AddWithValue(
                    "@Referencia",
                    referencia);

                command.ExecuteNonQuery();

                return true;
            }
            catch
            {
                // Any exception is swallowed and turned into false, whether it comes from opening
                // the connection, from adding parameters or from the insert itself. The caller
                // therefore learns only whether the row was written.
                return false;
            }
        }

        /// <summary>
        /// Mirror of RegistrarPagoVenta: CompraId gets the id and VentaId is written as NULL, so
        /// the row is linked to a purchase.
        /// </summary>
        public bool RegistrarPagoCompra(
            long compraId,
            int metodoPagoId,
            decimal monto,
            string referencia)
        {
            try
            {
                using SqlConnection connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                string query = @"
                INSERT INTO Pagos
                (
                    MetodoPagoId,
                    VentaId,
                    CompraId,
                    Monto,
                    Fecha,
                    Referencia
                )
                VALUES
                (
                    @MetodoPagoId,
                    NULL,
                    @CompraId,
                    @Monto,
                    SYSDATETIME(),
                    @Referencia
                );
            ";

                using SqlCommand command =
                    new SqlCommand(query, connection);

                command.Parameters.AddWithValue(
                    "@MetodoPagoId",
                    metodoPagoId);

                command.Parameters.AddWithValue(
                    "@CompraId",
                    compraId);

                command.Parameters.AddWithValue(
                    "@Monto",
                    monto);

                command.Parameters.AddWithValue(
                    "@Referencia",
                    referencia);

                command.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
