/*
 * Holds one release-candidate checklist row as text fields plus a weight, and turns the Estado
 * text into three status flags.
 */
namespace SELNOLIA.Desktop.Models
{
    public class ReleaseCandidateItemModel
    {
        public string Area { get; set; } = string.Empty;
        public string Control { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public string Resultado { get; set; } = string.Empty;
        public string AccionRecomendada { get; set; } = string.Empty;
        public string Prioridad { get; set; } = string.Empty;
        public int Peso { get; set; } = 1;

        /// <summary>
        /// The comparisons ignore case but not accents, which is why "Critico" is accepted as well
        /// as "Crítico"; any other Estado, including empty, leaves all three flags false.
        /// </summary>
        public bool EsCorrecto => Estado.Equals("Correcto", StringComparison.OrdinalIgnoreCase);
        public bool EsAdvertencia => Estado.Equals("Advertencia", StringComparison.OrdinalIgnoreCase);
        public bool EsCritico => Estado.Equals("Crítico", StringComparison.OrdinalIgnoreCase) ||
                                 Estado.Equals("Critico", StringComparison.OrdinalIgnoreCase);
    }
}
