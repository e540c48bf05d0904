using SELNOLIA.Security.Licensing;
using Xunit;

namespace Selnolia.Tests.Security;

public class HardwareIdentityReaderTests
{
    [Theory]
    [InlineData(new[] { "To be filled by O.E.M.", " 4C4C4544-0042-3510-8052-B4C04F5A4B32 " }, "4C4C4544-0042-3510-8052-B4C04F5A4B32")]
    [InlineData(new[] { "00000000-0000-0000-0000-000000000000", "", "MB-7731X" }, "MB-7731X")]
    [InlineData(new[] { "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "Default string", "None", "A1" }, null)]
    public void SelectsFirstRealIdentifier(string[] values, string? expected)
    {
        Assert.Equal(expected, HardwareIdentityReader.SeleccionarIdentificador(values));
    }
}
