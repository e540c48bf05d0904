/*
 * Readiness checklist for a new PC. Each item records a test, its area, status, level and advice,
 * and classifies itself. The summary holds counts, a ready percentage, an overall status and the
 * item list, all filled in by callers.
 */
using System;
using System.Collections.Generic;

namespace SELNOLIA.Desktop.Models
{
    public class CleanPcReadinessItemModel
    {
        public string Estado { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string Prueba { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
        public string AccionRecomendada { get; set; } = string.Empty;

        /// <summary>
        /// An item is critical when its status is ERROR or its level is Crítico, spelled with or
        /// without the accent, ignoring case.
        /// </summary>
        public bool EsCritico =>
            Estado.Equals("ERROR", StringComparison.OrdinalIgnoreCase) ||
            Nivel.Equals("Crítico", StringComparison.OrdinalIgnoreCase) ||
            Nivel.Equals("Critico", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only non-critical items can be warnings, so an ERROR item with level Advertencia counts
        /// as critical.
        /// </summary>
        public bool EsAdvertencia =>
            !EsCritico &&
            Nivel.Equals("Advertencia", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Exactly one of the three flags is true for each item; any other level, including empty,
        /// counts as OK.
        /// </summary>
        public bool EsOk =>
            !EsCritico &&
            !EsAdvertencia;
    }

    public class CleanPcReadinessSummaryModel
    {
        public int Total { get; set; }
        public int Correctas { get; set; }
        public int Advertencias { get; set; }
        public int Criticas { get; set; }
        public decimal PorcentajeListo { get; set; }
        public string EstadoGeneral { get; set; } = string.Empty;
        public string SiguienteAccion { get; set; } = string.Empty;
        public List<CleanPcReadinessItemModel> Items { get; set; } = new();
    }
}
