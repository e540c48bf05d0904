using System.Diagnostics;

namespace SELNOLIA.Security.Licensing;

/// <summary>
/// Reloj de licencia que no retrocede durante la ejecucion: combina la hora del sistema
/// con el tiempo transcurrido (monotono) desde la primera observacion.
/// </summary>
public sealed class MonotonicLicenseClock
{
    private static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);
    private readonly Func<TimeSpan> _elapsed;
    private readonly object _gate = new();
    private DateTime? _anchor;
    private TimeSpan _anchorElapsed;
    private DateTime _highWater;

    public MonotonicLicenseClock(Func<TimeSpan>? elapsed = null)
    {
        var start = Stopwatch.GetTimestamp();
        _elapsed = elapsed ?? (() => Stopwatch.GetElapsedTime(start));
    }

    /// <summary>
    /// Devuelve false si <paramref name="now"/> retrocedio mas de 5 minutos respecto de la
    /// marca maxima; <paramref name="highWater"/> nunca disminuye.
    /// </summary>
    public bool Observe(DateTime now, out DateTime highWater)
    {
        lock (_gate)
        {
            var elapsed = _elapsed();
            if (_anchor is null)
            {
                _anchor = now;
                _anchorElapsed = elapsed;
                _highWater = now;
            }
            var estimated = _anchor.Value + (elapsed - _anchorElapsed);
            if (estimated > _highWater) _highWater = estimated;
            if (now > _highWater) _highWater = now;
            highWater = _highWater;
            return now >= _highWater - Tolerance;
        }
    }
}
