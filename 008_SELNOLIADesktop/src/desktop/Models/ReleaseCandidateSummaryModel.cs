/*
 * Carries final release-candidate totals and overall state as settable values; nothing here
 * derives Porcentaje or the counts from one another.
 */
namespace SELNOLIA.Desktop.Models
{
    public class ReleaseCandidateFinalSummaryModel
    {
        public int TotalControles { get; set; }
        public int Correctos { get; set; }
        public int Advertencias { get; set; }
        public int Criticos { get; set; }
        public decimal Porcentaje { get; set; }
        public string EstadoGeneral { get; set; } = string.Empty;
        public string SiguienteAccion { get; set; } = string.Empty;
    }
}
