using SELNOLIA.Core;

namespace SELNOLIA.LocalClient;

public static class StationSessionPolicy
{
    // The authoritative security policy lives in SELNOLIA.Core.
    public static readonly TimeSpan IdleTimeout = StationIdlePolicy.SessionTimeout;
    public static readonly TimeSpan WarningDuration = StationIdlePolicy.WarningDuration;
}
