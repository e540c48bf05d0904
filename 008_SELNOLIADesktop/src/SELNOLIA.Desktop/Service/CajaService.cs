/*
 * Manages cash-register sessions (Caja rows) and their movements in SQL Server for the logged-in
 * user and branch. AbrirCaja inserts an open caja, RegistrarMovimiento adds movements to it,
 * CalcularTotalCaja derives the expected balance, and CerrarCajaInterna records any counted
 * difference and closes the caja. Every write runs in one transaction that starts with
 * ReturnWorkflowService.Require and locks the rows it checks. It also snapshots SessionService's
 * user, branch and generation, and throws before commit if the session changed meanwhile. Audit
 * events are persisted in the same transaction, and the video POS event is sent only after commit.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class CajaService
    {
        private readonly string _connectionString;

        /// <summary>
        /// An explicit connection string from the constructor wins; otherwise DatabaseService is
        /// asked again on every access.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                return _connectionString ?? _databaseService.ObtenerConnectionString();
            }
        }

        /// <summary>
        /// Chains to the string constructor with null, so every query falls back to
        /// DatabaseService's connection string.
        /// </summary>
        public CajaService()
            : this((string)null)
        {
        }

        private readonly DatabaseService _databaseService = new DatabaseService();

        public CajaService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns the newest open caja (highest CajaId) for the user and branch, or null when none
        /// is open. Ids of zero or less are first replaced by the lowest active user or branch id.
        /// </summary>
        public CajaModel ObtenerCajaAbierta(
            int usuarioId,
            int sucursalId)
        {
            usuarioId = NormalizarUsuarioId(usuarioId);
            sucursalId = NormalizarSucursalId(sucursalId);

            using (var connection =
                new SqlConnection(ConnectionString))
            {
                connection.Open();

                string query = @"
            SELECT TOP 1
                CajaId,
                UsuarioId,
                SucursalId,
                FechaApertura,
                FechaCierre,
                MontoInicial,
                ISNULL(MontoFinal, 0),
                Estado
            FROM Caja
            WHERE UsuarioId = @UsuarioId
              AND SucursalId = @SucursalId
              AND Estado = 'Abierta'
            ORDER BY CajaId DESC;
        ";

                using (var command =
                    new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue(
                        "@UsuarioId",
                        usuarioId);

                    command.Parameters.AddWithValue(
                        "@SucursalId",
                        sucursalId);

                    using (var reader =
                        command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;

                        return new CajaModel
                        {
                            CajaId = reader.GetInt64(0),
                            UsuarioId = reader.GetInt32(1),
                            SucursalId = reader.GetInt32(2),
                            FechaApertura = reader.GetDateTime(3),
                            FechaCierre =
                                reader.IsDBNull(4)
                                    ? null
                                    : reader.GetDateTime(4),
                            MontoInicial = reader.GetDecimal(5),
                            MontoFinal = reader.GetDecimal(6),
                            Estado = reader.GetString(7)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Opens a caja only for the session's own user and branch, and only if that pair has no
        /// open caja. Returns whether the insert affected a row. Any exception before the commit
        /// leaves the transaction uncommitted, so no caja and no audit row are kept.
        /// </summary>
        public bool AbrirCaja(
    int usuarioId,
    int sucursalId,
    decimal montoInicial)
        {
            var handover = new CashHandover(montoInicial, montoInicial);
            usuarioId = NormalizarUsuarioId(usuarioId);
            sucursalId = NormalizarSucursalId(sucursalId);
            // The session values are captured once so they can be compared again just before
            // commit.
            var actorId = SessionService.UsuarioId;
            var branchId = SessionService.SucursalId;
            var generation = SessionService.Generation;
            // Even after normalization, the ids must equal the session's. A caller passing 0
            // therefore succeeds only if the lowest active user and branch are the ones logged in.
            if (actorId <= 0 || branchId <= 0
                || usuarioId != actorId || sucursalId != branchId)
                throw new System.UnauthorizedAccessException(
                    "La apertura requiere el usuario y la sucursal actuales.");

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    ReturnWorkflowService.Require(
                        connection, transaction, "Caja", "Abrir");
                    // sp_getapplock takes an exclusive, transaction-owned lock, waiting up to 10
                    // seconds; a negative result means it was not granted and THROW aborts. The
                    // UPDLOCK,HOLDLOCK existence check then runs while two terminals opening for
                    // the same pair are serialized, so only one can insert.
                    using (var lockCmd = new SqlCommand(
                        @"DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource=@Resource, @LockMode='Exclusive',
    @LockOwner='Transaction', @LockTimeout=10000;
IF @Result<0 THROW 51000,'No se pudo bloquear la apertura de caja.',1;
IF EXISTS(SELECT 1 FROM Caja WITH(UPDLOCK,HOLDLOCK)
    WHERE UsuarioId=@Actor AND SucursalId=@Branch AND Estado='Abierta')
    THROW 51000,'Ya existe una caja abierta para este usuario y sucursal.',1;",
                        connection, transaction))
                    {
                        // The lock name is per branch and user, e.g. branch 3 and user 7 give
                        // "SELNOLIA:Caja:Abrir:3:7", so other users and branches are not blocked.
                        lockCmd.Parameters.AddWithValue(
                            "@Resource",
                            $"SELNOLIA:Caja:Abrir:{branchId}:{actorId}");
                        lockCmd.Parameters.AddWithValue(
                            "@Actor", actorId);
                        lockCmd.Parameters.AddWithValue(
                            "@Branch", branchId);
                        lockCmd.ExecuteNonQuery();
                    }

                    using (var command = new SqlCommand(@"
            INSERT INTO Caja
            (
                SucursalId,
                UsuarioId,
                FechaApertura,
                MontoInicial,
                MontoFinal,
                Estado
            )
            VALUES
            (
                @SucursalId,
                @UsuarioId,
                SYSDATETIME(),
                @MontoInicial,
                0,
                'Abierta'
            );
        ", connection, transaction))
                    {
                        command.Parameters.AddWithValue(
                            "@SucursalId", sucursalId);
                        command.Parameters.AddWithValue(
                            "@UsuarioId", usuarioId);
                        command.Parameters.AddWithValue(
                            "@MontoInicial", montoInicial);
                        bool opened = command.ExecuteNonQuery() > 0;
                        // The audit event is written inside the transaction, so it is committed or
                        // discarded together with the new caja.
                        if (opened)
                            AuditOutbox.Persist(connection,
                                new PendingAuditEvent(Guid.NewGuid(), actorId,
                                    "Caja", "Abrir",
                                    $"Caja abierta con monto inicial {montoInicial:0.00}",
                                    $"{branchId}:{actorId}",
                                    Environment.MachineName, DateTime.UtcNow), transaction);
                        // If the user logged out or switched user or branch during the insert,
                        // this throws and the uncommitted transaction is rolled back on dispose.
                        if (!SessionService.IsCurrent(generation)
                            || SessionService.UsuarioId != actorId
                            || SessionService.SucursalId != branchId)
                            throw new System.UnauthorizedAccessException(
                                "La sesion cambio durante la apertura de caja.");
                        transaction.Commit();
                        // The video POS event is sent only after commit, so it is never emitted
                        // for an opening that was rolled back.
                        if (opened)
                            new SmartVideoPosService().RegisterPosEvent(
                                "APERTURA_CAJA", "Apertura de caja",
                                montoInicial,
                                $"Caja abierta con monto inicial {montoInicial:0.00}.",
                                null);
                        return opened;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one movement to an open caja owned by the session's user and branch, and returns
        /// whether a row was inserted.
        /// </summary>
        public bool RegistrarMovimiento(
            long cajaId,
            string tipo,
            string concepto,
            decimal monto,
            string referencia = null)
        {
            // Only the four operational types are accepted, with a positive amount of at most two
            // decimals. For example, 12.50 passes, while 10.005 rounds to 10.00, differs from
            // itself and is rejected.
            if ((tipo != "Entrada" && tipo != "Salida"
                    && tipo != "Venta" && tipo != "Pago")
                || monto <= 0 || decimal.Round(monto, 2) != monto
                || string.IsNullOrWhiteSpace(concepto))
                throw new ArgumentException("Movimiento de caja no valido.");

            // A model is built only so CajaMovementAccounting can classify it. Movements it treats
            // as closing adjustments must come from CerrarCajaInterna, not from here.
            var normalized = new CajaMovimientoModel
            {
                Tipo = tipo,
                Concepto = concepto,
                Referencia = referencia ?? ""
            };
            if (CajaMovementAccounting.IsClosingAdjustment(normalized))
                throw new ArgumentException(
                    "Los ajustes de cierre solo se registran al cerrar la caja.");

            int actorId = SessionService.UsuarioId;
            int branchId = SessionService.SucursalId;
            long generation = SessionService.Generation;
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    ReturnWorkflowService.Require(
                        connection, transaction, "Caja", "Abrir");
                    // The count must be exactly 1: the caja exists, belongs to this user and
                    // branch, and is open. UPDLOCK,HOLDLOCK keeps that row locked until commit, so
                    // a concurrent close waits instead of closing under the new movement.
                    using (var validate = new SqlCommand(@"SELECT COUNT(*) FROM Caja WITH(UPDLOCK,HOLDLOCK)
WHERE CajaId=@CajaId AND UsuarioId=@Actor AND SucursalId=@Branch AND Estado='Abierta';",
                        connection, transaction))
                    {
                        validate.Parameters.AddWithValue("@CajaId", cajaId);
                        validate.Parameters.AddWithValue("@Actor", actorId);
                        validate.Parameters.AddWithValue("@Branch", branchId);
                        if (actorId <= 0 || branchId <= 0 || Convert.ToInt32(validate.ExecuteScalar()) != 1)
                            throw new System.UnauthorizedAccessException("El movimiento requiere su caja abierta en esta sucursal.");
                    }

                    using (var command = new SqlCommand(@"
            INSERT INTO MovimientosCaja
            (
                CajaId,
                TipoMovimiento,
                Monto,
                Concepto,
                Referencia,
                Fecha
            )
            VALUES
            (
                @CajaId,
                @TipoMovimiento,
                @Monto,
                @Concepto,
                @Referencia,
                SYSDATETIME()
            );
        ", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@CajaId", cajaId);
                        command.Parameters.AddWithValue("@TipoMovimiento", tipo);
                        command.Parameters.AddWithValue("@Monto", monto);
                        command.Parameters.AddWithValue("@Concepto", concepto);
                        // A blank or whitespace referencia is stored as NULL. ObtenerMovimientos
                        // reads it back as an empty string.
                        command.Parameters.AddWithValue("@Referencia",
                            !string.IsNullOrWhiteSpace(referencia)
                                ? (object)referencia
                                : System.DBNull.Value);

                        bool inserted = command.ExecuteNonQuery() > 0;
                        // The session is checked both before and after writing the audit event. A
                        // change at either point throws and rolls back both the movement and its
                        // audit row.
                        if (!SessionService.IsCurrent(generation)
                            || SessionService.UsuarioId != actorId
                            || SessionService.SucursalId != branchId)
                            throw new System.UnauthorizedAccessException(
                                "La sesion cambio durante el movimiento de caja.");
                        AuditOutbox.Persist(connection,
                            new PendingAuditEvent(Guid.NewGuid(), actorId,
                                "Caja", "Movimiento",
                                $"{tipo}: {monto:0.00}. {concepto}",
                                cajaId.ToString(), Environment.MachineName,
                                DateTime.UtcNow), transaction);
                        if (!SessionService.IsCurrent(generation)
                            || SessionService.UsuarioId != actorId
                            || SessionService.SucursalId != branchId)
                            throw new System.UnauthorizedAccessException(
                                "La sesion cambio antes de confirmar el movimiento de caja.");
                        transaction.Commit();
                        return inserted;
                    }
                }
            }
        }
        /// <summary>
        /// Returns every movement of the caja, newest first, or an empty list when there are none
        /// or the caja does not exist.
        /// </summary>
        public List<CajaMovimientoModel> ObtenerMovimientos(long cajaId)
        {
            var lista = new List<CajaMovimientoModel>();

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                string query = @"
            SELECT
                MovimientoCajaId,
                CajaId,
                TipoMovimiento,
                ISNULL(Concepto, ''),
                Monto,
                Fecha,
                ISNULL(Referencia, '')
            FROM MovimientosCaja
            WHERE CajaId = @CajaId
            ORDER BY MovimientoCajaId DESC;
        ";

                using (var command =
                    new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@CajaId", cajaId);

                    using (var reader =
                        command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            lista.Add(
                                new CajaMovimientoModel
                                {
                                    CajaMovimientoId = reader.GetInt64(0),
                                    CajaId = reader.GetInt64(1),
                                    Tipo = reader.GetString(2),
                                    Concepto = reader.GetString(3),
                                    Monto = reader.GetDecimal(4),
                                    Fecha = reader.GetDateTime(5),
                                    Referencia = reader.GetString(6)
                                });
                        }

                        return lista;
                    }
                }
            }
        }

        /// <summary>
        /// Computes the expected balance on its own connection with no transaction, so it reflects
        /// committed data at that moment.
        /// </summary>
        public decimal CalcularTotalCaja(long cajaId)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                return CalcularTotalCaja(connection, null, cajaId);
            }
        }

        /// <summary>
        /// Returns MontoInicial plus the signed sum of the caja's movements. Called with a
        /// transaction, it also sees that transaction's uncommitted rows, which CerrarCajaInterna
        /// relies on.
        /// </summary>
        private static decimal CalcularTotalCaja(SqlConnection connection,
            SqlTransaction transaction, long cajaId)
        {
            string query = @"
            SELECT
                ISNULL((
                    SELECT MontoInicial
                    FROM Caja
                    WHERE CajaId = @CajaId
                ), 0)
                +
                ISNULL((
                    SELECT SUM(
                        CASE
                            WHEN (TipoMovimiento = 'AjusteCierre' OR
 (TipoMovimiento IN ('Entrada','Salida') AND ISNULL(Concepto,'') IN ('Sobrante en cierre de caja','Faltante en cierre de caja')
  AND ISNULL(Referencia,'') LIKE 'Sistema: % | Contado: %')) THEN 0
                            WHEN TipoMovimiento IN ('Entrada', 'Venta', 'Pago') THEN Monto
                            WHEN TipoMovimiento = 'Salida' THEN -Monto
                            ELSE 0
                        END
                    )
                    FROM MovimientosCaja
                    WHERE CajaId = @CajaId
                ), 0);
        ";

            using (var command =
                new SqlCommand(query, connection, transaction))
            {
                command.Parameters.AddWithValue("@CajaId", cajaId);

                object result = command.ExecuteScalar();

                return result == null || result == DBNull.Value
                    ? 0
                    : Convert.ToDecimal(result);
            }
        }

        /// <summary>
        /// With no counted amount, the close uses the system total as counted, so no adjustment is
        /// written and MontoFinal equals the total.
        /// </summary>
        public bool CerrarCaja(long cajaId)
        {
            return CerrarCajaInterna(cajaId, null);
        }

        public bool CerrarCaja(long cajaId, decimal montoContado)
        {
            return CerrarCajaInterna(cajaId, montoContado);
        }

        /// <summary>
        /// Closes the caja and returns true when the update committed. Returns false when the caja
        /// is not open or the update matched no row, and throws for ownership, session, validation
        /// or reconciliation failures.
        /// </summary>
        private bool CerrarCajaInterna(long cajaId, decimal? counted)
        {
            // A counted amount must be non-negative with at most two decimals; null means "use the
            // system total".
            if (cajaId <= 0 || (counted.HasValue && (counted.Value < 0
                || decimal.Round(counted.Value, 2) != counted.Value)))
                throw new ArgumentException(
                    "Indique una caja y un monto contado valido con hasta dos decimales.");

            int actorId = SessionService.UsuarioId;
            int branchId = SessionService.SucursalId;
            long generation = SessionService.Generation;
            if (actorId <= 0 || branchId <= 0)
                throw new UnauthorizedAccessException(
                    "Debe iniciar sesion para cerrar su caja.");
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    ReturnWorkflowService.Require(
                        connection, transaction, "Caja", "Cerrar", "Abrir");
                    using (var own = new SqlCommand(
                        @"SELECT Estado FROM Caja WITH(UPDLOCK,HOLDLOCK)
WHERE CajaId=@CajaId AND UsuarioId=@Actor AND SucursalId=@Branch;",
                        connection, transaction))
                    {
                        own.Parameters.AddWithValue("@CajaId", cajaId);
                        own.Parameters.AddWithValue("@Actor", actorId);
                        own.Parameters.AddWithValue("@Branch", branchId);
                        // No row means the caja does not belong to this user and branch. A state
                        // other than exactly "Abierta" (ordinal, case-sensitive) returns false,
                        // and the transaction is disposed without commit.
                        object state = own.ExecuteScalar();
                        if (state == null)
                            throw new UnauthorizedAccessException(
                                "La caja no pertenece a su usuario y sucursal.");
                        if (!string.Equals(Convert.ToString(state), "Abierta",
                            StringComparison.Ordinal)) return false;
                    }

                    // The total is computed inside the transaction, after the row lock, so no
                    // movement can be added between this and the update.
                    decimal total = CalcularTotalCaja(connection, transaction, cajaId);
                    // Counts Entrada movements whose Referencia is a sale id in the same caja paid
                    // by Tarjeta or Transferencia, with concept "Venta #<id> - <method>". Any
                    // match blocks the close until reconciled.
                    using (var card = new SqlCommand(@"SELECT COUNT(*) FROM MovimientosCaja m
INNER JOIN Ventas v ON CONVERT(nvarchar(120),v.VentaId)=m.Referencia AND v.CajaId=m.CajaId
WHERE m.CajaId=@Id AND m.TipoMovimiento='Entrada' AND v.MetodoPago IN ('Tarjeta','Transferencia')
  AND m.Concepto=CONCAT('Venta #',v.VentaId,' - ',v.MetodoPago);",
                        connection, transaction))
                    {
                        card.Parameters.AddWithValue("@Id", cajaId);
                        if (Convert.ToInt32(card.ExecuteScalar()) > 0)
                            throw new InvalidOperationException(
                                "La caja contiene cobros electronicos historicos registrados como efectivo. Requiere conciliacion administrativa antes de cerrar.");
                    }
                    // Because counted is already checked to be non-negative, counted2 can be
                    // negative only when no count was given and the system total is negative.
                    decimal counted2 = counted ?? total;
                    if (counted2 < 0)
                        throw new InvalidOperationException(
                            "El saldo esperado requiere conciliacion antes del cierre automatico.");
                    // Example: total 130 and counted 125 give −5, so a "Faltante" AjusteCierre of
                    // 5 with reference "Sistema: 130.00 | Contado: 125.00" is written. Counted 140
                    // would give a "Sobrante" of 10.
                    decimal difference = counted2 - total;
                    if (difference != 0m)
                    {
                        string concept = difference > 0 ? "Sobrante en cierre de caja"
                            : "Faltante en cierre de caja";
                        using (var adjustment = new SqlCommand(
                            @"INSERT INTO MovimientosCaja
    (CajaId, TipoMovimiento, Monto, Concepto, Referencia, Fecha)
VALUES
    (@CajaId, @TipoMovimiento, @Monto, @Concepto, @Referencia, SYSDATETIME());",
                            connection, transaction))
                        {
                            adjustment.Parameters.AddWithValue("@CajaId", cajaId);
                            adjustment.Parameters.AddWithValue("@TipoMovimiento", "AjusteCierre");
                            // The amount is stored as a positive value, and the direction lives
                            // only in the concept. CalcularTotalCaja ignores the row either way.
                            adjustment.Parameters.AddWithValue("@Monto", Math.Abs(difference));
                            adjustment.Parameters.AddWithValue("@Concepto", concept);
                            adjustment.Parameters.AddWithValue("@Referencia",
                                $"Sistema: {total:0.00} | Contado: {counted2:0.00}");
                            adjustment.ExecuteNonQuery();
                        }
                    }
                    // The Estado = 'Abierta' guard makes the update affect no row if the caja is
                    // no longer open, which is handled just below as a rollback and a false
                    // result.
                    string query = @"
            UPDATE Caja
            SET
                FechaCierre = SYSDATETIME(),
                MontoFinal = @MontoFinal,
                Estado = 'Cerrada'
            WHERE CajaId = @CajaId
              AND Estado = 'Abierta';
        ";

                    using (var command =
                        new SqlCommand(query, connection, transaction))
                    {
                        command.Parameters.AddWithValue(
                            "@CajaId",
                            cajaId);

                        command.Parameters.AddWithValue(
                            "@MontoFinal",
                            counted2);

                        bool closed = command.ExecuteNonQuery() > 0;
                        if (!closed)
                        {
                            transaction.Rollback();
                            return false;
                        }
                        // A session change before or after writing the audit event throws, rolling
                        // back the adjustment, the update and the audit row together.
                        if (!SessionService.IsCurrent(generation)
                            || SessionService.UsuarioId != actorId
                            || SessionService.SucursalId != branchId)
                            throw new System.UnauthorizedAccessException(
                                "La sesion cambio mientras se cerraba la caja.");
                        AuditOutbox.Persist(connection,
                            new PendingAuditEvent(Guid.NewGuid(), actorId,
                                "Caja", "Cerrar",
                                $"Caja #{cajaId} cerrada. Sistema: {total:0.00}. Contado: {counted2:0.00}. Diferencia: {difference:0.00}.",
                                cajaId.ToString(), Environment.MachineName,
                                DateTime.UtcNow), transaction);
                        if (!SessionService.IsCurrent(generation)
                            || SessionService.UsuarioId != actorId
                            || SessionService.SucursalId != branchId)
                            throw new System.UnauthorizedAccessException(
                                "La sesion cambio antes de confirmar el cierre.");
                        transaction.Commit();
                        // The close is already committed here. Only IO, access and JSON failures
                        // from the video event are swallowed and traced by type name; any other
                        // exception still reaches the caller.
                        try
                        {
                            new SmartVideoPosService().RegisterPosEvent(
                                "CIERRE_CAJA", $"Caja #{cajaId}",
                                counted2,
                                $"Sistema: {total:0.00}. Contado: {counted2:0.00}. Diferencia: {difference:0.00}.",
                                cajaId);
                        }
                        catch (Exception ex)
                            when (ex is System.IO.IOException
                                || ex is UnauthorizedAccessException
                                || ex is System.Text.Json.JsonException)
                        {
                            System.Diagnostics.Trace.TraceWarning(
                                "SELNOLIA close video event unavailable: {0}",
                                ex.GetType().Name);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a cash count from the current system total and the counted amount without writing
        /// anything or changing the caja's state.
        /// </summary>
        public ArqueoCajaModel GenerarArqueo(long cajaId, decimal montoContado)
        {
            decimal total = CalcularTotalCaja(cajaId);

            return new ArqueoCajaModel
            {
                CajaId = cajaId,
                MontoSistema = total,
                MontoContado = montoContado
            };
        }
        /// <summary>
        /// Positive ids are returned unchanged. Zero or negative ids are replaced by the lowest
        /// UsuarioId of an active user, and a plain Exception is thrown when no active user exists.
        /// </summary>
        private int NormalizarUsuarioId(int usuarioId)
        {
            if (usuarioId > 0)
                return usuarioId;

            using (var connection =
                new SqlConnection(ConnectionString))
            {
                connection.Open();

                string query = @"
            SELECT TOP 1 UsuarioId
            FROM Usuarios
            WHERE Activo = 1
            ORDER BY UsuarioId;
        ";

                object result =
                    new SqlCommand(query, connection)
                        .ExecuteScalar();

                if (result == null || result == DBNull.Value)
                    throw new Exception(
                        "No existe un usuario activo para abrir caja.");

                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Positive ids are returned unchanged. Zero or negative ids are replaced by the lowest
        /// SucursalId of an active branch, and a plain Exception is thrown when no active branch
        /// exists.
        /// </summary>
        private int NormalizarSucursalId(int sucursalId)
        {
            if (sucursalId > 0)
                return sucursalId;

            using (var connection =
                new SqlConnection(ConnectionString))
            {
                connection.Open();

                string query = @"
            SELECT TOP 1 SucursalId
            FROM Sucursales
            WHERE Activo = 1
            ORDER BY SucursalId;
        ";

                object result =
                    new SqlCommand(query, connection)
                        .ExecuteScalar();

                if (result == null || result == DBNull.Value)
                    throw new Exception(
                        "No existe una sucursal activa para abrir caja.");

                return Convert.ToInt32(result);
            }
        }
    }
}
