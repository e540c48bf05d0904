/*
 * Takes one number from a comprobante's NCF sequence by raising SecuenciaActual in a single UPDATE
 * and reporting whether a row changed.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    public class NCFSequenceService
    {
        private readonly DatabaseService _databaseService;

        public NCFSequenceService()
        {
            _databaseService = new DatabaseService();
        }

        /// <summary>
        /// Returns false if the comprobante is missing or inactive, if SecuenciaActual is already
        /// past SecuenciaFinal, or on any exception. At exactly SecuenciaFinal the update still
        /// runs, leaving SecuenciaFinal + 1.
        /// </summary>
        public bool ConsumirNCF(int comprobanteId)
        {
            try
            {
                using var cn = new SqlConnection(
                    _databaseService.ObtenerConnectionString());
                cn.Open();

                using var cmd = new SqlCommand(@"UPDATE Comprobantes
SET SecuenciaActual = SecuenciaActual + 1
WHERE ComprobanteId = @Id
  AND Activo = 1
  AND SecuenciaActual <= SecuenciaFinal;", cn);

                cmd.Parameters.AddWithValue(
                    "@Id",
                    comprobanteId);

                return cmd.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
