/*
 * Rows shown by the desktop diagnostic screens: commercial readiness items, DGII final checks,
 * update safety checks, security findings and technical support items. Two types only inherit an
 * existing row shape, and every property is a plain value with no logic.
 */
namespace SELNOLIA.Desktop.Models;

public class CommercialReadinessItemModel
{
    public string Bloque { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Recomendacion { get; set; } = string.Empty;
    /// <summary>
    /// Peso is a per-item integer; nothing in this class combines it with Aprobado or Critico.
    /// </summary>
    public int Peso { get; set; }
    public bool Aprobado { get; set; }
    public bool Critico { get; set; }
}

public class DgiiFinalCheckModel
{
    /// <summary>
    /// Orden holds the check's position in its list.
    /// </summary>
    public int Orden { get; set; }
    public string Area { get; set; } = string.Empty;
    public string Validacion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string AccionRecomendada { get; set; } = string.Empty;
    public bool EstaCorrecto { get; set; }
    public bool EsCritico { get; set; }
}

// Misma validación (orden, área, estado, acción) aplicada a la actualización segura.
public class UpdateSafetyCheckModel : DgiiFinalCheckModel
{
}

// Mismo hallazgo que el diagnóstico de instalación.
public class SecurityDiagnosticModel : InstallationDiagnosticItemModel
{
}

/// <summary>
/// Carries the same area, status, detail and recommendation text as a readiness item, without
/// weight or flags.
/// </summary>
public class TechnicalSupportItemModel
{
    public string Area { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Recomendacion { get; set; } = string.Empty;
}
