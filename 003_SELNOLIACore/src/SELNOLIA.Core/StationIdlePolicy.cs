namespace SELNOLIA.Core;

/// <summary>
/// Mantiene el tiempo de aviso y el cierre definitivo de cada estacion POS.
/// </summary>
public static class StationIdlePolicy
{
    /// <summary>Aviso tras 30 minutos de inactividad.</summary>
    public static readonly TimeSpan WarningAfter = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan WarningDuration = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan SessionTimeout = WarningAfter + WarningDuration;
}
