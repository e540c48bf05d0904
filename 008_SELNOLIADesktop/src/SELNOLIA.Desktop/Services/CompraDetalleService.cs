/*
 * Lists the line items of one purchase in CompraDetalleId order, with each line's product name
 * taken from Productos.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class CompraDetalleService
    {
        private readonly DatabaseService _databaseService = new DatabaseService();

        public List<CompraDetalleModel> ObtenerDetalles(long compraId)
        {
            var detalles = new List<CompraDetalleModel>();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // The inner join leaves out any line whose ProductoId has no Productos row. An unknown
            // CompraId, or a purchase with no lines, yields an empty list.
            const string query = @"
            SELECT
                cd.CompraDetalleId,
                cd.CompraId,
                cd.ProductoId,
                p.Nombre,
                cd.Cantidad,
                cd.Costo,
                cd.Impuesto,
                cd.TotalLinea
            FROM CompraDetalles cd
            INNER JOIN Productos p ON p.ProductoId = cd.ProductoId
            WHERE cd.CompraId = @CompraId
            ORDER BY cd.CompraDetalleId;
        ";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@CompraId", compraId);

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Ordinals follow the SELECT order: GetInt64 for the detail and purchase ids,
                // GetInt32 for ProductoId, and decimals for the amounts.
                detalles.Add(new CompraDetalleModel
                {
                    CompraDetalleId = reader.GetInt64(0),
                    CompraId = reader.GetInt64(1),
                    ProductoId = reader.GetInt32(2),
                    Producto = reader.GetString(3),
                    Cantidad = reader.GetDecimal(4),
                    Costo = reader.GetDecimal(5),
                    Impuesto = reader.GetDecimal(6),
                    TotalLinea = reader.GetDecimal(7)
                });
            }

            return detalles;
        }
    }
}
