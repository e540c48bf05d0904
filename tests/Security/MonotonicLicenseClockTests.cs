using SELNOLIA.Security.Licensing;
using Xunit;

namespace Selnolia.Tests.Security;

public class MonotonicLicenseClockTests
{
    [Theory]
    [InlineData(2, true)]
    [InlineData(60, false)]
    public void HighWaterDoesNotGoBackWithWallClock(int minutesBack, bool accepted)
    {
        var start = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var elapsed = TimeSpan.Zero;
        var clock = new MonotonicLicenseClock(() => elapsed);
        clock.Observe(start, out _);

        elapsed = TimeSpan.FromSeconds(10);
        var ok = clock.Observe(start.AddMinutes(-minutesBack), out var highWater);

        Assert.Equal(accepted, ok);
        Assert.Equal(start.AddSeconds(10), highWater);
    }
}
