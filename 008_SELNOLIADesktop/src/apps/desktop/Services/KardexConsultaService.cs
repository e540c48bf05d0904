/*
 * Reads one page of inventory movement rows, highest KardexId first, filtered by a single search
 * text. The text is matched against product name, product codes, movement type, reference or
 * product id. Database errors are not caught and reach the caller.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class KardexConsultaService
{
    private readonly DatabaseService _databaseService = new();

    public List<KardexModel> ObtenerKardex(string filtro = "", int pagina = 1, int tamanoPagina = 500)
    {
        var lista = new List<KardexModel>();

        // Page numbers below 1 become 1, and page size is forced into the range 50–1000. For
        // example, page 3 with size 20 becomes size 50 and offset 100.
        pagina = Math.Max(1, pagina);
        tamanoPagina = Math.Clamp(tamanoPagina, 50, 1000);
        var offset = (pagina - 1) * tamanoPagina;

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        const string sql = @"
            SELECT
                k.KardexId,
                k.ProductoId,
                k.TipoMovimiento,
                ISNULL(k.Referencia, ''),
                k.Entrada,
                k.Salida,
                k.ExistenciaAnterior,
                k.ExistenciaNueva,
                k.UsuarioId,
                k.Fecha
            FROM Kardex k
            INNER JOIN Productos p ON p.ProductoId = k.ProductoId
            WHERE p.Nombre LIKE @Filtro
               OR p.Codigo LIKE @Filtro
               OR ISNULL(p.CodigoBarra, '') LIKE @Filtro
               OR k.TipoMovimiento LIKE @Filtro
               OR ISNULL(k.Referencia, '') LIKE @Filtro
               OR CAST(k.ProductoId AS VARCHAR(30)) LIKE @Filtro
            ORDER BY k.KardexId DESC
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
        ";

        using var command = new SqlCommand(sql, connection);
        // The filter is wrapped in %, so the text can match anywhere in a column, and an empty
        // filter matches every row. Any % or _ the user types also acts as a LIKE wildcard.
        command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");
        command.Parameters.AddWithValue("@Offset", offset);
        command.Parameters.AddWithValue("@PageSize", tamanoPagina);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // GetString on Referencia cannot meet DBNull because the query maps NULL to an empty
            // string. The other columns are read with no null checks.
            lista.Add(new KardexModel
            {
                KardexId = reader.GetInt64(0),
                ProductoId = reader.GetInt32(1),
                TipoMovimiento = reader.GetString(2),
                Referencia = reader.GetString(3),
                Entrada = reader.GetDecimal(4),
                Salida = reader.GetDecimal(5),
                ExistenciaAnterior = reader.GetDecimal(6),
                ExistenciaNueva = reader.GetDecimal(7),
                UsuarioId = reader.GetInt32(8),
                Fecha = reader.GetDateTime(9)
            });
        }

        return lista;
    }
}
