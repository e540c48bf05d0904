/*
 * Result holders for a system-readiness check and a financial-closing check. Each result row
 * carries its own pass and critical flags, and the summaries hold counts and a percentage that are
 * filled in elsewhere, not computed here.
 */
namespace SELNOLIA.Desktop.Models;

public class FinalSystemTestResultModel
{
    public string Categoria { get; set; } = string.Empty;
    public string Prueba { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Recomendacion { get; set; } = string.Empty;
    /// <summary>
    /// Aprobado and Critico are set independently, so nothing here stops a row from being both or
    /// neither.
    /// </summary>
    public bool Aprobado { get; set; }
    public bool Critico { get; set; }
}

public class FinalSystemTestSummaryModel
{
    public string EstadoGeneral { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Aprobadas { get; set; }
    public int Advertencias { get; set; }
    public int Criticas { get; set; }
    /// <summary>
    /// This is a stored value with no rule tying it to Total or Aprobadas.
    /// </summary>
    public decimal PorcentajeListo { get; set; }
}

public class FinancialClosingIssueModel
{
    public string Area { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Entidad { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Monto is the amount shown for the issue row in Area.
    /// </summary>
    public decimal Monto { get; set; }
    public string Detalle { get; set; } = string.Empty;
}

public class FinancialClosingSummaryModel
{
    public decimal TotalCxC { get; set; }
    public decimal TotalCxP { get; set; }
    public decimal CobradoHoy { get; set; }
    public decimal PagadoHoy { get; set; }
    public decimal MermasPeriodo { get; set; }
    public decimal DevolucionesProveedorPendientes { get; set; }
    public int CuentasCobrarVencidas { get; set; }
    public int CuentasPagarVencidas { get; set; }
    public int Incidencias { get; set; }
}
