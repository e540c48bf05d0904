using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

public class LoteService
{
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Propone el siguiente número de lote del día para una compra (LOTE-yyyyMMdd-0001).
    /// Es solo una propuesta: el usuario puede cambiarla antes de guardar la compra.
    /// </summary>
    public string GenerarNumeroLote()
    {
        var prefijo = $"LOTE-{DateTime.Now:yyyyMMdd}-";

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        const string sql = @"SELECT COUNT(1)
FROM Lotes
WHERE NumeroLote LIKE @Prefijo + '%';";
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@Prefijo", prefijo);
        var secuencial = Convert.ToInt32(command.ExecuteScalar()) + 1;
        return prefijo + secuencial.ToString("0000");
    }
}
