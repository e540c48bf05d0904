/*
 * Tracks station idle time against StationSessionPolicy's timeout using monotonic TimeProvider
 * timestamps. Each public method first calls Tick, which recomputes Remaining and switches between
 * Active and Warning. Renewing holds until a renewal completes or time runs out, and once Locked
 * is entered no method leaves it.
 */
namespace SELNOLIA.LocalClient;

public sealed class StationInactivityState
{
    readonly TimeProvider clock;
    long lastActivity, lastObservation;
    public StationIdlePhase Phase { get; private set; }
    public TimeSpan Remaining { get; private set; } = StationSessionPolicy.IdleTimeout;

    public StationInactivityState(TimeProvider? clock=null)
    {
        this.clock=clock??TimeProvider.System;
        lastActivity=lastObservation=this.clock.GetTimestamp();
    }
    public StationIdlePhase Tick()
    {
        long now=clock.GetTimestamp();
        // A timestamp earlier than the last one seen means the clock cannot be trusted, so the
        // station locks at once.
        if (now<lastObservation) { Lock(); return Phase; }
        lastObservation=now;
        if (Phase==StationIdlePhase.Locked) return Phase;
        Remaining=StationSessionPolicy.IdleTimeout-clock.GetElapsedTime(lastActivity,now);
        if (Remaining<=TimeSpan.Zero) Lock();
        else if (Phase!=StationIdlePhase.Renewing) Phase=Remaining<=StationSessionPolicy.WarningDuration?StationIdlePhase.Warning:StationIdlePhase.Active;
        return Phase;
    }
    public bool BeginRenewal()
    {
        Tick();
        if (Phase is StationIdlePhase.Locked or StationIdlePhase.Renewing) return false;
        Phase=StationIdlePhase.Renewing;
        return true;
    }
    public bool RecordDesktopActivity()
    {
        Tick();
        // Activity extends the session only in Active; once in Warning the user must go through
        // renewal instead.
        if (Phase!=StationIdlePhase.Active) return false;
        // lastObservation holds the timestamp that Tick just read.
        lastActivity=lastObservation;
        Remaining=StationSessionPolicy.IdleTimeout;
        return true;
    }
    public void CompleteRenewal(bool authorized)
    {
        Tick();
        if(Phase==StationIdlePhase.Locked)return;
        if(Phase!=StationIdlePhase.Renewing) throw new InvalidOperationException("No renewal is pending.");
        // A refused renewal locks the station rather than returning to the earlier phase.
        if(!authorized){Lock();return;}
        lastActivity=lastObservation;Remaining=StationSessionPolicy.IdleTimeout;Phase=StationIdlePhase.Active;
    }
    public void MarkRenewed(){if(BeginRenewal())CompleteRenewal(true);}
    public void Lock()=>(Phase,Remaining)=(StationIdlePhase.Locked,TimeSpan.Zero);
}
