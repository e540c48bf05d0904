/*
 * Turns a receipt series and its current sequence number, read from the Comprobantes table, into a
 * single NCF string. Any failure or missing row gives an empty string.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public class NCFService
{
    private readonly DatabaseService _databaseService;

    public NCFService()
    {
        _databaseService = new DatabaseService();
    }

    public string GenerarNCF(string serie, long consecutivo)
    {
        // The consecutive number is zero-padded to ten digits: serie "B01" with consecutivo 42
        // gives "B010000000042". Values with more than ten digits are printed in full, not cut.
        return $"{serie}{consecutivo:D10}";
    }
    /// <summary>
    /// Only a row that is active, not past its expiry date and whose current sequence has not
    /// passed the final one qualifies. This method reads SecuenciaActual and does not advance it.
    /// </summary>
    public string ObtenerSiguienteNCF(int comprobanteId)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            string query = """
            SELECT TOP 1
                Serie,
                SecuenciaActual
            FROM Comprobantes
            WHERE ComprobanteId = @ComprobanteId
              AND Activo = 1
              AND SecuenciaActual <= SecuenciaFinal
              AND (FechaVencimiento IS NULL OR FechaVencimiento >= CONVERT(date, SYSDATETIME()))
            ORDER BY ComprobanteId;
            """;

            using var command = new SqlCommand(query, connection);

            command.Parameters.AddWithValue("@ComprobanteId", comprobanteId);

            using var reader = command.ExecuteReader();

            // An empty string tells callers that no usable receipt range exists for this id.
            if (!reader.Read())
                return string.Empty;

            string serie = reader.GetString(0);
            long secuencia = reader.GetInt64(1);

            return GenerarNCF(serie, secuencia);
        }
        catch
        {
            // Every exception, including connection failures, is turned into the same empty result
            // as a missing row.
            return string.Empty;
        }
    }
}
