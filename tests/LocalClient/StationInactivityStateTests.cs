/*
 * Tests StationInactivityState, which moves a station through the Active, Warning and Locked
 * phases as idle time passes on an injected clock. FakeTimeProvider lets each test advance time
 * exactly, and Tick reports the resulting phase. Desktop activity restarts the timer while the
 * station is Active, and a renewal begun during Warning either reopens the station or locks it.
 */
using Microsoft.Extensions.Time.Testing;
using SELNOLIA.Core;
using SELNOLIA.LocalClient;
using Xunit;

namespace Selnolia.Tests.LocalClient;

public class StationInactivityStateTests
{
    readonly FakeTimeProvider clock = new();

    [Fact]
    public void Idle_station_warns_after_30_minutes_and_locks_after_the_warning()
    {
        var state = new StationInactivityState(clock);
        // One second short of WarningAfter is still Active; two more seconds move it into Warning.
        clock.Advance(StationIdlePolicy.WarningAfter - TimeSpan.FromSeconds(1));
        Assert.Equal(StationIdlePhase.Active, state.Tick());
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(StationIdlePhase.Warning, state.Tick());
        // Activity during Warning returns false and does not end the warning; after
        // WarningDuration the station locks with nothing remaining.
        Assert.False(state.RecordDesktopActivity());
        clock.Advance(StationIdlePolicy.WarningDuration);
        Assert.Equal(StationIdlePhase.Locked, state.Tick());
        Assert.Equal(TimeSpan.Zero, state.Remaining);
    }

    [Fact]
    public void Activity_before_the_warning_restarts_the_timeout()
    {
        var state = new StationInactivityState(clock);
        clock.Advance(TimeSpan.FromMinutes(20));
        Assert.True(state.RecordDesktopActivity());
        clock.Advance(TimeSpan.FromMinutes(20));
        // Only twenty minutes have passed since the recorded activity, so the state is still
        // Active.
        Assert.Equal(StationIdlePhase.Active, state.Tick());
    }

    [Theory]
    [InlineData(true, StationIdlePhase.Active)]
    [InlineData(false, StationIdlePhase.Locked)]
    public void A_renewal_during_the_warning_reopens_or_locks(bool authorized, StationIdlePhase after)
    {
        var state = new StationInactivityState(clock);
        clock.Advance(StationIdlePolicy.WarningAfter);
        // A second BeginRenewal while one is pending returns false.
        Assert.True(state.BeginRenewal());
        Assert.False(state.BeginRenewal());
        state.CompleteRenewal(authorized);
        Assert.Equal(after, state.Phase);
    }

    [Fact]
    public void Renewal_cannot_complete_unless_begun_and_not_after_the_lock()
    {
        var state = new StationInactivityState(clock);
        // Completing a renewal that was never begun throws.
        Assert.Throws<InvalidOperationException>(() => state.CompleteRenewal(true));
        // After a full SessionTimeout the state is already Locked, and a renewal can no longer
        // begin.
        clock.Advance(StationIdlePolicy.SessionTimeout);
        Assert.False(state.BeginRenewal());
        Assert.Equal(StationIdlePhase.Locked, state.Phase);
    }
}
