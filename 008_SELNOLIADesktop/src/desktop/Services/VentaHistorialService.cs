/*
 * Returns one page of the sales history, newest sale id first, filtered by a single text that is
 * matched against several fields. The page number and size are normalized before the offset is
 * computed, and the page values are passed as parameters to OFFSET/FETCH.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class VentaHistorialService
    {
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// Normalizes paging first. A page below 1 becomes 1, and the size is clamped to 50..1000.
        /// For example, pagina 3 with tamanoPagina 20 becomes a size of 50 and an offset of
        /// (3-1)*50 = 100.
        /// </summary>
        public List<VentaModel> ObtenerHistorial(string filtro = "", int pagina = 1, int tamanoPagina = 500)
        {
            var lista = new List<VentaModel>();
            pagina = Math.Max(1, pagina);
            tamanoPagina = Math.Clamp(tamanoPagina, 50, 1000);
            int offset = (pagina - 1) * tamanoPagina;

            using (var connection = new SqlConnection(_databaseService.ObtenerConnectionString()))
            {
                connection.Open();

                // A sale matches when the filter appears in its client name, its status, its id as
                // text (for example, "12" matches sale 1203), or in the code, barcode or name of
                // any product on its lines. Sales without a client are searched and shown as
                // 'Cliente general'.
                const string sql = @"
            SELECT
                v.VentaId,
                v.ClienteId,
                ISNULL(c.Nombre, 'Cliente general') AS Cliente,
                v.UsuarioId,
                v.SucursalId,
                v.Fecha,
                v.Subtotal,
                v.Impuesto,
                v.Descuento,
                v.Total,
                v.Estado
            FROM Ventas v
            LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
            WHERE ISNULL(c.Nombre, 'Cliente general') LIKE @Filtro
               OR v.Estado LIKE @Filtro
               OR EXISTS (SELECT 1 FROM VentaDetalles d INNER JOIN Productos a ON a.ProductoId=d.ProductoId
                          WHERE d.VentaId=v.VentaId AND (a.Codigo LIKE @Filtro OR ISNULL(a.CodigoBarra,'') LIKE @Filtro OR a.Nombre LIKE @Filtro))
               OR CAST(v.VentaId AS VARCHAR(30)) LIKE @Filtro
            ORDER BY v.VentaId DESC
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
        ";

                using (var command = new SqlCommand(sql, connection))
                {
                    // The default empty filter yields "%%", so every sale is eligible and only the
                    // page limits the result.
                    command.Parameters.AddWithValue("@Filtro", "%" + filtro + "%");
                    command.Parameters.AddWithValue("@Offset", offset);
                    command.Parameters.AddWithValue("@PageSize", tamanoPagina);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // ClienteId is nullable because sales may have no client, while
                            // Cliente is never NULL thanks to ISNULL in the query. The other
                            // columns are read without null checks.
                            lista.Add(new VentaModel
                            {
                                VentaId = reader.GetInt64(0),
                                ClienteId = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                                Cliente = reader.GetString(2),
                                UsuarioId = reader.GetInt32(3),
                                SucursalId = reader.GetInt32(4),
                                Fecha = reader.GetDateTime(5),
                                Subtotal = reader.GetDecimal(6),
                                Impuesto = reader.GetDecimal(7),
                                Descuento = reader.GetDecimal(8),
                                Total = reader.GetDecimal(9),
                                Estado = reader.GetString(10)
                            });
                        }
                    }
                }
            }

            return lista;
        }
    }
}
