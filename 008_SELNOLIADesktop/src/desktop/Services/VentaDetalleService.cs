/*
 * Loads the line items of one sale, each joined to its product's name, in ascending detail-id
 * order. Totals are read exactly as stored and are not recalculated.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class VentaDetalleService
    {
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// Returns an empty list when the sale has no lines or the id does not exist. The INNER
        /// JOIN also leaves out any line whose ProductoId has no row in Productos.
        /// </summary>
        public List<VentaDetalleModel> ObtenerDetalles(long ventaId)
        {
            var lista = new List<VentaDetalleModel>();

            using (var connection = new SqlConnection(_databaseService.ObtenerConnectionString()))
            {
                connection.Open();

                const string sql = @"
            SELECT
                vd.VentaDetalleId,
                vd.VentaId,
                vd.ProductoId,
                p.Nombre,
                vd.Cantidad,
                vd.Precio,
                vd.Descuento,
                vd.Impuesto,
                vd.TotalLinea
            FROM VentaDetalles vd
            INNER JOIN Productos p
                ON p.ProductoId = vd.ProductoId
            WHERE vd.VentaId = @VentaId
            ORDER BY vd.VentaDetalleId;
        ";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@VentaId", ventaId);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Ordinals follow the SELECT order. Quantity is read as decimal like
                            // the money columns, so fractional quantities come through, and none
                            // of the columns is null-checked.
                            lista.Add(new VentaDetalleModel
                            {
                                VentaDetalleId = reader.GetInt64(0),
                                VentaId = reader.GetInt64(1),
                                ProductoId = reader.GetInt32(2),
                                Producto = reader.GetString(3),
                                Cantidad = reader.GetDecimal(4),
                                Precio = reader.GetDecimal(5),
                                Descuento = reader.GetDecimal(6),
                                Impuesto = reader.GetDecimal(7),
                                TotalLinea = reader.GetDecimal(8)
                            });
                        }
                    }
                }
            }

            return lista;
        }
    }
}
