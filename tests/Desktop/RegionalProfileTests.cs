/*
 * Checks that RegionalProfileService resolves a profile from a lowercase country code, formats
 * 1234.5 with that profile's symbol and separators, names its business tax ID, and falls back to
 * the profile whose symbol is RD$ when the code is null or unknown.
 */
using SELNOLIA.Desktop.Services;
using Xunit;

namespace Selnolia.Tests.Desktop;

public sealed class RegionalProfileTests
{
    [Theory]
    [InlineData("do", "DO", "RD$ 1,234.50", "RNC")]
    [InlineData("es", "ES", "EUR 1.234,50", "NIF")]
    public void Profile_ByCountryCode_FormatsMoneyInItsCulture(string code, string country, string money, string taxId)
    {
        var profile = new RegionalProfileService().ObtenerPorCodigo(code);

        Assert.Equal(country, profile.CountryCode);
        Assert.Equal(taxId, profile.BusinessTaxIdName);
        // The same amount gives comma thousands and dot decimals under DO but dot thousands and
        // comma decimals under ES.
        Assert.Equal(money, RegionalProfileService.FormatearMoneda(1234.5m, profile));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ZZ")]
    public void Profile_UnknownOrMissingCode_FallsBackToTheDefault(string? code)
    {
        var service = new RegionalProfileService();

        Assert.Equal("RD$", service.ObtenerPorCodigo(code).CurrencySymbol);
    }
}
