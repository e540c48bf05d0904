/*
 * Returns stock and expiry alerts for one branch from a single UNION ALL query. Low or empty
 * inventory rows and lots near expiry are mapped into one alert model, told apart by TipoAlerta.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class InventarioAlertaService
{
    private readonly DatabaseService _databaseService = new();
    private readonly ConfiguracionInicialService _configuracionInicialService = new();

    public List<InventarioAlertaModel> ObtenerAlertas()
    {
        var lista = new List<InventarioAlertaModel>();

        // The branch comes from the session when it is positive. Otherwise it falls back to the
        // configured main branch.
        int sucursalId = SessionService.SucursalId > 0
            ? SessionService.SucursalId
            : _configuracionInicialService.ObtenerSucursalPrincipalId();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // The first part returns stock at or below its minimum, marked 'Agotado' when it is 0 or
        // less. The second part returns lots with quantity that are already expired or expire
        // within 30 days. A lot with no branch counts for the requested one, InventarioId becomes
        // 0 when there is no matching inventory row, and Minimo is 0. DiasParaVencer is negative
        // for past dates: a lot expired 3 days ago gives 'Vencido' and -3. Sorting TipoAlerta DESC
        // puts 'Vencimiento' rows before 'Stock' rows.
        string query = @"SELECT
    i.ProductoId AS ProductoId,
    i.InventarioId AS InventarioId,
    i.SucursalId AS SucursalId,
    CAST(NULL AS int) AS LoteId,
    p.Nombre AS Producto,
    i.Existencia AS Existencia,
    i.Minimo AS Minimo,
    CASE WHEN i.Existencia <= 0 THEN 'Agotado' ELSE 'Bajo mínimo' END AS Estado,
    'Stock' AS TipoAlerta,
    '' AS NumeroLote,
    CAST(NULL AS date) AS FechaVencimiento,
    CAST(NULL AS int) AS DiasParaVencer
FROM Inventario i
INNER JOIN Productos p ON p.ProductoId = i.ProductoId
WHERE p.Activo = 1
  AND i.SucursalId = @SucursalId
  AND (i.Existencia <= 0 OR i.Existencia <= i.Minimo)

UNION ALL

SELECT
    l.ProductoId,
    ISNULL(i.InventarioId, 0) AS InventarioId,
    ISNULL(l.SucursalId, @SucursalId) AS SucursalId,
    l.LoteId,
    p.Nombre,
    l.Cantidad,
    CAST(0 AS decimal(18,2)),
    CASE
        WHEN l.FechaVencimiento < CAST(GETDATE() AS date) THEN 'Vencido'
        ELSE 'Vence pronto'
    END,
    'Vencimiento',
    l.NumeroLote,
    l.FechaVencimiento,
    DATEDIFF(day, CAST(GETDATE() AS date), l.FechaVencimiento)
FROM Lotes l
INNER JOIN Productos p ON p.ProductoId = l.ProductoId
LEFT JOIN Inventario i ON i.ProductoId = l.ProductoId AND i.SucursalId = ISNULL(l.SucursalId, @SucursalId)
WHERE l.Activo = 1
  AND (l.SucursalId = @SucursalId OR l.SucursalId IS NULL)
  AND l.Cantidad > 0
  AND l.FechaVencimiento IS NOT NULL
  AND l.FechaVencimiento <= DATEADD(day, 30, CAST(GETDATE() AS date))

ORDER BY TipoAlerta DESC, Estado, Producto;";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@SucursalId", sucursalId);
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // The ordinals follow the SELECT list. Both halves of the UNION must keep these column
            // positions and compatible types.
            lista.Add(new InventarioAlertaModel
            {
                ProductoId = reader.GetInt32(0),
                InventarioId = reader.GetInt32(1),
                SucursalId = reader.GetInt32(2),
                LoteId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                Producto = reader.GetString(4),
                Existencia = reader.GetDecimal(5),
                Minimo = reader.GetDecimal(6),
                Estado = reader.GetString(7),
                TipoAlerta = reader.GetString(8),
                NumeroLote = reader.GetString(9),
                FechaVencimiento = reader.IsDBNull(10) ? null : reader.GetDateTime(10),
                DiasParaVencer = reader.IsDBNull(11) ? null : reader.GetInt32(11)
            });
        }

        return lista;
    }
}
