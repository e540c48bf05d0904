/*
 * Creates accounts payable, applies payments to them and renders their payment history as text.
 * AplicarPago does all its database work in one transaction. It locks the account row, caps the
 * payment at the pending balance, lowers the balance and sets the state, records the payment, adds
 * a Pagos row when the account has a purchase and a method, and writes a cash outflow into the
 * user's open register. It then commits and writes an audit entry. Any exception before the commit
 * rolls everything back. The user and branch come from the static SessionService.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Text;

using SELNOLIA.Desktop.Models;
namespace SELNOLIA.Desktop.Services;

public class AccountsPayableService
{
    private readonly DatabaseService _databaseService = new();
    private readonly AuditoriaService _auditoriaService = new(null, null);

    /// <summary>
    /// Both MontoOriginal and MontoPendiente start at monto with Estado 'Pendiente'. A null
    /// compraId is stored as NULL and the due date keeps only its date part. Returns true when the
    /// insert reports affected rows.
    /// </summary>
    public bool CrearCuentaPorPagar(
        int proveedorId,
        long? compraId,
        decimal monto,
        DateTime fechaVencimiento)
    {
        if (proveedorId <= 0)
            throw new ArgumentException("Debe indicar un proveedor válido.", nameof(proveedorId));

        if (monto <= 0)
            throw new ArgumentException(
                "El monto de la cuenta por pagar debe ser mayor que cero.", nameof(monto));

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        const string sql = @"
            INSERT INTO CuentasPorPagar
            (
                ProveedorId,
                CompraId,
                MontoOriginal,
                MontoPendiente,
                FechaVencimiento,
                Estado
            )
            VALUES
            (
                @ProveedorId,
                @CompraId,
                @MontoOriginal,
                @MontoPendiente,
                @FechaVencimiento,
                'Pendiente'
            );
        ";

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@ProveedorId", proveedorId);
        command.Parameters.AddWithValue("@CompraId", compraId.HasValue ? compraId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@MontoOriginal", monto);
        command.Parameters.AddWithValue("@MontoPendiente", monto);
        command.Parameters.AddWithValue("@FechaVencimiento", fechaVencimiento.Date);

        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Overload with no payment method, so a default is looked up, an empty reference stored as
    /// NULL, and a fixed observation.
    /// </summary>
    public bool AplicarPago(long cuentaPagarId, decimal monto)
    {
        return AplicarPago(cuentaPagarId, monto, null, string.Empty, "Pago aplicado");
    }

    public bool AplicarPago(
        long cuentaPagarId,
        decimal monto,
        int? metodoPagoId,
        string referencia,
        string observacion)
    {
        // Argument checks throw before any connection is opened.
        if (cuentaPagarId <= 0)
            throw new ArgumentException("Debe indicar una cuenta por pagar válida.", nameof(cuentaPagarId));

        if (monto <= 0)
            throw new ArgumentException("El pago debe ser mayor que cero.", nameof(monto));

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using var transaction = connection.BeginTransaction();
        // Read once so the payment row, the cash movement and the audit entry all carry the same
        // user.
        var usuarioId = SessionService.UsuarioId;
        var sucursalId = SessionService.SucursalId;

        try
        {
            // UPDLOCK/HOLDLOCK holds the row until commit or rollback, so a second payment on the
            // same account waits instead of reading the same balance.
            var cuenta = ObtenerCuentaPendiente(connection, transaction, cuentaPagarId);
            if (cuenta.MontoPendiente <= 0)
                throw new InvalidOperationException("La cuenta por pagar no tiene saldo pendiente.");

            // Overpayment is capped: with 500 pending and 800 offered, 500 is applied, and 500 is
            // what the payment row and cash outflow record.
            var montoAplicar = Math.Min(monto, cuenta.MontoPendiente);
            // With no method given, the first active method is used, preferring 'Efectivo'. If
            // none is active it stays null, the payment is stored with a NULL method and the Pagos
            // insert is skipped.
            var metodoId = metodoPagoId ?? ObtenerMetodoPagoDefault(connection, transaction);

            // The CASE sees MontoPendiente before the SET, so 300 pending minus 300 gives 0 and
            // 'Pagada'. Rows already 'Pagada' or 'Anulada' are not touched; zero affected rows
            // then throw and roll back.
            const string updateSql = @"
                UPDATE CuentasPorPagar
                SET MontoPendiente = MontoPendiente - @Monto,
                    Estado = CASE
                        WHEN MontoPendiente - @Monto <= 0 THEN 'Pagada'
                        ELSE 'Pendiente'
                    END
                WHERE CuentaPagarId = @CuentaPagarId
                  AND Estado NOT IN ('Pagada', 'Anulada');
            ";

            using (var updateCommand = new SqlCommand(updateSql, connection, transaction))
            {
                updateCommand.Parameters.AddWithValue("@CuentaPagarId", cuentaPagarId);
                updateCommand.Parameters.AddWithValue("@Monto", montoAplicar);

                var afectadas = updateCommand.ExecuteNonQuery();
                if (afectadas <= 0)
                    throw new InvalidOperationException("No se pudo actualizar la cuenta por pagar.");
            }

            const string insertPagoSql = @"
                INSERT INTO PagosCuentasPorPagar
                (
                    CuentaPagarId,
                    MetodoPagoId,
                    Monto,
                    Fecha,
                    Referencia,
                    Observacion,
                    UsuarioId
                )
                VALUES
                (
                    @CuentaPagarId,
                    @MetodoPagoId,
                    @Monto,
                    SYSDATETIME(),
                    @Referencia,
                    @Observacion,
                    @UsuarioId
                );
            ";

            using (var pagoCommand = new SqlCommand(insertPagoSql, connection, transaction))
            {
                pagoCommand.Parameters.AddWithValue("@CuentaPagarId", cuentaPagarId);
                pagoCommand.Parameters.AddWithValue("@MetodoPagoId", metodoId.HasValue ? metodoId.Value : DBNull.Value);
                pagoCommand.Parameters.AddWithValue("@Monto", montoAplicar);
                pagoCommand.Parameters.AddWithValue("@Referencia", string.IsNullOrWhiteSpace(referencia) ? DBNull.Value : referencia);
                pagoCommand.Parameters.AddWithValue("@Observacion", string.IsNullOrWhiteSpace(observacion) ? DBNull.Value : observacion);
                // A non-positive session user becomes NULL here, but RegistrarMovimientoCaja later
                // throws for such a user, which rolls back the whole payment.
                pagoCommand.Parameters.AddWithValue("@UsuarioId", usuarioId <= 0 ? DBNull.Value : usuarioId);
                pagoCommand.ExecuteNonQuery();
            }

            // Runs only for accounts tied to a purchase with a known method. The row goes into
            // Pagos with VentaId NULL and the capped amount.
            if (cuenta.CompraId.HasValue && metodoId.HasValue)
            {
                const string legacyPagoSql = @"
                    INSERT INTO Pagos (MetodoPagoId, VentaId, CompraId, Monto, Fecha, Referencia)
                    VALUES (@MetodoPagoId, NULL, @CompraId, @Monto, SYSDATETIME(), @Referencia);
                ";

                using var legacyCommand = new SqlCommand(legacyPagoSql, connection, transaction);
                legacyCommand.Parameters.AddWithValue("@MetodoPagoId", metodoId.Value);
                legacyCommand.Parameters.AddWithValue("@CompraId", cuenta.CompraId.Value);
                legacyCommand.Parameters.AddWithValue("@Monto", montoAplicar);
                legacyCommand.Parameters.AddWithValue("@Referencia", string.IsNullOrWhiteSpace(referencia) ? DBNull.Value : referencia);
                legacyCommand.ExecuteNonQuery();
            }

            // The branch is the purchase's branch when there is one, otherwise the session branch.
            // The type "Salida" is what ResumenCaja subtracts from the cash total.
            RegistrarMovimientoCaja(
                connection,
                transaction,
                usuarioId,
                cuenta.SucursalId ?? sucursalId,
                "Salida",
                $"Pago CxP #{cuentaPagarId}",
                montoAplicar,
                string.IsNullOrWhiteSpace(referencia) ? cuentaPagarId.ToString() : referencia);

            // The audit entry is written after the commit, outside the transaction.
            transaction.Commit();

            _auditoriaService.Registrar(
                usuarioId,
                "Finanzas",
                "Pago CxP",
                $"Pago aplicado a cuenta por pagar #{cuentaPagarId} por {FormatoMoneda(montoAplicar)}.",
                cuentaPagarId.ToString());

            return true;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lists the 20 newest payments, newest first. Each gets a "date · method · amount" line,
    /// optional Referencia and Nota lines and a blank separator. The final Trim drops the trailing
    /// blank line, and an account with no payments yields an empty string. The ISNULL defaults in
    /// the SQL keep GetString from meeting NULLs.
    /// </summary>
    public string ObtenerHistorialTexto(long cuentaPagarId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        const string sql = @"
            SELECT TOP 20
                p.Fecha,
                p.Monto,
                ISNULL(mp.Nombre, 'No especificado') AS Metodo,
                ISNULL(p.Referencia, '') AS Referencia,
                ISNULL(p.Observacion, '') AS Observacion
            FROM PagosCuentasPorPagar p
            LEFT JOIN MetodosPago mp ON mp.MetodoPagoId = p.MetodoPagoId
            WHERE p.CuentaPagarId = @CuentaPagarId
            ORDER BY p.Fecha DESC;
        ";

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CuentaPagarId", cuentaPagarId);

        using var reader = command.ExecuteReader();
        var sb = new StringBuilder();
        while (reader.Read())
        {
            sb.AppendLine($"{reader.GetDateTime(0):dd/MM/yyyy HH:mm} · {reader.GetString(2)} · {FormatoMoneda(reader.GetDecimal(1))}");
            var referencia = reader.GetString(3);
            var observacion = reader.GetString(4);
            if (!string.IsNullOrWhiteSpace(referencia))
                sb.AppendLine($"Referencia: {referencia}");
            if (!string.IsNullOrWhiteSpace(observacion))
                sb.AppendLine($"Nota: {observacion}");
            sb.AppendLine();
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Throws when the account does not exist. SucursalId comes through a LEFT JOIN to Compras, so
    /// it is null when there is no purchase.
    /// </summary>
    private static CuentaPendiente ObtenerCuentaPendiente(SqlConnection connection, SqlTransaction transaction, long cuentaPagarId)
    {
        const string sql = @"SELECT c.MontoPendiente, c.CompraId, co.SucursalId
FROM CuentasPorPagar c WITH (UPDLOCK, HOLDLOCK)
LEFT JOIN Compras co ON co.CompraId = c.CompraId
WHERE c.CuentaPagarId = @Id;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@Id", cuentaPagarId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("La cuenta por pagar no existe.");

        return new CuentaPendiente
        {
            MontoPendiente = reader.GetDecimal(0),
            CompraId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
            SucursalId = reader.IsDBNull(2) ? null : reader.GetInt32(2)
        };
    }

    /// <summary>
    /// Builds a new RegionalProfileService on each call to format the amount.
    /// </summary>
    private static string FormatoMoneda(decimal valor)
    {
        return new RegionalProfileService().FormatearMoneda(valor);
    }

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
        // A payment cannot commit without a valid user, a valid branch and an open register for
        // both; each failure throws inside the transaction.
        if (usuarioId <= 0 || sucursalId <= 0)
            throw new InvalidOperationException("No hay usuario o sucursal válida para registrar el movimiento de caja.");

        var cajaId = ObtenerCajaAbiertaId(connection, transaction, usuarioId, sucursalId);
        if (!cajaId.HasValue)
            throw new InvalidOperationException("No hay caja abierta para registrar el pago de CxP.");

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
    /// Takes the open register with the highest CajaId for that user and branch and locks it until
    /// the transaction ends. It returns null when none is open.
    /// </summary>
    private static long? ObtenerCajaAbiertaId(SqlConnection connection, SqlTransaction transaction, int usuarioId, int sucursalId)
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
        var value = command.ExecuteScalar();

        return value == null || value == DBNull.Value
            ? null
            : Convert.ToInt64(value);
    }

    /// <summary>
    /// Ordering puts 'Efectivo' first, then the lowest id among the other active methods.
    /// </summary>
    private static int? ObtenerMetodoPagoDefault(SqlConnection connection, SqlTransaction transaction)
    {
        const string sql = @"SELECT TOP 1 MetodoPagoId FROM MetodosPago WHERE Activo = 1 ORDER BY CASE WHEN Nombre = 'Efectivo' THEN 0 ELSE 1 END, MetodoPagoId;";

        using var command = new SqlCommand(sql, connection, transaction);
        var value = command.ExecuteScalar();
        return value == null || value == DBNull.Value
            ? null
            : Convert.ToInt32(value);
    }

    /// <summary>
    /// Snapshot of the locked account row that AplicarPago uses for the balance check, the Pagos
    /// link and the branch fallback.
    /// </summary>
    private sealed class CuentaPendiente
    {
        public decimal MontoPendiente { get; set; }
        public long? CompraId { get; set; }
        public int? SucursalId { get; set; }
    }
}
