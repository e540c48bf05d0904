/*
 * Rows that pair a module with an A4 report, its status and a suggested action, plus summary
 * totals that callers fill in.
 */
namespace SELNOLIA.Desktop.Models
{
    public class A4ReportCoverageItemModel
    {
        public string Modulo { get; set; } = string.Empty;
        public string ReporteA4 { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public string AccionRecomendada { get; set; } = string.Empty;

        /// <summary>
        /// The comparison ignores case, so "LISTO" also counts as ready; any other status,
        /// including empty, is not ready.
        /// </summary>
        public bool EsListo => Estado.Equals("Listo", StringComparison.OrdinalIgnoreCase);
    }

    public class A4ReportCoverageSummaryModel
    {
        public int Total { get; set; }
        public int Listos { get; set; }
        public int Pendientes { get; set; }
        public decimal Porcentaje { get; set; }
    }
}
