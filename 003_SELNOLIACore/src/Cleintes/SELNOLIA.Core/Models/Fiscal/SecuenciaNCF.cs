using System;

namespace SELNOLIA.Core.Models;

/// <summary>
/// Secuencia de comprobantes fiscales (NCF).
/// Controla rangos Desde/Hasta y el correlativo Actual.
/// </summary>
public class SecuenciaNCF
{
    public int SecuenciaNCFId { get; set; }
    public int TipoNCFId { get; set; }
    public string Serie { get; set; } = string.Empty;
    public long Desde { get; set; }
    public long Hasta { get; set; }
    public long Actual { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public bool Activa { get; set; }
}
