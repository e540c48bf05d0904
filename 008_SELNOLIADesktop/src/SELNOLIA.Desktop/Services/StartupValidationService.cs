/*
 * Runs startup checks against the configured SQL Server database and returns each result as a
 * StartupCheck with a name, a pass flag and a detail text. Verificaciones opens one connection and
 * records that it succeeded. Over that same connection it then checks required tables and columns,
 * three tables that must hold rows, and a series of business-rule queries, one after another. An
 * exception at any step stops the remaining checks and appends a failing "SQL Server" entry.
 * SistemaListo reduces the list to a single flag. The fiscal-sequence and inventory-lot checks
 * pass even when their detail text is a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class StartupValidationService
    {
        /// <summary>
        /// Supplies the connection string. Each service instance creates its own DatabaseService.
        /// </summary>
        private readonly DatabaseService _databaseService = new();

        /// <summary>
        /// Each name is matched by exact name in sys.tables with no schema filter, so a table of
        /// that name in any schema passes.
        /// </summary>
        private static readonly string[] TablasRequeridas =
        [
            "Usuarios", "Roles", "UsuarioRoles", "Permisos", "RolPermisos",
            "Empresas", "Sucursales", "Licencias", "HistorialLicencias", "IncidentesSistema",
            "LogsSistema", "BackupHistorial",
            "Caja", "MovimientosCaja", "MetodosPago", "Pagos",
            "CuentasPorCobrar", "CuentasPorPagar", "AbonosCuentasPorCobrar", "PagosCuentasPorPagar",
            "Nominas", "NominaDetalles", "PagosNomina",
            "VentaDetalleLotes",
            "Comprobantes", "SecuenciasFiscales"
        ];

        /// <summary>
        /// Each pair is checked through COL_LENGTH with a dbo. prefix, so the column must exist on
        /// the dbo table.
        /// </summary>
        private static readonly (string Tabla, string Columna)[] ColumnasRequeridas =
        [
            ("Ventas", "TipoVenta"),
            ("Ventas", "MetodoPago"),
            ("Ventas", "CajaId"),
            ("Ventas", "NumeroComprobante"),
            ("Compras", "TipoCompra"),
            ("Compras", "MetodoPago"),
            ("Compras", "FechaVencimientoCredito"),
            ("LogsSistema", "DetalleTecnico"),
            ("BackupHistorial", "Observacion"),
            ("PagosNomina", "Anulado")
        ];

        /// <summary>
        /// Calls Verificaciones again, so every call opens a new connection and reruns every query.
        /// When the connection fails, the list holds a failing entry, so the result is false.
        /// </summary>
        public bool SistemaListo()
        {
            return Verificaciones().All(x => x.Correcto);
        }

        public List<StartupCheck> Verificaciones()
        {
            var checks = new List<StartupCheck>();

            try
            {
                // If the connection string cannot be obtained, that failure is also caught below
                // and reported as the failing SQL Server entry.
                var connectionString = _databaseService.ObtenerConnectionString();

                using var connection = new SqlConnection(connectionString);
                // If Open throws, the list ends up with just the single failing SQL Server entry.
                connection.Open();
                checks.Add(new StartupCheck("SQL Server", true, "Conexión disponible."));

                foreach (string tabla in TablasRequeridas)
                    checks.Add(VerificarTabla(connection, tabla));

                foreach ((string tabla, string columna) in ColumnasRequeridas)
                    checks.Add(VerificarColumna(connection, tabla, columna));

                // Each of these passes when the table holds at least one row. A missing table
                // raises a SQL error here, which ends the run in the catch block.
                checks.Add(VerificarRegistro(connection, "Empresas", "Empresa"));
                checks.Add(VerificarRegistro(connection, "Sucursales", "Sucursal"));
                checks.Add(VerificarRegistro(connection, "Usuarios", "Usuario"));

                // These queries name their tables directly, so a missing table such as MetodosPago
                // throws and skips every later check, even though its own table check was already
                // recorded as failed.
                checks.Add(VerificarMetodosPago(connection));
                checks.Add(VerificarPermisosAdministrador(connection));
                checks.Add(VerificarLotesInventario(connection));
                checks.Add(VerificarSecuenciasFiscales(connection));
                checks.Add(VerificarNominaOperativa(connection));
            }
            catch (Exception ex)
            {
                // The message of the first exception becomes the detail. Checks added before the
                // failure stay in the list.
                checks.Add(new StartupCheck("SQL Server", false, ex.Message));
            }

            return checks;
        }

        private static StartupCheck VerificarTabla(SqlConnection connection, string tabla)
        {
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name = @Tabla;", connection);
            cmd.Parameters.AddWithValue("@Tabla", tabla);
            // COUNT returns 0 when no table of that name exists, so any value above 0 means it
            // exists.
            bool existe = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            return new StartupCheck($"Tabla {tabla}", existe, existe ? "Disponible." : "No existe en la base configurada.");
        }

        private static StartupCheck VerificarColumna(SqlConnection connection, string tabla, string columna)
        {
            // COL_LENGTH yields NULL when either the table or the column is missing, which
            // ExecuteScalar returns as DBNull. For example, ("Ventas", "CajaId") runs
            // COL_LENGTH('dbo.Ventas', 'CajaId').
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@Tabla, @Columna);", connection);
            cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@Columna", columna);
            object? resultado = cmd.ExecuteScalar();
            bool existe = resultado != null && resultado != DBNull.Value;
            return new StartupCheck($"Columna {tabla}.{columna}", existe, existe ? "Disponible." : "No existe en la base configurada.");
        }

        private static StartupCheck VerificarRegistro(SqlConnection connection, string tabla, string nombre)
        {
            // The table name is wrapped in brackets inside the SQL text. The three callers pass
            // only the literal names shown in Verificaciones.
            using var cmd = new SqlCommand($"SELECT COUNT(*) FROM [{tabla}];", connection);
            bool tieneRegistros = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            return new StartupCheck(nombre, tieneRegistros, tieneRegistros ? "Configurado." : $"No hay registros en {tabla}.");
        }

        private static StartupCheck VerificarMetodosPago(SqlConnection connection)
        {
            const string sql = """
SELECT COUNT(*)
FROM MetodosPago
WHERE Activo = 1
  AND Nombre IN ('Efectivo', 'Tarjeta', 'Transferencia', 'Mixto');
""";

            using var cmd = new SqlCommand(sql, connection);
            int cantidad = Convert.ToInt32(cmd.ExecuteScalar());
            // The count is of matching active rows, so exactly 4 is required. With one method
            // missing the count is 3, and with an extra active duplicate it is 5; either one
            // fails.
            bool ok = cantidad == 4;
            return new StartupCheck(
                "Métodos de pago base",
                ok,
                ok
                    ? "Efectivo, tarjeta, transferencia y mixto disponibles."
                    : "Faltan métodos de pago base para Caja/Ventas/Compras.");
        }

        private static StartupCheck VerificarPermisosAdministrador(SqlConnection connection)
        {
            // Counts one row per active permission linked to an active role named Administrador.
            // An inactive permission or an inactive role contributes nothing.
            const string sql = """
SELECT COUNT(*)
FROM Roles r
INNER JOIN RolPermisos rp ON rp.RolId = r.RolId
INNER JOIN Permisos p ON p.PermisoId = rp.PermisoId
WHERE r.Nombre = 'Administrador'
  AND r.Activo = 1
  AND p.Activo = 1;
""";

            using var cmd = new SqlCommand(sql, connection);
            int cantidad = Convert.ToInt32(cmd.ExecuteScalar());
            return new StartupCheck(
                "Permisos Administrador",
                cantidad > 0,
                cantidad > 0
                    ? $"{cantidad} permisos activos asignados al rol Administrador."
                    : "El rol Administrador no tiene permisos asignados.");
        }

        private static StartupCheck VerificarSecuenciasFiscales(SqlConnection connection)
        {
            // A sequence counts when it is active and not exhausted (SecuenciaActual <=
            // SecuenciaFinal). Its expiry must also be today or later on the server's date, and a
            // NULL expiry counts as no expiry.
            const string sql = """
SELECT COUNT(*)
FROM Comprobantes
WHERE Activo = 1
  AND SecuenciaActual <= SecuenciaFinal
  AND (FechaVencimiento IS NULL OR FechaVencimiento >= CAST(GETDATE() AS date));
""";

            using var cmd = new SqlCommand(sql, connection);
            int cantidad = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            // Correcto is always true, so a lack of sequences changes only the detail and never
            // blocks SistemaListo.
            return new StartupCheck(
                "Secuencias fiscales",
                true,
                cantidad > 0
                    ? $"{cantidad} secuencia(s) fiscal(es) activa(s) disponible(s)."
                    : "Advertencia: no hay secuencias fiscales activas disponibles. El sistema puede abrir, pero no podrá asignar NCF hasta crear o activar una secuencia.");
        }

        private static StartupCheck VerificarNominaOperativa(SqlConnection connection)
        {
            // The query returns -1 when any of the four payroll tables is missing under dbo.
            // Otherwise it returns the number of active employees.
            const string sql = """
IF OBJECT_ID('dbo.Empleados', 'U') IS NULL
   OR OBJECT_ID('dbo.Nominas', 'U') IS NULL
   OR OBJECT_ID('dbo.NominaDetalles', 'U') IS NULL
   OR OBJECT_ID('dbo.PagosNomina', 'U') IS NULL
BEGIN
    SELECT CAST(-1 AS int);
    RETURN;
END;

SELECT COUNT(*)
FROM Empleados
WHERE Activo = 1;
""";

            using var cmd = new SqlCommand(sql, connection);
            int resultado = Convert.ToInt32(cmd.ExecuteScalar());
            return new StartupCheck(
                "Nómina operativa",
                resultado >= 0,
                resultado > 0
                    ? $"Tablas de nómina listas. Empleados activos: {resultado}."
                    : "Tablas de nómina listas. No hay empleados activos para generar nómina.");
        }

        private static StartupCheck VerificarLotesInventario(SqlConnection connection)
        {
            // The query returns 0 when Inventario, Productos or Lotes is missing, which reads as
            // synchronized. Otherwise it looks at each positive stock row whose product tracks
            // lots or expiry and sums quantities from lots in the same branch or with no branch. A
            // lot counts only if it is active, positive and not expired, and for expiry-tracked
            // products it must also have a date. A stock row with no matching lot sums to 0
            // through ISNULL. For example, Existencia 10 with a valid lot of 6 and an expired lot
            // of 5 gives LotesVigentes 6, so that row is counted.
            const string sql = """
IF OBJECT_ID('dbo.Inventario', 'U') IS NULL
   OR OBJECT_ID('dbo.Productos', 'U') IS NULL
   OR OBJECT_ID('dbo.Lotes', 'U') IS NULL
BEGIN
    SELECT CAST(0 AS int);
    RETURN;
END;

;WITH InventarioConLotes AS
(
    SELECT
        i.ProductoId,
        i.SucursalId,
        i.Existencia,
        ISNULL(SUM(CASE
            WHEN l.Activo = 1
             AND l.Cantidad > 0
             AND (p.ManejaVencimiento = 0 OR l.FechaVencimiento IS NOT NULL)
             AND (l.FechaVencimiento IS NULL OR l.FechaVencimiento >= CAST(GETDATE() AS date))
            THEN l.Cantidad
            ELSE 0
        END), 0) AS LotesVigentes
    FROM Inventario i
    INNER JOIN Productos p
        ON p.ProductoId = i.ProductoId
       AND (p.ManejaLote = 1 OR p.ManejaVencimiento = 1)
    LEFT JOIN Lotes l
        ON l.ProductoId = i.ProductoId
       AND (l.SucursalId = i.SucursalId OR l.SucursalId IS NULL)
    WHERE i.Existencia > 0
    GROUP BY i.ProductoId, i.SucursalId, i.Existencia
)
SELECT COUNT(*)
FROM InventarioConLotes
WHERE Existencia > LotesVigentes;
""";

            using var cmd = new SqlCommand(sql, connection);
            int cantidad = Convert.ToInt32(cmd.ExecuteScalar());
            return new StartupCheck(
                "Inventario/Lotes",
                true,
                cantidad == 0
                    ? "Existencias y lotes vigentes sincronizados para productos con lote."
                    : $"Advertencia: hay {cantidad} producto(s) con existencia mayor que sus lotes vigentes. El sistema puede abrir; esos productos serán bloqueados en Caja hasta corregir lotes, cuarentena, merma o devolución.");
        }
    }

    /// <summary>
    /// One check result: Correcto drives SistemaListo, and Detalle holds either the status text or
    /// the exception message.
    /// </summary>
    public sealed record StartupCheck(
        string Nombre,
        bool Correcto,
        string Detalle);
}
