/*
 * Loads cash-register sessions from the Caja table, each with its user and branch names and its
 * totals of money in and money out, leaving out closing adjustments through the shared SQL
 * fragment in CajaMovementAccounting. Both queries open their own connection, built from the
 * injected string or, when that is null, from DatabaseService. Both map the same twelve columns by
 * position, so the SELECT order and the reader indexes must change together.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class CajaHistorialService
    {
        /// <summary>
        /// May be null, in which case every query asks DatabaseService for the connection string
        /// instead.
        /// </summary>
        private readonly string _connectionString;
        private readonly DatabaseService _databaseService = new DatabaseService();
        /// <summary>
        /// Chains to the other constructor with null, so queries use the DatabaseService connection
        /// string.
        /// </summary>
        public CajaHistorialService() : this(null)
        {
        }

        public CajaHistorialService(string? connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns every session, newest first by CajaId. GROUP BY folds the joined movements into
        /// one row per session. For example, movements Venta 100, Pago 50, Salida 30 and
        /// AjusteCierre 5 give Entradas 150 and Salidas 30, because the adjustment is filtered out.
        /// </summary>
        public List<CajaHistorialModel> ObtenerHistorial()
        {
            var lista = new List<CajaHistorialModel>();

            using var conn = new SqlConnection(_connectionString ?? _databaseService.ObtenerConnectionString());
            conn.Open();

            // A session with no movements gets NULL columns from the LEFT JOIN, so the CASE yields
            // 0 and the sums are 0. Missing user or branch names become text such as "Usuario #7",
            // so GetString never reads NULL. MontoFinal is reported as 0 while it is still NULL.
            string sql = @"
            SELECT
                c.CajaId,
                c.UsuarioId,
                ISNULL(u.Nombre, CONCAT('Usuario #', c.UsuarioId)) AS Usuario,
                c.SucursalId,
                ISNULL(s.Nombre, CONCAT('Sucursal #', c.SucursalId)) AS Sucursal,
                c.FechaApertura,
                c.FechaCierre,
                c.MontoInicial,
                ISNULL(SUM(CASE WHEN cm.TipoMovimiento IN ('Entrada','Venta','Pago') AND NOT " + CajaMovementAccounting.AdjustmentSql + @" THEN cm.Monto ELSE 0 END), 0) AS Entradas,
                ISNULL(SUM(CASE WHEN cm.TipoMovimiento = 'Salida' AND NOT " + CajaMovementAccounting.AdjustmentSql + @" THEN cm.Monto ELSE 0 END), 0) AS Salidas,
                ISNULL(c.MontoFinal,0),
                c.Estado
            FROM Caja c
            LEFT JOIN MovimientosCaja cm ON cm.CajaId = c.CajaId
            LEFT JOIN Usuarios u ON u.UsuarioId = c.UsuarioId
            LEFT JOIN Sucursales s ON s.SucursalId = c.SucursalId
            GROUP BY
                c.CajaId,
                c.UsuarioId,
                u.Nombre,
                c.SucursalId,
                s.Nombre,
                c.FechaApertura,
                c.FechaCierre,
                c.MontoInicial,
                c.MontoFinal,
                c.Estado
            ORDER BY c.CajaId DESC;
        ";

            using var cmd = new SqlCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Only FechaCierre is checked for NULL, since the query already replaces NULL in
                // every other column it can produce.
                lista.Add(new CajaHistorialModel
                {
                    CajaId = reader.GetInt64(0),
                    UsuarioId = reader.GetInt32(1),
                    Usuario = reader.GetString(2),
                    SucursalId = reader.GetInt32(3),
                    Sucursal = reader.GetString(4),
                    FechaApertura = reader.GetDateTime(5),
                    FechaCierre = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                    MontoInicial = reader.GetDecimal(7),
                    Entradas = reader.GetDecimal(8),
                    Salidas = reader.GetDecimal(9),
                    MontoFinal = reader.GetDecimal(10),
                    Estado = reader.GetString(11)
                });
            }
            return lista;
        }

        /// <summary>
        /// Uses the same columns and filters as ObtenerHistorial, restricted to one CajaId.
        /// Grouping by CajaId under that filter yields at most one row.
        /// </summary>
        public CajaHistorialModel? ObtenerCajaPorId(long cajaId)
        {
            using var conn = new SqlConnection(_connectionString ?? _databaseService.ObtenerConnectionString());
            conn.Open();

            string sql = @"
            SELECT
                c.CajaId,
                c.UsuarioId,
                ISNULL(u.Nombre, CONCAT('Usuario #', c.UsuarioId)) AS Usuario,
                c.SucursalId,
                ISNULL(s.Nombre, CONCAT('Sucursal #', c.SucursalId)) AS Sucursal,
                c.FechaApertura,
                c.FechaCierre,
                c.MontoInicial,
                ISNULL(SUM(CASE WHEN cm.TipoMovimiento IN ('Entrada','Venta','Pago') AND NOT " + CajaMovementAccounting.AdjustmentSql + @" THEN cm.Monto ELSE 0 END), 0) AS Entradas,
                ISNULL(SUM(CASE WHEN cm.TipoMovimiento = 'Salida' AND NOT " + CajaMovementAccounting.AdjustmentSql + @" THEN cm.Monto ELSE 0 END), 0) AS Salidas,
                ISNULL(c.MontoFinal,0),
                c.Estado
            FROM Caja c
            LEFT JOIN MovimientosCaja cm ON cm.CajaId = c.CajaId
            LEFT JOIN Usuarios u ON u.UsuarioId = c.UsuarioId
            LEFT JOIN Sucursales s ON s.SucursalId = c.SucursalId
            WHERE c.CajaId = @CajaId
            GROUP BY
                c.CajaId,
                c.UsuarioId,
                u.Nombre,
                c.SucursalId,
                s.Nombre,
                c.FechaApertura,
                c.FechaCierre,
                c.MontoInicial,
                c.MontoFinal,
                c.Estado;
        ";

            using var cmd = new SqlCommand(sql, conn);
            // The id is sent as a parameter rather than concatenated into the SQL text.
            cmd.Parameters.AddWithValue("@CajaId", cajaId);

            using var reader = cmd.ExecuteReader();
            // An unknown id produces no row and returns null instead of throwing.
            if (!reader.Read()) return null;

            return new CajaHistorialModel
            {
                CajaId = reader.GetInt64(0),
                UsuarioId = reader.GetInt32(1),
                Usuario = reader.GetString(2),
                SucursalId = reader.GetInt32(3),
                Sucursal = reader.GetString(4),
                FechaApertura = reader.GetDateTime(5),
                FechaCierre = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                MontoInicial = reader.GetDecimal(7),
                Entradas = reader.GetDecimal(8),
                Salidas = reader.GetDecimal(9),
                MontoFinal = reader.GetDecimal(10),
                Estado = reader.GetString(11)
            };
        }
    }
}
