using SELNOLIA.Security.Licensing;
using Xunit;

namespace Selnolia.Tests.Security;

public class LicensePeriodPolicyTests
{
    [Theory]
    [InlineData(1000, 2000, 999, false)]
    [InlineData(1000, 2000, 1000, true)]
    [InlineData(1000, 2000, 1999, true)]
    [InlineData(1000, 2000, 2000, false)]
    public void ActiveFromValidFromUntilBeforeExpiry(long validFrom, long expires, long now, bool active)
    {
        var grant = new LicenseGrant("L-1", "Anual", "TOKEN", 1, validFrom, validFrom, expires);

        Assert.Equal(active, LicensePeriodPolicy.IsActive(grant, DateTimeOffset.FromUnixTimeSeconds(now)));
    }
}
