/*
 * Builds product and batch codes. Internal codes use TRP- with six digits and a floor of 1, so 42
 * gives TRP-000042 and 0 gives TRP-000001. Barcodes pad the ID to eight digits, and only the TRI-
 * prefix counts as recognized.
 */
namespace SELNOLIA.Desktop.Services
{
    public class BarcodeService
    {
        public string GenerarCodigoInternoProducto(int secuencia)
        {
            return $"TRP-{Math.Max(1, secuencia):D6}";
        }

        public string GenerarCodigoBarraProducto(int productoId)
        {
            return "TRI-PROD-" + productoId.ToString().PadLeft(8, '0');
        }

        public string GenerarCodigoBarraLote(int loteId)
        {
            return "TRI-LOTE-" + loteId.ToString().PadLeft(8, '0');
        }

        public bool EsCodigoSelnolia(string? codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return false;

            return codigo.StartsWith("TRI-", StringComparison.OrdinalIgnoreCase);
        }
    }
}
