/*
 * Describes a country's currency, tax and fiscal-document naming, with Dominican Republic values
 * as defaults; every property is init-only, so a profile cannot change once created.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class RegionalProfileModel
{
    public string CountryCode { get; init; } = "DO";
    public string CountryName { get; init; } = "República Dominicana";
    public string CurrencyCode { get; init; } = "DOP";
    public string CurrencySymbol { get; init; } = "RD$";
    public string TaxName { get; init; } = "ITBIS";
    public decimal DefaultTaxPercent { get; init; } = 18m;
    public string BusinessTaxIdName { get; init; } = "RNC";
    public string PersonalTaxIdName { get; init; } = "Cédula";
    public string FiscalReceiptName { get; init; } = "NCF";
    public string CultureName { get; init; } = "es-DO";
    public string DisplayName => $"{CountryName} ({CurrencyCode})";
    /// <summary>
    /// Converting a profile to text gives DisplayName, for example "República Dominicana (DOP)"
    /// with the defaults.
    /// </summary>
    public override string ToString() => DisplayName;
}
