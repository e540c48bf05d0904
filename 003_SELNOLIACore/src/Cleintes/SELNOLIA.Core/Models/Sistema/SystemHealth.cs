using System;

namespace SELNOLIA.Core.Models;

/// <summary>
/// Consolidado del estado de salud del sistema.
/// </summary>
public class SystemHealth
{
    public bool SqlServerActivo { get; set; }
    public bool LicenciaActiva { get; set; }
    public bool BackupActualizado { get; set; }
    public bool DGIIDisponible { get; set; }
    public bool InternetDisponible { get; set; }
    public DateTime FechaVerificacion { get; set; }
}
