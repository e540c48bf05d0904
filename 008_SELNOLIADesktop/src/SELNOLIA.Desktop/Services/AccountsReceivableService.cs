/*
 * Manages customer receivables in SQL Server. CrearCuentaPorCobrar opens a pending account,
 * AplicarAbono records a payment against one, and ObtenerHistorialTexto renders its latest
 * payments as text. AplicarAbono runs all of its writes in one transaction on one connection, and
 * the private helpers take that connection and transaction so their reads and locks belong to it.
 * A payment locks the account row, lowers its balance, logs the payment, copies it into Pagos when
 * the account has a sale, and books a cash entry in the user's open register; any failure before
 * commit undoes all of these. User and branch come from SessionService.
 */
using System;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class AccountsReceivableService
    {
        /// <summary>
        /// Each public method builds and disposes its own SqlConnection from the connection string
        /// this service returns.
        /// </summary>
        private readonly DatabaseService _databaseService = new DatabaseService();

        private readonly AuditoriaService _auditoriaService = new AuditoriaService(null!, null!);

        /// <summary>
        /// Returns true when the insert affects a row. The account starts with MontoPendiente equal
        /// to MontoOriginal and status 'Pendiente', the state AplicarAbono later reduces.
        /// </summary>
        public bool CrearCuentaPorCobrar(
            int clienteId,
            long? ventaId,
            decimal monto,
            DateTime fechaVencimiento)
        {
            if (clienteId <= 0)
            {
                throw new ArgumentException("Debe indicar un cliente válido.", nameof(clienteId));
            }

            // Invalid arguments are rejected before any connection is opened.
            if (monto <= 0)
            {
                throw new ArgumentException("El monto de la cuenta por cobrar debe ser mayor que cero.", nameof(monto));
            }

            using var connection = new SqlConnection(
                _databaseService.ObtenerConnectionString()
            );

            connection.Open();

            const string sql = @"
            INSERT INTO CuentasPorCobrar
            (
                ClienteId,
                VentaId,
                MontoOriginal,
                MontoPendiente,
                FechaVencimiento,
                Estado
            )
            VALUES
            (
                @ClienteId,
                @VentaId,
                @MontoOriginal,
                @MontoPendiente,
                @FechaVencimiento,
                'Pendiente'
            );
        ";

            using var command = new SqlCommand(sql, connection);

            command.Parameters.AddWithValue("@ClienteId", clienteId);
            // A null sale id is stored as NULL, so the account can exist without a sale;
            // AplicarAbono then skips the Pagos insert for it.
            command.Parameters.AddWithValue(
                "@VentaId",
                ventaId.HasValue
                    ? ventaId.Value
                    : DBNull.Value
            );
            command.Parameters.AddWithValue("@MontoOriginal", monto);
            command.Parameters.AddWithValue("@MontoPendiente", monto);
            // Only the date part is kept, so a due time of 15:30 is stored as midnight of that
            // day.
            command.Parameters.AddWithValue("@FechaVencimiento", fechaVencimiento.Date);

            return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Shortcut with no payment method, no reference and a fixed note, so the method is
        /// resolved by ObtenerMetodoPagoDefault.
        /// </summary>
        public bool AplicarAbono(long cuentaCobrarId, decimal monto)
        {
            return AplicarAbono(cuentaCobrarId, monto, null, string.Empty, "Abono aplicado");
        }

        /// <summary>
        /// Throws on invalid arguments and rethrows any database error after rollback; when it
        /// returns, the result is true.
        /// </summary>
        public bool AplicarAbono(
            long cuentaCobrarId,
            decimal monto,
            int? metodoPagoId,
            string referencia,
            string observacion)
        {
            if (cuentaCobrarId <= 0)
            {
                throw new ArgumentException("Debe indicar una cuenta por cobrar válida.", nameof(cuentaCobrarId));
            }

            if (monto <= 0)
            {
                throw new ArgumentException("El abono debe ser mayor que cero.", nameof(monto));
            }

            using var connection = new SqlConnection(
                _databaseService.ObtenerConnectionString()
            );

            connection.Open();

            using var transaction = connection.BeginTransaction();

            // Read once up front so the payment row, the cash movement and the audit entry all use
            // the same user and branch.
            var usuarioId = SessionService.UsuarioId;
            var sucursalId = SessionService.SucursalId;

            try
            {
                // The row lock taken here lasts until commit or rollback, so two concurrent
                // payments on one account run one after the other and the second sees the reduced
                // balance.
                var cuenta = ObtenerCuentaPendiente(connection, transaction, cuentaCobrarId);
                if (cuenta.MontoPendiente <= 0)
                {
                    throw new InvalidOperationException("La cuenta por cobrar no tiene saldo pendiente.");
                }

                // Overpayment is capped: with 300 pending and 500 offered, 300 is applied, the
                // balance reaches 0 and the status becomes 'Pagada'; the excess is not recorded.
                var montoAplicar = Math.Min(monto, cuenta.MontoPendiente);
                // Stays null when the caller passes none and no active method exists; the payment
                // row then stores NULL and the Pagos insert is skipped.
                var metodoPagoResueltoId = metodoPagoId ?? ObtenerMetodoPagoDefault(connection, transaction);

                // The CASE uses the old MontoPendiente, so the status is decided from the balance
                // after subtracting @Monto.
                const string sqlCxC = @"
                UPDATE CuentasPorCobrar
                SET MontoPendiente = MontoPendiente - @Monto,
                    Estado = CASE
                        WHEN MontoPendiente - @Monto <= 0 THEN 'Pagada'
                        ELSE 'Pendiente'
                    END
                WHERE CuentaCobrarId = @CuentaCobrarId
                  AND Estado NOT IN ('Pagada', 'Anulada');
            ";

                using (var commandCxC = new SqlCommand(sqlCxC, connection, transaction))
                {
                    commandCxC.Parameters.AddWithValue("@CuentaCobrarId", cuentaCobrarId);
                    commandCxC.Parameters.AddWithValue("@Monto", montoAplicar);

                    // Zero rows means the account is 'Pagada' or 'Anulada'; an annulled account
                    // that still has a balance passes the check above and stops here, and the
                    // catch rolls back.
                    if (commandCxC.ExecuteNonQuery() <= 0)
                    {
                        throw new InvalidOperationException("No se pudo actualizar la cuenta por cobrar.");
                    }
                }

                const string sqlAbono = @"
                INSERT INTO AbonosCuentasPorCobrar
                (
                    CuentaCobrarId,
                    MetodoPagoId,
                    Monto,
                    Fecha,
                    Referencia,
                    Observacion,
                    UsuarioId
                )
                VALUES
                (
                    @CuentaCobrarId,
                    @MetodoPagoId,
                    @Monto,
                    SYSDATETIME(),
                    @Referencia,
                    @Observacion,
                    @UsuarioId
                );
            ";

                using (var commandAbono = new SqlCommand(sqlAbono, connection, transaction))
                {
                    commandAbono.Parameters.AddWithValue("@CuentaCobrarId", cuentaCobrarId);
                    commandAbono.Parameters.AddWithValue("@MetodoPagoId", metodoPagoResueltoId.HasValue ? metodoPagoResueltoId.Value : DBNull.Value);
                    commandAbono.Parameters.AddWithValue("@Monto", montoAplicar);
                    // Blank reference or note text is stored as NULL rather than as an empty
                    // string.
                    commandAbono.Parameters.AddWithValue("@Referencia", string.IsNullOrWhiteSpace(referencia) ? DBNull.Value : referencia);
                    commandAbono.Parameters.AddWithValue("@Observacion", string.IsNullOrWhiteSpace(observacion) ? DBNull.Value : observacion);
                    // A missing user stores NULL here, but RegistrarMovimientoCaja rejects it
                    // below, so such a payment is still rolled back.
                    commandAbono.Parameters.AddWithValue("@UsuarioId", usuarioId <= 0 ? DBNull.Value : usuarioId);
                    commandAbono.ExecuteNonQuery();
                }

                // Pagos is written only for accounts tied to a sale and only when a payment method
                // was resolved.
                if (cuenta.VentaId.HasValue && metodoPagoResueltoId.HasValue)
                {
                    const string sqlPago = @"
                    INSERT INTO Pagos (MetodoPagoId, VentaId, CompraId, Monto, Fecha, Referencia)
                    VALUES (@MetodoPagoId, @VentaId, NULL, @Monto, SYSDATETIME(), @Referencia);
                ";

                    using var commandPago = new SqlCommand(sqlPago, connection, transaction);
                    commandPago.Parameters.AddWithValue("@MetodoPagoId", metodoPagoResueltoId.Value);
                    commandPago.Parameters.AddWithValue("@VentaId", cuenta.VentaId.Value);
                    commandPago.Parameters.AddWithValue("@Monto", montoAplicar);
                    commandPago.Parameters.AddWithValue("@Referencia", string.IsNullOrWhiteSpace(referencia) ? DBNull.Value : referencia);
                    commandPago.ExecuteNonQuery();
                }

                // The linked sale's branch takes precedence over the session branch, and the cash
                // reference falls back to the account id.
                RegistrarMovimientoCaja(
                    connection,
                    transaction,
                    usuarioId,
                    cuenta.SucursalId ?? sucursalId,
                    "Entrada",
                    $"Abono CxC #{cuentaCobrarId}",
                    montoAplicar,
                    string.IsNullOrWhiteSpace(referencia) ? cuentaCobrarId.ToString() : referencia);

                transaction.Commit();
                // The audit entry is written after commit, outside the transaction.
                _auditoriaService.Registrar(
                    usuarioId,
                    "Finanzas",
                    "Abono CxC",
                    $"Abono aplicado a cuenta por cobrar #{cuentaCobrarId} por {FormatoMoneda(montoAplicar)}.",
                    cuentaCobrarId.ToString());
                return true;
            }
            catch
            {
                // Undoes every insert and update made in this call, then rethrows the original
                // exception.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Lists at most the 20 newest payments: a line with date, method and amount, optional
        /// reference and note lines, then a blank separator.
        /// </summary>
        public string ObtenerHistorialTexto(long cuentaCobrarId)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // ISNULL supplies defaults for method, reference and note, so GetString below never
            // reads a DBNull.
            const string sql = @"
            SELECT TOP 20
                a.Fecha,
                a.Monto,
                ISNULL(mp.Nombre, 'No especificado') AS Metodo,
                ISNULL(a.Referencia, '') AS Referencia,
                ISNULL(a.Observacion, '') AS Observacion
            FROM AbonosCuentasPorCobrar a
            LEFT JOIN MetodosPago mp ON mp.MetodoPagoId = a.MetodoPagoId
            WHERE a.CuentaCobrarId = @CuentaCobrarId
            ORDER BY a.Fecha DESC;
        ";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@CuentaCobrarId", cuentaCobrarId);
            using var reader = command.ExecuteReader();

            var sb = new StringBuilder();
            while (reader.Read())
            {
                sb.AppendLine($"{reader.GetDateTime(0):dd/MM/yyyy HH:mm} · {reader.GetString(2)} · {FormatoMoneda(reader.GetDecimal(1))}");
                var referencia = reader.GetString(3);
                var observacion = reader.GetString(4);
                if (!string.IsNullOrWhiteSpace(referencia))
                {
                    sb.AppendLine($"Referencia: {referencia}");
                }
                if (!string.IsNullOrWhiteSpace(observacion))
                {
                    sb.AppendLine($"Nota: {observacion}");
                }
                sb.AppendLine();
            }

            // Trim drops the blank line after the last entry; an account with no payments yields
            // an empty string.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Throws when the id does not exist; VentaId and SucursalId are null when the account has
        /// no sale, because of the LEFT JOIN.
        /// </summary>
        private static CuentaPendiente ObtenerCuentaPendiente(
            SqlConnection connection,
            SqlTransaction transaction,
            long cuentaCobrarId)
        {
            // UPDLOCK with HOLDLOCK keeps the account row locked for the rest of the caller's
            // transaction.
            using var command = new SqlCommand(
                @"SELECT c.MontoPendiente, c.VentaId, v.SucursalId
FROM CuentasPorCobrar c WITH (UPDLOCK, HOLDLOCK)
LEFT JOIN Ventas v ON v.VentaId = c.VentaId
WHERE c.CuentaCobrarId = @Id;",
                connection,
                transaction);

            command.Parameters.AddWithValue("@Id", cuentaCobrarId);
            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                throw new InvalidOperationException("La cuenta por cobrar no existe.");
            }

            return new CuentaPendiente
            {
                MontoPendiente = reader.GetDecimal(0),
                VentaId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                SucursalId = reader.IsDBNull(2) ? null : reader.GetInt32(2)
            };
        }

        /// <summary>
        /// A new RegionalProfileService is created for each value formatted.
        /// </summary>
        private static string FormatoMoneda(decimal valor)
        {
            return new RegionalProfileService().FormatearMoneda(valor);
        }

        /// <summary>
        /// Throws when user or branch is not positive or no register is open for that pair, which
        /// makes AplicarAbono roll back, so a payment cannot be recorded without an open register.
        /// </summary>
        private static void RegistrarMovimientoCaja(
            SqlConnection connection,
            SqlTransaction transaction,
            int usuarioId,
            int sucursalId,
            string tipo,
            string concepto,
            decimal monto,
            string referencia)
        {
            if (usuarioId <= 0 || sucursalId <= 0)
            {
                throw new InvalidOperationException("No hay usuario o sucursal válida para registrar el movimiento de caja.");
            }

            var cajaId = ObtenerCajaAbiertaId(connection, transaction, usuarioId, sucursalId);
            if (cajaId == null)
            {
                throw new InvalidOperationException("No hay caja abierta para registrar el abono de CxC.");
            }

            const string sql = @"INSERT INTO MovimientosCaja
    (CajaId, TipoMovimiento, Monto, Concepto, Referencia, Fecha)
VALUES
    (@CajaId, @TipoMovimiento, @Monto, @Concepto, @Referencia, SYSDATETIME());";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@CajaId", cajaId.Value);
            command.Parameters.AddWithValue("@TipoMovimiento", tipo);
            command.Parameters.AddWithValue("@Monto", monto);
            command.Parameters.AddWithValue("@Concepto", concepto);
            command.Parameters.AddWithValue("@Referencia", referencia);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the newest open register for that user and branch, or null, and keeps it locked
        /// within the transaction.
        /// </summary>
        private static long? ObtenerCajaAbiertaId(
            SqlConnection connection,
            SqlTransaction transaction,
            int usuarioId,
            int sucursalId)
        {
            const string sql = @"SELECT TOP 1 CajaId
FROM Caja WITH (UPDLOCK, HOLDLOCK)
WHERE UsuarioId = @UsuarioId
  AND SucursalId = @SucursalId
  AND Estado = 'Abierta'
ORDER BY CajaId DESC;";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@UsuarioId", usuarioId);
            command.Parameters.AddWithValue("@SucursalId", sucursalId);

            var result = command.ExecuteScalar();
            return result == null || result == DBNull.Value
                ? null
                : Convert.ToInt64(result);
        }

        /// <summary>
        /// Picks an active method named 'Efectivo' first, otherwise the active one with the lowest
        /// id; null when none is active.
        /// </summary>
        private static int? ObtenerMetodoPagoDefault(SqlConnection connection, SqlTransaction transaction)
        {
            const string sql = "SELECT TOP 1 MetodoPagoId FROM MetodosPago WHERE Activo = 1 ORDER BY CASE WHEN Nombre = 'Efectivo' THEN 0 ELSE 1 END, MetodoPagoId;";
            using var command = new SqlCommand(sql, connection, transaction);
            var result = command.ExecuteScalar();
            return result == null || result == DBNull.Value ? null : Convert.ToInt32(result);
        }

        /// <summary>
        /// Values read from the locked account row that AplicarAbono needs for capping, the Pagos
        /// insert and branch choice.
        /// </summary>
        private sealed class CuentaPendiente
        {
            public decimal MontoPendiente { get; set; }
            public long? VentaId { get; set; }
            public int? SucursalId { get; set; }
        }
    }
}
