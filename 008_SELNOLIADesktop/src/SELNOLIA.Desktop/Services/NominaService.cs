/*
 * Keeps payroll runs in SQL Server and moves them through their states: it lists them, creates a
 * draft from active employees, approves, pays the remaining balance, voids, and lists payments.
 * Each method that changes data opens its own connection and transaction. It reads the current
 * Estado through ObtenerEstado and rejects states it does not allow. Where totals matter, it
 * rebuilds the header totals from the detail rows with RecalcularTotales, then writes and commits.
 * An audit entry is recorded only after the commit. The states are Borrador, then Aprobada, then
 * Pagada, and any state except Pagada can become Anulada.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class NominaService
    {
        /// <summary>
        /// Supplies the connection string that every method uses to open a fresh connection, so no
        /// connection or transaction is kept between calls.
        /// </summary>
        private readonly DatabaseService _databaseService = new();
        /// <summary>
        /// Gets one audit entry for each successful create, approve, pay or void, always written
        /// after the database transaction has committed.
        /// </summary>
        private readonly AuditoriaService _auditoriaService = new();

        /// <summary>
        /// Returns every payroll, highest id first, with the paid total and pending balance
        /// computed by the query rather than read from stored columns.
        /// </summary>
        public List<NominaModel> ObtenerNominas()
        {
            var lista = new List<NominaModel>();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // OUTER APPLY keeps payrolls that have no payments or no detail rows, and the SUM over
            // no rows comes back NULL, hence ISNULL. Voided payments (Anulado = 1) are left out.
            // SaldoPendiente never goes below zero: with TotalNeto 1000 and 1200 paid it gives 0,
            // not -200.
            var sql = @"
            SELECT
                n.NominaId,
                n.FechaInicio,
                n.FechaFin,
                n.FechaPago,
                n.TotalBruto,
                n.TotalDeducciones,
                n.TotalBonificaciones,
                n.TotalNeto,
                ISNULL(p.TotalPagado, 0) AS TotalPagado,
                CASE
                    WHEN n.TotalNeto - ISNULL(p.TotalPagado, 0) < 0 THEN 0
                    ELSE n.TotalNeto - ISNULL(p.TotalPagado, 0)
                END AS SaldoPendiente,
                ISNULL(d.Empleados, 0) AS Empleados,
                n.Estado
            FROM Nominas n
            OUTER APPLY
            (
                SELECT SUM(Monto) AS TotalPagado
                FROM PagosNomina pn
                WHERE pn.NominaId = n.NominaId
                  AND pn.Anulado = 0
            ) p
            OUTER APPLY
            (
                SELECT COUNT(*) AS Empleados
                FROM NominaDetalles nd
                WHERE nd.NominaId = n.NominaId
            ) d
            ORDER BY n.NominaId DESC;
        ";

            using var command = new SqlCommand(sql, connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // The reads go by position, so they must follow the SELECT column order. FechaPago
                // stays null until a payment sets it, and a NULL Estado becomes an empty string.
                lista.Add(new NominaModel
                {
                    NominaId = reader.GetInt64(0),
                    FechaInicio = reader.GetDateTime(1),
                    FechaFin = reader.GetDateTime(2),
                    FechaPago = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                    TotalBruto = reader.GetDecimal(4),
                    TotalDeducciones = reader.GetDecimal(5),
                    TotalBonificaciones = reader.GetDecimal(6),
                    TotalNeto = reader.GetDecimal(7),
                    TotalPagado = reader.GetDecimal(8),
                    SaldoPendiente = reader.GetDecimal(9),
                    Empleados = reader.GetInt32(10),
                    Estado = reader.IsDBNull(11) ? "" : reader.GetString(11)
                });
            }

            return lista;
        }

        /// <summary>
        /// Creates a Borrador payroll with one detail row per active employee, where the net equals
        /// the base salary and no deductions, bonuses or overtime are applied. It returns true on
        /// success and throws on every rule it rejects.
        /// </summary>
        public bool CrearNominaBasica(DateTime fechaInicio, DateTime fechaFin)
        {
            // Only the date parts are compared, so start and end on the same day are allowed and
            // any time of day is dropped.
            if (fechaInicio.Date > fechaFin.Date)
                throw new InvalidOperationException("La fecha inicio no puede ser mayor que la fecha fin.");

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // The checks and both inserts share this transaction, so a failure never leaves a
            // header without its detail rows.
            using var transaction = connection.BeginTransaction();

            try
            {
                // Stops before anything is inserted when there are no active employees.
                // EjecutarEntero is called without an id because this query takes no parameter.
                var totalEmpleados = EjecutarEntero(
                    connection,
                    transaction,
                    "SELECT COUNT(*) FROM Empleados WHERE Activo = 1;");

                if (totalEmpleados <= 0)
                    throw new InvalidOperationException("No existen empleados activos para generar la nómina.");

                // Only an exact match of both start and end counts as a duplicate, so overlapping
                // periods with different bounds pass. Voided payrolls for the same period do not
                // block a new one.
                const string sqlValidarRango = @"
                SELECT COUNT(*)
                FROM Nominas
                WHERE Estado <> 'Anulada'
                  AND FechaInicio = @FechaInicio
                  AND FechaFin = @FechaFin;
            ";

                using (var validar = new SqlCommand(sqlValidarRango, connection, transaction))
                {
                    validar.Parameters.AddWithValue("@FechaInicio", fechaInicio.Date);
                    validar.Parameters.AddWithValue("@FechaFin", fechaFin.Date);

                    if (Convert.ToInt32(validar.ExecuteScalar()) > 0)
                        throw new InvalidOperationException("Ya existe una nómina activa para ese período.");
                }

                // The header starts with zero totals in Borrador, and OUTPUT INSERTED.NominaId
                // hands the new key back through ExecuteScalar.
                const string sqlInsertNomina = @"
                INSERT INTO Nominas
                (
                    FechaInicio,
                    FechaFin,
                    TotalBruto,
                    TotalDeducciones,
                    TotalBonificaciones,
                    TotalNeto,
                    Estado
                )
                OUTPUT INSERTED.NominaId
                VALUES
                (
                    @FechaInicio,
                    @FechaFin,
                    0,
                    0,
                    0,
                    0,
                    'Borrador'
                );
            ";

                long nominaId;

                using (var insertNomina = new SqlCommand(sqlInsertNomina, connection, transaction))
                {
                    insertNomina.Parameters.AddWithValue("@FechaInicio", fechaInicio.Date);
                    insertNomina.Parameters.AddWithValue("@FechaFin", fechaFin.Date);

                    nominaId = Convert.ToInt64(insertNomina.ExecuteScalar());
                }

                // Copies all active employees in one set-based insert, with Neto equal to
                // SalarioBase. For example, two employees on 1500 and 2000 give two rows, and the
                // header TotalNeto becomes 3500 after the recalculation.
                const string sqlInsertDetalles = @"
                INSERT INTO NominaDetalles
                (
                    NominaId,
                    EmpleadoId,
                    Salario,
                    Deducciones,
                    Bonificaciones,
                    HorasExtras,
                    Neto
                )
                SELECT
                    @NominaId,
                    EmpleadoId,
                    SalarioBase,
                    0,
                    0,
                    0,
                    SalarioBase
                FROM Empleados
                WHERE Activo = 1;
            ";

                using (var insertDetalles = new SqlCommand(sqlInsertDetalles, connection, transaction))
                {
                    insertDetalles.Parameters.AddWithValue("@NominaId", nominaId);
                    insertDetalles.ExecuteNonQuery();
                }

                // Replaces the zero totals written above with sums of the detail rows inserted in
                // this same transaction.
                RecalcularTotales(connection, transaction, nominaId);

                transaction.Commit();

                // Runs after the commit, so only a payroll that was stored gets logged. The period
                // dates are shown as dd/MM/yyyy.
                _auditoriaService.Registrar(
                    "Nomina",
                    "Crear",
                    $"Nómina creada para el período {fechaInicio:dd/MM/yyyy} - {fechaFin:dd/MM/yyyy}.",
                    nominaId.ToString());

                return true;
            }
            catch
            {
                // Undoes the header and details together, then rethrows the original exception to
                // the caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Moves a Borrador or Pendiente payroll to Aprobada once it has detail rows and a positive
        /// recalculated net total.
        /// </summary>
        public bool AprobarNomina(long nominaId)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            using var transaction = connection.BeginTransaction();

            try
            {
                // An unknown id gives an empty string here, which fails the state check, so a
                // missing payroll throws the same message as a wrong state.
                var estado = ObtenerEstado(connection, transaction, nominaId);

                if (estado != "Borrador" && estado != "Pendiente")
                    throw new InvalidOperationException("Solo se pueden aprobar nóminas en estado Borrador o Pendiente.");

                var cantidadDetalles = EjecutarEntero(
                    connection,
                    transaction,
                    "SELECT COUNT(*) FROM NominaDetalles WHERE NominaId = @NominaId;",
                    nominaId);

                if (cantidadDetalles <= 0)
                    throw new InvalidOperationException("La nómina no tiene empleados en el detalle.");

                // Recalculates before reading TotalNeto so the zero check sees the current detail
                // values and not a stale header total.
                RecalcularTotales(connection, transaction, nominaId);

                var totalNeto = EjecutarDecimal(
                    connection,
                    transaction,
                    "SELECT TotalNeto FROM Nominas WHERE NominaId = @NominaId;",
                    nominaId);

                // For example, if every detail row has Neto 0, the sum is 0 and approval is
                // refused.
                if (totalNeto <= 0)
                    throw new InvalidOperationException("La nómina no puede aprobarse con total neto en cero.");

                const string sql = @"
                UPDATE Nominas
                SET Estado = 'Aprobada'
                WHERE NominaId = @NominaId;
            ";

                using var command = new SqlCommand(sql, connection, transaction);
                command.Parameters.AddWithValue("@NominaId", nominaId);
                command.ExecuteNonQuery();

                transaction.Commit();

                _auditoriaService.Registrar(
                    "Nomina",
                    "Aprobar",
                    "Nómina aprobada para pago.",
                    nominaId.ToString());

                return true;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Pays the whole outstanding balance as a single PagosNomina row and marks the payroll
        /// Pagada. The amount is derived here, and the caller gives only the method and reference.
        /// </summary>
        public bool PagarNomina(long nominaId, string metodoPago, string referencia)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            using var transaction = connection.BeginTransaction();

            try
            {
                var estado = ObtenerEstado(connection, transaction, nominaId);

                // Payment is accepted from Aprobada or Pago Parcial, and every other state,
                // including an unknown id, is rejected.
                if (estado != "Aprobada" && estado != "Pago Parcial")
                    throw new InvalidOperationException("Solo se pueden pagar nóminas aprobadas.");

                RecalcularTotales(connection, transaction, nominaId);

                var totalNeto = EjecutarDecimal(
                    connection,
                    transaction,
                    "SELECT TotalNeto FROM Nominas WHERE NominaId = @NominaId;",
                    nominaId);

                // Counts only non-voided payments, the same rule the list query uses for
                // TotalPagado.
                var totalPagado = EjecutarDecimal(
                    connection,
                    transaction,
                    "SELECT ISNULL(SUM(Monto), 0) FROM PagosNomina WHERE NominaId = @NominaId AND Anulado = 0;",
                    nominaId);

                // For example, TotalNeto 3500 with 1000 already paid gives a saldo of 2500, which
                // becomes Monto. A saldo of zero or less means the payroll is settled or overpaid
                // and is rejected.
                var saldo = totalNeto - totalPagado;

                if (saldo <= 0)
                    throw new InvalidOperationException("La nómina ya está pagada.");

                const string sqlPago = @"
                INSERT INTO PagosNomina
                (
                    NominaId,
                    Monto,
                    MetodoPago,
                    Referencia,
                    Fecha,
                    UsuarioId,
                    Anulado
                )
                VALUES
                (
                    @NominaId,
                    @Monto,
                    @MetodoPago,
                    @Referencia,
                    SYSDATETIME(),
                    @UsuarioId,
                    0
                );
            ";

                using (var pago = new SqlCommand(sqlPago, connection, transaction))
                {
                    pago.Parameters.AddWithValue("@NominaId", nominaId);
                    pago.Parameters.AddWithValue("@Monto", saldo);
                    // A blank method defaults to Efectivo. A blank reference, or a session user id
                    // of zero or less, is stored as NULL.
                    pago.Parameters.AddWithValue("@MetodoPago", string.IsNullOrWhiteSpace(metodoPago) ? "Efectivo" : metodoPago.Trim());
                    pago.Parameters.AddWithValue("@Referencia",
                        string.IsNullOrWhiteSpace(referencia) ? DBNull.Value : referencia.Trim());
                    pago.Parameters.AddWithValue("@UsuarioId",
                        SessionService.UsuarioId <= 0 ? DBNull.Value : SessionService.UsuarioId);
                    pago.ExecuteNonQuery();
                }

                // Sets Pagada without any further check, because the payment just inserted equals
                // the full remaining balance. FechaPago takes the server's current date without
                // the time.
                const string sqlUpdate = @"
                UPDATE Nominas
                SET Estado = 'Pagada',
                    FechaPago = CAST(GETDATE() AS date)
                WHERE NominaId = @NominaId;
            ";

                using var update = new SqlCommand(sqlUpdate, connection, transaction);
                update.Parameters.AddWithValue("@NominaId", nominaId);
                update.ExecuteNonQuery();

                transaction.Commit();

                // The amount is formatted with two decimals in the current culture.
                _auditoriaService.Registrar(
                    "Nomina",
                    "Pagar",
                    $"Nómina pagada por {saldo:N2}.",
                    nominaId.ToString());

                return true;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Voids any payroll that is not Pagada. It returns false when no row changed, which covers
        /// an id that was already voided and an id that does not exist.
        /// </summary>
        public bool AnularNomina(long nominaId)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            using var transaction = connection.BeginTransaction();

            try
            {
                var estado = ObtenerEstado(connection, transaction, nominaId);

                // Only Pagada is blocked, so Aprobada or Pago Parcial payrolls can be voided, and
                // this method leaves their PagosNomina rows unchanged.
                if (estado == "Pagada")
                    throw new InvalidOperationException("No se puede anular una nómina pagada. Primero debe reversarse por soporte administrativo.");

                // The Estado filter makes a repeated call change zero rows instead of rewriting an
                // already voided payroll.
                const string sql = @"
                UPDATE Nominas
                SET Estado = 'Anulada'
                WHERE NominaId = @NominaId
                  AND Estado <> 'Anulada';
            ";

                using var command = new SqlCommand(sql, connection, transaction);
                command.Parameters.AddWithValue("@NominaId", nominaId);

                var cantidad = command.ExecuteNonQuery();

                // The transaction is committed even when zero rows changed, but the audit entry is
                // written only when a row was actually voided.
                transaction.Commit();

                if (cantidad > 0)
                {
                    _auditoriaService.Registrar(
                        "Nomina",
                        "Anular",
                        "Nómina anulada.",
                        nominaId.ToString());
                }

                return cantidad > 0;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns the non-voided payments of one payroll, newest first. An empty list means there
        /// are none or the id does not exist.
        /// </summary>
        public List<NominaPagoModel> ObtenerPagos(long nominaId)
        {
            var lista = new List<NominaPagoModel>();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // ISNULL turns NULL text columns into empty strings so GetString never reads NULL for
            // them. The LEFT JOIN keeps payments stored with a NULL UsuarioId, and their user
            // shows as empty.
            const string sql = @"
            SELECT
                pn.PagoNominaId,
                pn.NominaId,
                pn.Monto,
                ISNULL(pn.MetodoPago, ''),
                ISNULL(pn.Referencia, ''),
                pn.Fecha,
                ISNULL(u.UsuarioLogin, '')
            FROM PagosNomina pn
            LEFT JOIN Usuarios u ON u.UsuarioId = pn.UsuarioId
            WHERE pn.NominaId = @NominaId
              AND pn.Anulado = 0
            ORDER BY pn.Fecha DESC;
        ";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@NominaId", nominaId);

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(new NominaPagoModel
                {
                    PagoNominaId = reader.GetInt64(0),
                    NominaId = reader.GetInt64(1),
                    Monto = reader.GetDecimal(2),
                    MetodoPago = reader.GetString(3),
                    Referencia = reader.GetString(4),
                    Fecha = reader.GetDateTime(5),
                    Usuario = reader.GetString(6)
                });
            }

            return lista;
        }
        /// <summary>
        /// Goes through AprobarNomina, so processing has exactly the same state rules, checks and
        /// exceptions as approval.
        /// </summary>
        public bool ProcesarNomina(long nominaId)
        {
            return AprobarNomina(nominaId);
        }
        /// <summary>
        /// Returns an empty string both when no row matches, where ExecuteScalar gives null, and
        /// when Estado is NULL, where DBNull converts to an empty string. Callers treat either as a
        /// state that is not allowed.
        /// </summary>
        private static string ObtenerEstado(
        SqlConnection connection,
        SqlTransaction transaction,
        long nominaId)
        {
            const string sql = "SELECT Estado FROM Nominas WHERE NominaId = @NominaId;";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@NominaId", nominaId);

            return command.ExecuteScalar()?.ToString() ?? "";
        }

        private static int EjecutarEntero(
            SqlConnection connection,
            SqlTransaction transaction,
            string sql,
            long? nominaId = null)
        {
            using var command = new SqlCommand(sql, connection, transaction);

            if (nominaId.HasValue)
                command.Parameters.AddWithValue("@NominaId", nominaId.Value);

            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// A missing row (null) or a NULL value both become 0, so an unknown payroll reads as a
        /// zero total, and the callers' checks on zero or less then reject it.
        /// </summary>
        private static decimal EjecutarDecimal(
            SqlConnection connection,
            SqlTransaction transaction,
            string sql,
            long nominaId)
        {
            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@NominaId", nominaId);

            var value = command.ExecuteScalar();

            return value == null || value == DBNull.Value
                ? 0
                : Convert.ToDecimal(value);
        }

        /// <summary>
        /// Overwrites the four header totals with sums of the matching NominaDetalles columns, and
        /// a payroll with no details gets all zeros. TotalNeto is the sum of the stored Neto values
        /// and is not recomputed from salary, deductions and bonuses. It must run on the caller's
        /// transaction so it sees uncommitted detail rows.
        /// </summary>
        private static void RecalcularTotales(
            SqlConnection connection,
            SqlTransaction transaction,
            long nominaId)
        {
            const string sql = @"
            UPDATE Nominas
            SET
                TotalBruto = (SELECT ISNULL(SUM(Salario),0) FROM NominaDetalles WHERE NominaId = @NominaId),
                TotalDeducciones = (SELECT ISNULL(SUM(Deducciones),0) FROM NominaDetalles WHERE NominaId = @NominaId),
                TotalBonificaciones = (SELECT ISNULL(SUM(Bonificaciones),0) FROM NominaDetalles WHERE NominaId = @NominaId),
                TotalNeto = (SELECT ISNULL(SUM(Neto),0) FROM NominaDetalles WHERE NominaId = @NominaId)
            WHERE NominaId = @NominaId;
        ";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@NominaId", nominaId);
            command.ExecuteNonQuery();
        }
    }
}
