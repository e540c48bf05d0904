/*
 * Keeps a SQL Server table of alerts in step with the state of inventory, receivables and
 * payables, fiscal sequences, payroll and license data. A review runs fixed COUNT queries. A count
 * above zero inserts an unread, active alert unless an unread, active one with the same type and
 * title exists. A count of zero or less deactivates and marks read every active alert with that
 * type and title. Each public method opens its own connection. The review methods let exceptions
 * propagate, while the others swallow them and return false or an empty list.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class NotificationService
    {
        /// <summary>
        /// Supplies the connection string for every connection this class opens.
        /// </summary>
        private readonly DatabaseService _databaseService;

        public NotificationService()
        {
            _databaseService = new DatabaseService();
        }

        /// <summary>
        /// Opens a connection and delegates to CrearAlertaSiNoExiste, so the alert is not inserted
        /// when an unread, active alert with the same type and title already exists. Any exception
        /// from connecting or from SQL yields false.
        /// </summary>
        public bool CrearAlerta(
            string tipo,
            string titulo,
            string mensaje,
            string nivel)
        {
            try
            {
                using var connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                CrearAlertaSiNoExiste(
                    connection,
                    tipo,
                    titulo,
                    mensaje,
                    nivel);

                // Also reached when the insert was skipped as a duplicate, so true does not mean a
                // row was added.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns at most 100 active alerts, read and unread. On any exception it returns whatever
        /// rows were read before the failure, possibly none.
        /// </summary>
        public List<AlertaGridModel> ObtenerAlertasActivas()
        {
            var alertas = new List<AlertaGridModel>();

            try
            {
                using var connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                // Sort buckets put unread critical alerts first, with or without the accent, then
                // unread warnings, then other unread, then read alerts, each bucket newest first.
                // For example, an unread 'Advertencia' from today sorts after an unread 'Critico'
                // from last week.
                using var command = new SqlCommand(@"
                SELECT TOP 100
                    AlertaId,
                    TipoAlerta,
                    Titulo,
                    Mensaje,
                    Nivel,
                    FechaCreacion,
                    Leida
                FROM Alertas
                WHERE Activa = 1
                ORDER BY
                    CASE
                        WHEN Leida = 0 AND Nivel IN ('Crítico', 'Critico') THEN 0
                        WHEN Leida = 0 AND Nivel = 'Advertencia' THEN 1
                        WHEN Leida = 0 THEN 2
                        ELSE 3
                    END,
                    FechaCreacion DESC;
            ", connection);

                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Ordinals follow the SELECT column order. A NULL in any string column makes
                    // GetString throw, which ends the loop in the catch.
                    alertas.Add(new AlertaGridModel
                    {
                        AlertaId = reader.GetInt64(0),
                        TipoAlerta = reader.GetString(1),
                        Titulo = reader.GetString(2),
                        Mensaje = reader.GetString(3),
                        Nivel = reader.GetString(4),
                        FechaCreacion = reader.GetDateTime(5),
                        Leida = reader.GetBoolean(6)
                    });
                }
            }
            catch
            {
                // No se rompe la ventana por fallo de alertas.
            }

            return alertas;
        }

        /// <summary>
        /// Runs all five groups on one connection, in order. The result counts every active, unread
        /// alert, not only those created now. An exception stops the later groups, and no
        /// transaction wraps the calls, so earlier inserts and updates stay.
        /// </summary>
        public int GenerarRevisionCompleta()
        {
            using var connection =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString());

            connection.Open();

            GenerarAlertasInventario(connection);
            GenerarAlertasFinancieras(connection);
            GenerarAlertasFiscales(connection);
            GenerarAlertasNomina(connection);
            GenerarAlertasLicencia(connection);

            return ObtenerConteoActivas(connection);
        }

        /// <summary>
        /// Parameterless overload that runs only the financial and fiscal checks, on its own
        /// connection.
        /// </summary>
        public void GenerarAlertasFinancieras()
        {
            using var connection =
                new SqlConnection(
                    _databaseService.ObtenerConnectionString());

            connection.Open();

            GenerarAlertasFinancieras(connection);
            GenerarAlertasFiscales(connection);
        }

        /// <summary>
        /// The exhausted check uses Existencia &lt;= 0 and the low check requires Existencia &gt;
        /// 0, so a product counts in only one. With Minimo 5, an Existencia of 0 is exhausted, 3 is
        /// low and 6 is neither.
        /// </summary>
        private static void GenerarAlertasInventario(
            SqlConnection connection)
        {
            GenerarAlertaPorConteo(
                connection,
                "Inventario agotado",
                "Productos agotados",
                "Existen productos activos con existencia en cero. Revise Inventario antes de vender.",
                "Crítico",
                @"SELECT COUNT(*)
FROM Inventario i
INNER JOIN Productos p ON p.ProductoId = i.ProductoId
WHERE p.Activo = 1
  AND i.Existencia <= 0;");

            GenerarAlertaPorConteo(
                connection,
                "Inventario bajo",
                "Productos bajo mínimo",
                "Existen productos activos con existencia igual o menor al mínimo configurado.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Inventario i
INNER JOIN Productos p ON p.ProductoId = i.ProductoId
WHERE p.Activo = 1
  AND i.Existencia > 0
  AND i.Existencia <= i.Minimo;");

            // Expired means strictly before today, and upcoming runs from today through 30 days
            // ahead, so one lot never counts in both. Lots with no expiry date are excluded from
            // both.
            GenerarAlertaPorConteo(
                connection,
                "Lotes vencidos",
                "Productos vencidos",
                "Existen lotes activos vencidos con cantidad disponible. Revise inventario por vencimiento.",
                "Crítico",
                @"SELECT COUNT(*)
FROM Lotes
WHERE Activo = 1
  AND Cantidad > 0
  AND FechaVencimiento IS NOT NULL
  AND FechaVencimiento < CAST(GETDATE() AS date);");

            GenerarAlertaPorConteo(
                connection,
                "Lotes próximos",
                "Productos próximos a vencer",
                "Existen lotes activos que vencen en los próximos 30 días.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Lotes
WHERE Activo = 1
  AND Cantidad > 0
  AND FechaVencimiento IS NOT NULL
  AND FechaVencimiento >= CAST(GETDATE() AS date)
  AND FechaVencimiento <= DATEADD(day, 30, CAST(GETDATE() AS date));");
        }

        /// <summary>
        /// Overdue means due strictly before today, and upcoming means due today through 7 days
        /// ahead. Paid or voided accounts and those with no pending amount are ignored.
        /// </summary>
        private static void GenerarAlertasFinancieras(SqlConnection connection)
        {
            GenerarAlertaPorConteo(
                connection,
                "CxC vencidas",
                "Cuentas por cobrar vencidas",
                "Existen cuentas por cobrar vencidas. Revise Finanzas para gestionar los cobros.",
                "Crítico",
                @"SELECT COUNT(*)
FROM CuentasPorCobrar
WHERE Estado NOT IN ('Pagada', 'Anulada')
  AND MontoPendiente > 0
  AND FechaVencimiento < CAST(GETDATE() AS date);");

            GenerarAlertaPorConteo(
                connection,
                "CxP vencidas",
                "Cuentas por pagar vencidas",
                "Existen cuentas por pagar vencidas. Revise Finanzas para evitar atrasos con proveedores.",
                "Crítico",
                @"SELECT COUNT(*)
FROM CuentasPorPagar
WHERE Estado NOT IN ('Pagada', 'Anulada')
  AND MontoPendiente > 0
  AND FechaVencimiento < CAST(GETDATE() AS date);");

            GenerarAlertaPorConteo(
                connection,
                "CxC próximas",
                "Cuentas por cobrar próximas a vencer",
                "Hay cuentas por cobrar que vencen en los próximos 7 días.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM CuentasPorCobrar
WHERE Estado NOT IN ('Pagada', 'Anulada')
  AND MontoPendiente > 0
  AND FechaVencimiento >= CAST(GETDATE() AS date)
  AND FechaVencimiento <= DATEADD(day, 7, CAST(GETDATE() AS date));");

            GenerarAlertaPorConteo(
                connection,
                "CxP próximas",
                "Cuentas por pagar próximas a vencer",
                "Hay cuentas por pagar que vencen en los próximos 7 días.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM CuentasPorPagar
WHERE Estado NOT IN ('Pagada', 'Anulada')
  AND MontoPendiente > 0
  AND FechaVencimiento >= CAST(GETDATE() AS date)
  AND FechaVencimiento <= DATEADD(day, 7, CAST(GETDATE() AS date));");
        }

        /// <summary>
        /// Remaining numbers are SecuenciaFinal - SecuenciaActual + 1. With Actual 95 and Final 100
        /// that gives 6, which triggers the warning. With Actual 101 the sequence is exhausted and
        /// the warning query skips it.
        /// </summary>
        private static void GenerarAlertasFiscales(SqlConnection connection)
        {
            GenerarAlertaPorConteo(
                connection,
                "NCF agotados",
                "Secuencias fiscales agotadas",
                "Existen secuencias fiscales activas sin numeración disponible. Revise los comprobantes antes de vender con NCF.",
                "Crítico",
                @"SELECT COUNT(*)
FROM Comprobantes
WHERE Activo = 1
  AND SecuenciaActual > SecuenciaFinal;");

            GenerarAlertaPorConteo(
                connection,
                "NCF próximos a agotarse",
                "Secuencias fiscales próximas a agotarse",
                "Hay secuencias fiscales con 10 o menos comprobantes disponibles.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Comprobantes
WHERE Activo = 1
  AND SecuenciaActual <= SecuenciaFinal
  AND (SecuenciaFinal - SecuenciaActual + 1) <= 10;");

            // The expiry window, today through 15 days ahead, ignores remaining numbers, so an
            // exhausted sequence can also count here.
            GenerarAlertaPorConteo(
                connection,
                "NCF vencimiento próximo",
                "Secuencias fiscales próximas a vencer",
                "Hay secuencias fiscales que vencen en los próximos 15 días.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Comprobantes
WHERE Activo = 1
  AND FechaVencimiento IS NOT NULL
  AND FechaVencimiento >= CAST(GETDATE() AS date)
  AND FechaVencimiento <= DATEADD(day, 15, CAST(GETDATE() AS date));");
        }

        /// <summary>
        /// The second check compares FechaFin with today's date, so a period ending today is not
        /// yet counted.
        /// </summary>
        private static void GenerarAlertasNomina(SqlConnection connection)
        {
            GenerarAlertaPorConteo(
                connection,
                "Nómina aprobada",
                "Nóminas aprobadas pendientes de pago",
                "Existen nóminas aprobadas que todavía no han sido pagadas.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Nominas
WHERE Estado = 'Aprobada';");

            GenerarAlertaPorConteo(
                connection,
                "Nómina vencida",
                "Nóminas vencidas sin cerrar",
                "Existen nóminas de períodos anteriores que siguen en borrador o pendientes.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Nominas
WHERE Estado IN ('Borrador', 'Pendiente')
  AND FechaFin < CAST(GETDATE() AS date);");
        }

        /// <summary>
        /// The query returns 1 when no license with Estado 'Activa' has FechaExpiracion at or after
        /// now, including when the table has no such row, and 0 otherwise. The alert fires on 1,
        /// not on a row count. These queries compare against SYSDATETIME with its time of day, not
        /// a date cast.
        /// </summary>
        private static void GenerarAlertasLicencia(SqlConnection connection)
        {
            GenerarAlertaPorConteo(
                connection,
                "Licencia vencida",
                "Licencia vencida",
                "La licencia activa de SELNOLIA Enterprise está vencida o no existe una licencia activa en SQL Server.",
                "Crítico",
                @"SELECT CASE
    WHEN EXISTS (
        SELECT 1
        FROM Licencias
        WHERE Estado = 'Activa'
          AND FechaExpiracion >= SYSDATETIME()
    ) THEN 0 ELSE 1 END;");

            // Counts active licenses expiring between now and exactly 10 days from now, time of
            // day included.
            GenerarAlertaPorConteo(
                connection,
                "Licencia próxima",
                "Licencia próxima a vencer",
                "La licencia activa de SELNOLIA Enterprise vence en 10 días o menos.",
                "Advertencia",
                @"SELECT COUNT(*)
FROM Licencias
WHERE Estado = 'Activa'
  AND FechaExpiracion >= SYSDATETIME()
  AND FechaExpiracion <= DATEADD(day, 10, SYSDATETIME());");
        }

        /// <summary>
        /// A null scalar is treated as a count of 0. Duplicates are detected by type and title
        /// only, so an existing unread alert keeps its original message and total when the count
        /// later changes.
        /// </summary>
        private static void GenerarAlertaPorConteo(
            SqlConnection connection,
            string tipo,
            string titulo,
            string mensaje,
            string nivel,
            string conteoSql)
        {
            int conteo;

            using (var command = new SqlCommand(conteoSql, connection))
            {
                conteo = Convert.ToInt32(
                    command.ExecuteScalar() ?? 0);
            }

            // A count of zero means the condition is resolved, so any active alert for it is
            // closed instead of created.
            if (conteo <= 0)
            {
                DesactivarAlertaResuelta(
                    connection,
                    tipo,
                    titulo);

                return;
            }

            // The total is appended to the message, so a count of 3 ends it with " Total: 3."
            CrearAlertaSiNoExiste(
                connection,
                tipo,
                titulo,
                $"{mensaje} Total: {conteo}.",
                nivel);
        }

        /// <summary>
        /// Only unread, active alerts block the insert. Once the user reads an alert that stays
        /// active, the next review inserts a new one for the same condition.
        /// </summary>
        private static void CrearAlertaSiNoExiste(
            SqlConnection connection,
            string tipo,
            string titulo,
            string mensaje,
            string nivel)
        {
            // Type and title are the matching key here and in DesactivarAlertaResuelta, so both
            // must pass identical strings for a condition.
            using var existeCommand = new SqlCommand(@"
SELECT COUNT(*)
FROM Alertas
WHERE TipoAlerta = @Tipo
  AND Titulo = @Titulo
  AND Activa = 1
  AND Leida = 0;", connection);

            existeCommand.Parameters.AddWithValue(
                "@Tipo",
                tipo);

            existeCommand.Parameters.AddWithValue(
                "@Titulo",
                titulo);

            var existe = Convert.ToInt32(
                existeCommand.ExecuteScalar() ?? 0);

            if (existe > 0)
            {
                return;
            }

            // FechaCreacion comes from the server clock rather than the client.
            using var command = new SqlCommand(@"
INSERT INTO Alertas
    (TipoAlerta, Titulo, Mensaje, Nivel, FechaCreacion, Leida, Activa)
VALUES
    (@Tipo, @Titulo, @Mensaje, @Nivel, SYSDATETIME(), 0, 1);", connection);

            command.Parameters.AddWithValue(
                "@Tipo",
                tipo);

            command.Parameters.AddWithValue(
                "@Titulo",
                titulo);

            command.Parameters.AddWithValue(
                "@Mensaje",
                mensaje);

            command.Parameters.AddWithValue(
                "@Nivel",
                nivel);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Closes every active alert with this type and title, read or unread, so none remain
        /// listed once the condition is gone.
        /// </summary>
        private static void DesactivarAlertaResuelta(
            SqlConnection connection,
            string tipo,
            string titulo)
        {
            using var command = new SqlCommand(@"
UPDATE Alertas
SET Activa = 0,
    Leida = 1
WHERE TipoAlerta = @Tipo
  AND Titulo = @Titulo
  AND Activa = 1;", connection);

            command.Parameters.AddWithValue(
                "@Tipo",
                tipo);

            command.Parameters.AddWithValue(
                "@Titulo",
                titulo);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Counts the same rows that CrearAlertaSiNoExiste treats as blocking, meaning active and
        /// unread.
        /// </summary>
        private static int ObtenerConteoActivas(SqlConnection connection)
        {
            using var command = new SqlCommand(@"
SELECT COUNT(*)
FROM Alertas
WHERE Activa = 1
  AND Leida = 0;", connection);

            return Convert.ToInt32(
                command.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// Leaves the alert active, so it stays in the list in the last sort bucket and no longer
        /// blocks a new alert of the same type and title. Returns true even when no row has this
        /// id.
        /// </summary>
        public bool MarcarComoLeida(long alertaId)
        {
            try
            {
                using var connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                using var command = new SqlCommand(@"
                UPDATE Alertas
                SET Leida = 1
                WHERE AlertaId = @AlertaId;
            ", connection);

                command.Parameters.AddWithValue(
                    "@AlertaId",
                    alertaId);

                command.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks read only the alerts that are still active. Inactive rows are already read from
        /// DesactivarAlertaResuelta or ResolverAlerta.
        /// </summary>
        public bool MarcarTodasComoLeidas()
        {
            try
            {
                using var connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                using var command = new SqlCommand(@"
                UPDATE Alertas
                SET Leida = 1
                WHERE Activa = 1
                  AND Leida = 0;
            ", connection);

                command.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the alert from the active list. If the condition still holds, the next review
        /// inserts a fresh alert because no active, unread row matches.
        /// </summary>
        public bool ResolverAlerta(long alertaId)
        {
            try
            {
                using var connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                using var command = new SqlCommand(@"
UPDATE Alertas
SET Leida = 1,
    Activa = 0
WHERE AlertaId = @AlertaId;", connection);

                command.Parameters.AddWithValue(
                    "@AlertaId",
                    alertaId);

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
