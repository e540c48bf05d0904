using System;

namespace SELNOLIA.Core.Models;

/// <summary>
/// Representa la programacion automatica de backups del sistema.
/// </summary>
public class ProgramacionBackup
{
    public int ProgramacionBackupId { get; set; }
    public string Frecuencia { get; set; } = string.Empty;
    public TimeSpan HoraEjecucion { get; set; }
    public string RutaDestino { get; set; } = string.Empty;
    public int DiasRetencion { get; set; }
    public bool Activo { get; set; }
}
