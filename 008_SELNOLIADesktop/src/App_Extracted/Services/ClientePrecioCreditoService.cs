/*
 * Reads and maintains per-client special prices, and checks a client's credit before a sale,
 * through SqlClient connections built from DatabaseService's connection string. Price lookups fall
 * back to the product's base price whenever no active, non-negative override exists. This class
 * never deletes price rows; it only switches them off or reactivates them. Credit validation
 * combines the client's policy with the sum of open receivables. The overloads taking a connection
 * and transaction let a caller run these reads inside its own unit of work, while the others open
 * their own connection.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class ClientePrecioCreditoService
{
    /// <summary>
    /// Each method opens and disposes its own connection from this service unless a connection is
    /// passed in.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Lists active products, each paired with this client's override when one exists, so every
    /// product appears rather than only priced ones. Without an override row, ClientePrecioId comes
    /// back 0, Activo false and PrecioCliente equals the base price. An override that was switched
    /// off still supplies its price, with Activo false, so callers must read Activo before trusting
    /// PrecioCliente.
    /// </summary>
    public List<ClientePrecioModel> ObtenerPreciosCliente(int clienteId, string filtro = "")
    {
        var precios = new List<ClientePrecioModel>();

        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        // TOP 300 applies after ORDER BY, so the first 300 products by name are returned. An empty
        // trimmed filter short-circuits the search; otherwise the term matches anywhere in Codigo,
        // CodigoBarra, Nombre or Descripcion, and a % or _ inside the term acts as a LIKE
        // wildcard.
        const string sql = @"SELECT TOP 300
    ISNULL(cp.ClientePrecioId, 0) AS ClientePrecioId,
    p.ProductoId,
    ISNULL(p.Codigo, '') AS Codigo,
    p.Nombre,
    p.Precio,
    ISNULL(cp.Precio, p.Precio) AS PrecioCliente,
    ISNULL(cp.Activo, 0) AS Activo
FROM Productos p
LEFT JOIN ClientePrecios cp
    ON cp.ProductoId = p.ProductoId
   AND cp.ClienteId = @ClienteId
WHERE p.Activo = 1
  AND (@Filtro = ''
       OR ISNULL(p.Codigo, '') LIKE @Buscar
       OR ISNULL(p.CodigoBarra, '') LIKE @Buscar
       OR p.Nombre LIKE @Buscar
       OR ISNULL(p.Descripcion, '') LIKE @Buscar)
ORDER BY p.Nombre;";

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@ClienteId", clienteId);
        command.Parameters.AddWithValue("@Filtro", filtro.Trim());
        // Both parameters use the trimmed filter, so '  abc ' searches for %abc%.
        command.Parameters.AddWithValue("@Buscar", "%" + filtro.Trim() + "%");

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Ordinals follow the SELECT list. ClienteId comes from the argument, because
            // unmatched products have no override row to read it from.
            precios.Add(new ClientePrecioModel
            {
                ClientePrecioId = reader.GetInt64(0),
                ClienteId = clienteId,
                ProductoId = reader.GetInt32(1),
                Codigo = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Producto = reader.GetString(3),
                PrecioBase = reader.GetDecimal(4),
                PrecioCliente = reader.GetDecimal(5),
                Activo = reader.GetBoolean(6)
            });
        }

        return precios;
    }

    public decimal ObtenerPrecioParaCliente(
        int productoId,
        int? clienteId,
        decimal precioBase)
    {
        // Sales with no client, or with an id of 0 or below, skip the database entirely: clienteId
        // null with base 100 returns 100.
        if (!clienteId.HasValue || clienteId.Value <= 0)
        {
            return precioBase;
        }

        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        return ObtenerPrecioParaCliente(
            connection,
            null,
            productoId,
            clienteId.Value,
            precioBase);
    }

    /// <summary>
    /// Uses the caller's open connection and optional transaction, so the price read joins the same
    /// unit of work, such as a sale being saved.
    /// </summary>
    public decimal ObtenerPrecioParaCliente(
        SqlConnection connection,
        SqlTransaction? transaction,
        int productoId,
        int clienteId,
        decimal precioBase)
    {
        // Only an active, non-negative override counts. A switched-off row or a missing row makes
        // ExecuteScalar return null, and the base price is returned.
        const string sql = @"SELECT TOP 1 Precio
FROM ClientePrecios
WHERE ClienteId = @ClienteId
  AND ProductoId = @ProductoId
  AND Activo = 1
  AND Precio >= 0;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@ClienteId", clienteId);
        command.Parameters.AddWithValue("@ProductoId", productoId);

        var result = command.ExecuteScalar();

        if (result == null || result == DBNull.Value)
        {
            return precioBase;
        }

        return Convert.ToDecimal(result);
    }

    /// <summary>
    /// Upserts the override for a client and product pair. An existing row, even one switched off
    /// by QuitarPrecioCliente, is overwritten and reactivated; otherwise a new active row is
    /// inserted. A price of 0 is accepted, and only negatives are rejected, before any connection
    /// opens.
    /// </summary>
    public void GuardarPrecioCliente(
        int clienteId,
        int productoId,
        decimal precio)
    {
        if (clienteId <= 0)
        {
            throw new ArgumentException("Debe seleccionar un cliente.");
        }

        if (productoId <= 0)
        {
            throw new ArgumentException("Debe seleccionar un producto.");
        }

        if (precio < 0)
        {
            throw new ArgumentException("El precio especial no puede ser negativo.");
        }

        // ActualizadoEn is stamped only on the update branch; the insert does not list that
        // column.
        const string sql = @"MERGE ClientePrecios AS target
USING (SELECT @ClienteId AS ClienteId, @ProductoId AS ProductoId) AS source
   ON target.ClienteId = source.ClienteId
  AND target.ProductoId = source.ProductoId
WHEN MATCHED THEN
    UPDATE SET Precio = @Precio,
               Activo = 1,
               ActualizadoEn = SYSDATETIME()
WHEN NOT MATCHED THEN
    INSERT (ClienteId, ProductoId, Precio, Activo)
    VALUES (@ClienteId, @ProductoId, @Precio, 1);";

        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@ClienteId", clienteId);
        command.Parameters.AddWithValue("@ProductoId", productoId);
        command.Parameters.AddWithValue("@Precio", precio);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Soft-removes an override by switching it off. ObtenerPrecioParaCliente then falls back to
    /// the base price, while the row stays for GuardarPrecioCliente to reactivate. A pair with no
    /// row makes this a silent no-op, and the ids are not validated.
    /// </summary>
    public void QuitarPrecioCliente(int clienteId, int productoId)
    {
        const string sql = @"UPDATE ClientePrecios
SET Activo = 0,
    ActualizadoEn = SYSDATETIME()
WHERE ClienteId = @ClienteId
  AND ProductoId = @ProductoId;";

        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@ClienteId", clienteId);
        command.Parameters.AddWithValue("@ProductoId", productoId);

        command.ExecuteNonQuery();
    }

    public ClienteCreditPolicy ObtenerPoliticaCredito(int clienteId)
    {
        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        return ObtenerPoliticaCredito(connection, null, clienteId);
    }

    /// <summary>
    /// A missing or inactive client throws instead of returning a default policy, so
    /// ValidarCreditoDisponible rejects such clients before any amount is checked.
    /// </summary>
    public ClienteCreditPolicy ObtenerPoliticaCredito(
        SqlConnection connection,
        SqlTransaction? transaction,
        int clienteId)
    {
        // NULLIF turns a stored 0 into NULL, so both 0 and NULL days become 30. A NULL limit reads
        // as 0, which ValidarCreditoDisponible treats as no cap.
        const string sql = @"SELECT
    ISNULL(CreditoActivo, 0),
    ISNULL(LimiteCredito, 0),
    ISNULL(NULLIF(DiasCredito, 0), 30),
    Nombre
FROM Clientes
WHERE ClienteId = @ClienteId
  AND Activo = 1;";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@ClienteId", clienteId);

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            throw new InvalidOperationException(
                "El cliente seleccionado no existe o está inactivo.");
        }

        return new ClienteCreditPolicy
        {
            ClienteId = clienteId,
            CreditoActivo = reader.GetBoolean(0),
            LimiteCredito = reader.GetDecimal(1),
            DiasCredito = reader.GetInt32(2),
            Cliente = reader.GetString(3)
        };
    }

    /// <summary>
    /// Wraps both reads in one transaction. If validation throws, Commit is skipped and disposing
    /// the transaction rolls it back.
    /// </summary>
    public void ValidarCreditoDisponible(
        int clienteId,
        decimal totalNuevaVenta)
    {
        using var connection = new SqlConnection(
            _databaseService.ObtenerConnectionString());

        connection.Open();

        using var transaction = connection.BeginTransaction();

        ValidarCreditoDisponible(
            connection,
            transaction,
            clienteId,
            totalNuevaVenta);

        transaction.Commit();
    }

    /// <summary>
    /// The checks run in order: no active credit throws, a limit of 0 or less means no cap and
    /// returns, and otherwise the sale must fit within the limit minus the open balance. Example: a
    /// limit of 10000 with 7500 pending leaves 2500. A 2500 sale passes because the test is
    /// strictly greater than, while a 3000 sale throws with all three amounts formatted.
    /// </summary>
    public void ValidarCreditoDisponible(
        SqlConnection connection,
        SqlTransaction transaction,
        int clienteId,
        decimal totalNuevaVenta)
    {
        var politica = ObtenerPoliticaCredito(
            connection,
            transaction,
            clienteId);

        if (!politica.CreditoActivo)
        {
            throw new InvalidOperationException(
                "El cliente '" + politica.Cliente + "' no tiene crédito activo.");
        }

        if (politica.LimiteCredito <= 0)
        {
            return;
        }

        decimal pendiente = ObtenerPendienteCredito(
            connection,
            transaction,
            clienteId);

        decimal disponible = politica.LimiteCredito - pendiente;

        if (totalNuevaVenta > disponible)
        {
            throw new InvalidOperationException(
                $"Crédito insuficiente para '{politica.Cliente}'. " +
                $"Límite {FormatoMoneda(politica.LimiteCredito)}, pendiente {FormatoMoneda(pendiente)}, disponible {FormatoMoneda(disponible)}.");
        }
    }

    /// <summary>
    /// Formats through RegionalProfileService.FormatearMoneda, building a new instance on each
    /// call.
    /// </summary>
    private static string FormatoMoneda(decimal valor)
        => new RegionalProfileService().FormatearMoneda(valor);

    /// <summary>
    /// Sums MontoPendiente over receivables not marked Pagada or Anulada; with no such rows, ISNULL
    /// yields 0. Rows whose Estado is NULL are also left out, because NOT IN against NULL is never
    /// true in SQL.
    /// </summary>
    private static decimal ObtenerPendienteCredito(
        SqlConnection connection,
        SqlTransaction transaction,
        int clienteId)
    {
        const string sql = @"SELECT ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorCobrar
WHERE ClienteId = @ClienteId
  AND Estado NOT IN ('Pagada', 'Anulada');";

        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@ClienteId", clienteId);

        return Convert.ToDecimal(command.ExecuteScalar());
    }
}

/// <summary>
/// Filled by ObtenerPoliticaCredito. DiasCredito defaults to 30, matching the SQL fallback.
/// </summary>
public class ClienteCreditPolicy
{
    public int ClienteId { get; set; }

    public string Cliente { get; set; } = "";

    public bool CreditoActivo { get; set; }

    public decimal LimiteCredito { get; set; }

    public int DiasCredito { get; set; } = 30;
}
