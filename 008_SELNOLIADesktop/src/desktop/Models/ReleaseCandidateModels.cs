/*
 * Defines one release-candidate check and a summary holding counts, a percentage, an overall state
 * and a list of checks; the counts are plain settable values, not computed from Checks, so the
 * code filling the summary keeps them in step.
 */
namespace SELNOLIA.Desktop.Models;

public class ReleaseCandidateCheckModel
{
    public string Area { get; set; } = "";
    public string Prueba { get; set; } = "";
    public string Estado { get; set; } = "Pendiente";
    public string Nivel { get; set; } = "Info";
    public string Detalle { get; set; } = "";
    public string Recomendacion { get; set; } = "";

    /// <summary>
    /// Aprobada reads Estado while Advertencia and Critica read Nivel, so one check can be approved
    /// and critical at once; a new check starts as "Pendiente"/"Info", which sets none of the
    /// three.
    /// </summary>
    public bool Aprobada => Estado.Equals("OK", StringComparison.OrdinalIgnoreCase);
    public bool Advertencia => Nivel.Equals("Advertencia", StringComparison.OrdinalIgnoreCase);
    public bool Critica => Nivel.Equals("Crítico", StringComparison.OrdinalIgnoreCase) ||
                           Nivel.Equals("Critico", StringComparison.OrdinalIgnoreCase);
}

public class ReleaseCandidateSummaryModel
{
    public string VersionCandidata { get; set; } = "RC1";
    public int Total { get; set; }
    public int Aprobadas { get; set; }
    public int Advertencias { get; set; }
    public int Criticas { get; set; }
    public decimal PorcentajeRC1 { get; set; }
    public string EstadoGeneral { get; set; } = string.Empty;
    public string SiguienteAccion { get; set; } = string.Empty;

    public List<ReleaseCandidateCheckModel> Checks { get; set; } = new();
}
