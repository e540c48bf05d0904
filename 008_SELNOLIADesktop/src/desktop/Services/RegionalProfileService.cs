/*
 * Supplies regional settings (country, currency, tax name and default rate, tax-ID labels, receipt
 * name, culture) from two built-in tables and formats money amounts with them. Every lookup goes
 * through ObtenerPorCodigo, which searches the main table, then the additional one, and falls back
 * to a default model. ObtenerPerfilActual reads the main company through CompanyService and lays
 * that company's non-blank fields over the matched table profile. FormatearMoneda(decimal) calls
 * it on each use, so every formatted amount reads the company again.
 */
using System.Globalization;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class RegionalProfileService
{
    /// <summary>
    /// Returned for blank or unknown country codes, when no company exists, and when reading the
    /// company throws; its values are whatever RegionalProfileModel's parameterless constructor
    /// sets.
    /// </summary>
    private static readonly RegionalProfileModel DefaultProfile = new();
    /// <summary>
    /// Main table with 25 entries, all with distinct codes, ordered by Spanish country name rather
    /// than by code. A rate of 0 here (BR, CU, US) is a real table value, but a company rate of 0
    /// cannot override a non-zero one.
    /// </summary>
    private static readonly IReadOnlyList<RegionalProfileModel> Profiles =
    [
        new() { CountryCode = "AR", CountryName = "Argentina", CurrencyCode = "ARS", CurrencySymbol = "AR$", TaxName = "IVA", DefaultTaxPercent = 21, BusinessTaxIdName = "CUIT", PersonalTaxIdName = "CUIL/DNI", FiscalReceiptName = "Comprobante", CultureName = "es-AR" },
        new() { CountryCode = "BO", CountryName = "Bolivia", CurrencyCode = "BOB", CurrencySymbol = "Bs", TaxName = "IVA", DefaultTaxPercent = 13, BusinessTaxIdName = "NIT", PersonalTaxIdName = "CI", FiscalReceiptName = "Factura", CultureName = "es-BO" },
        new() { CountryCode = "BR", CountryName = "Brasil", CurrencyCode = "BRL", CurrencySymbol = "R$", TaxName = "ICMS/ISS", DefaultTaxPercent = 0, BusinessTaxIdName = "CNPJ", PersonalTaxIdName = "CPF", FiscalReceiptName = "Nota fiscal", CultureName = "pt-BR" },
        new() { CountryCode = "BZ", CountryName = "Belice", CurrencyCode = "BZD", CurrencySymbol = "BZ$", TaxName = "GST", DefaultTaxPercent = 12.5m, BusinessTaxIdName = "TIN", PersonalTaxIdName = "ID", FiscalReceiptName = "Invoice", CultureName = "en-BZ" },
        new() { CountryCode = "CL", CountryName = "Chile", CurrencyCode = "CLP", CurrencySymbol = "CLP$", TaxName = "IVA", DefaultTaxPercent = 19, BusinessTaxIdName = "RUT", PersonalTaxIdName = "RUN", FiscalReceiptName = "Folio", CultureName = "es-CL" },
        new() { CountryCode = "CO", CountryName = "Colombia", CurrencyCode = "COP", CurrencySymbol = "COP$", TaxName = "IVA", DefaultTaxPercent = 19, BusinessTaxIdName = "NIT", PersonalTaxIdName = "Cédula", FiscalReceiptName = "Factura", CultureName = "es-CO" },
        new() { CountryCode = "CR", CountryName = "Costa Rica", CurrencyCode = "CRC", CurrencySymbol = "₡", TaxName = "IVA", DefaultTaxPercent = 13, BusinessTaxIdName = "Cédula jurídica", PersonalTaxIdName = "Cédula", FiscalReceiptName = "Factura electrónica", CultureName = "es-CR" },
        new() { CountryCode = "CU", CountryName = "Cuba", CurrencyCode = "CUP", CurrencySymbol = "CUP$", TaxName = "Impuesto", DefaultTaxPercent = 0, BusinessTaxIdName = "NIT", PersonalTaxIdName = "CI", FiscalReceiptName = "Factura", CultureName = "es-CU" },
        new() { CountryCode = "DO", CountryName = "República Dominicana", CurrencyCode = "DOP", CurrencySymbol = "RD$", TaxName = "ITBIS", DefaultTaxPercent = 18, BusinessTaxIdName = "RNC", PersonalTaxIdName = "Cédula", FiscalReceiptName = "NCF", CultureName = "es-DO" },
        new() { CountryCode = "EC", CountryName = "Ecuador", CurrencyCode = "USD", CurrencySymbol = "US$", TaxName = "IVA", DefaultTaxPercent = 15, BusinessTaxIdName = "RUC", PersonalTaxIdName = "Cédula", FiscalReceiptName = "Factura", CultureName = "es-EC" },
        new() { CountryCode = "SV", CountryName = "El Salvador", CurrencyCode = "USD", CurrencySymbol = "US$", TaxName = "IVA", DefaultTaxPercent = 13, BusinessTaxIdName = "NIT/NRC", PersonalTaxIdName = "DUI", FiscalReceiptName = "DTE", CultureName = "es-SV" },
        new() { CountryCode = "US", CountryName = "Estados Unidos", CurrencyCode = "USD", CurrencySymbol = "US$", TaxName = "Sales Tax", DefaultTaxPercent = 0, BusinessTaxIdName = "EIN", PersonalTaxIdName = "SSN/ITIN", FiscalReceiptName = "Invoice", CultureName = "en-US" },
        new() { CountryCode = "GT", CountryName = "Guatemala", CurrencyCode = "GTQ", CurrencySymbol = "Q", TaxName = "IVA", DefaultTaxPercent = 12, BusinessTaxIdName = "NIT", PersonalTaxIdName = "DPI", FiscalReceiptName = "DTE", CultureName = "es-GT" },
        new() { CountryCode = "GY", CountryName = "Guyana", CurrencyCode = "GYD", CurrencySymbol = "G$", TaxName = "VAT", DefaultTaxPercent = 14, BusinessTaxIdName = "TIN", PersonalTaxIdName = "ID", FiscalReceiptName = "Invoice", CultureName = "en-GY" },
        new() { CountryCode = "HT", CountryName = "Haití", CurrencyCode = "HTG", CurrencySymbol = "G", TaxName = "TCA", DefaultTaxPercent = 10, BusinessTaxIdName = "NIF", PersonalTaxIdName = "CIN", FiscalReceiptName = "Facture", CultureName = "fr-HT" },
        new() { CountryCode = "HN", CountryName = "Honduras", CurrencyCode = "HNL", CurrencySymbol = "L", TaxName = "ISV", DefaultTaxPercent = 15, BusinessTaxIdName = "RTN", PersonalTaxIdName = "Identidad", FiscalReceiptName = "CAI", CultureName = "es-HN" },
        new() { CountryCode = "MX", CountryName = "México", CurrencyCode = "MXN", CurrencySymbol = "MX$", TaxName = "IVA", DefaultTaxPercent = 16, BusinessTaxIdName = "RFC", PersonalTaxIdName = "CURP/RFC", FiscalReceiptName = "CFDI", CultureName = "es-MX" },
        new() { CountryCode = "NI", CountryName = "Nicaragua", CurrencyCode = "NIO", CurrencySymbol = "C$", TaxName = "IVA", DefaultTaxPercent = 15, BusinessTaxIdName = "RUC", PersonalTaxIdName = "Cédula", FiscalReceiptName = "Factura", CultureName = "es-NI" },
        new() { CountryCode = "PA", CountryName = "Panamá", CurrencyCode = "PAB", CurrencySymbol = "B/.", TaxName = "ITBMS", DefaultTaxPercent = 7, BusinessTaxIdName = "RUC", PersonalTaxIdName = "Cédula", FiscalReceiptName = "Factura", CultureName = "es-PA" },
        new() { CountryCode = "PY", CountryName = "Paraguay", CurrencyCode = "PYG", CurrencySymbol = "₲", TaxName = "IVA", DefaultTaxPercent = 10, BusinessTaxIdName = "RUC", PersonalTaxIdName = "CI", FiscalReceiptName = "Factura", CultureName = "es-PY" },
        new() { CountryCode = "PE", CountryName = "Perú", CurrencyCode = "PEN", CurrencySymbol = "S/", TaxName = "IGV", DefaultTaxPercent = 18, BusinessTaxIdName = "RUC", PersonalTaxIdName = "DNI", FiscalReceiptName = "Comprobante", CultureName = "es-PE" },
        new() { CountryCode = "PR", CountryName = "Puerto Rico", CurrencyCode = "USD", CurrencySymbol = "US$", TaxName = "IVU", DefaultTaxPercent = 11.5m, BusinessTaxIdName = "EIN/Registro comerciante", PersonalTaxIdName = "ID", FiscalReceiptName = "Recibo", CultureName = "es-PR" },
        new() { CountryCode = "SR", CountryName = "Surinam", CurrencyCode = "SRD", CurrencySymbol = "SRD$", TaxName = "VAT", DefaultTaxPercent = 10, BusinessTaxIdName = "TIN", PersonalTaxIdName = "ID", FiscalReceiptName = "Invoice", CultureName = "nl-SR" },
        new() { CountryCode = "UY", CountryName = "Uruguay", CurrencyCode = "UYU", CurrencySymbol = "$U", TaxName = "IVA", DefaultTaxPercent = 22, BusinessTaxIdName = "RUT", PersonalTaxIdName = "CI", FiscalReceiptName = "CFE", CultureName = "es-UY" },
        new() { CountryCode = "VE", CountryName = "Venezuela", CurrencyCode = "VES", CurrencySymbol = "Bs.", TaxName = "IVA", DefaultTaxPercent = 16, BusinessTaxIdName = "RIF", PersonalTaxIdName = "Cédula", FiscalReceiptName = "Factura", CultureName = "es-VE" }
    ];

    /// <summary>
    /// These entries are found only through ObtenerPorCodigo; ObtenerPerfiles never lists them.
    /// </summary>
    private static readonly IReadOnlyList<RegionalProfileModel> AdditionalProfiles =
    [
        new() { CountryCode = "ES", CountryName = "España", CurrencyCode = "EUR", CurrencySymbol = "EUR", TaxName = "IVA", DefaultTaxPercent = 21, BusinessTaxIdName = "NIF", PersonalTaxIdName = "DNI/NIE", FiscalReceiptName = "Factura", CultureName = "es-ES" },
        new() { CountryCode = "GQ", CountryName = "Guinea Ecuatorial", CurrencyCode = "XAF", CurrencySymbol = "FCFA", TaxName = "IVA", DefaultTaxPercent = 15, BusinessTaxIdName = "NIF", PersonalTaxIdName = "ID", FiscalReceiptName = "Factura", CultureName = "es-GQ" },
        new() { CountryCode = "JM", CountryName = "Jamaica", CurrencyCode = "JMD", CurrencySymbol = "J$", TaxName = "GCT", DefaultTaxPercent = 15, BusinessTaxIdName = "TRN", PersonalTaxIdName = "ID", FiscalReceiptName = "Invoice", CultureName = "en-JM" }
    ];

    /// <summary>
    /// Each instance of this service creates and keeps its own CompanyService.
    /// </summary>
    private readonly CompanyService _companyService = new();

    /// <summary>
    /// Returns a new array on each call, in table order.
    /// </summary>
    public IReadOnlyList<RegionalProfileModel> ObtenerPerfiles()
    {
        // Keeps US plus every profile whose culture starts with "es-", case-insensitively. That
        // drops BR, BZ, GY, HT and SR, leaving 20 of the 25 entries.
        return Profiles
            .Where(profile => profile.CountryCode == "US" || profile.CultureName.StartsWith("es-", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    public RegionalProfileModel ObtenerPorCodigo(string? countryCode)
    {
        // Null, empty or whitespace-only codes never reach the search.
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return DefaultProfile;
        }

        // The code is trimmed and compared ignoring case, so " mx " matches MX. Profiles is
        // searched before AdditionalProfiles, so if a code ever appeared in both lists, the
        // main-table entry would win. An unmatched code such as "FR" yields DefaultProfile.
        return Profiles.Concat(AdditionalProfiles).FirstOrDefault(x => x.CountryCode.Equals(countryCode.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? DefaultProfile;
    }

    public RegionalProfileModel ObtenerPerfilActual()
    {
        try
        {
            // Any exception thrown anywhere in this block, including by this call, is caught below
            // and turned into DefaultProfile.
            var company = _companyService.ObtenerEmpresaPrincipal();
            if (company is null)
            {
                return DefaultProfile;
            }

            // A blank or unknown PaisCodigo makes DefaultProfile the base, so CountryCode and the
            // two labels that always come from the table come from the default model.
            var selected = ObtenerPorCodigo(company.PaisCodigo);
            // Builds a new model rather than changing the table entry. Each company text field is
            // used only when it is non-blank, otherwise the table value stays. The rate is
            // overridden only when it is above zero: with PaisCodigo "mx" and ImpuestoPorDefecto 0
            // the rate is 16, with 8 it is 8. PersonalTaxIdName and FiscalReceiptName always come
            // from the table.
            return new RegionalProfileModel
            {
                CountryCode = selected.CountryCode,
                CountryName = string.IsNullOrWhiteSpace(company.PaisNombre) ? selected.CountryName : company.PaisNombre,
                CurrencyCode = string.IsNullOrWhiteSpace(company.Moneda) ? selected.CurrencyCode : company.Moneda,
                CurrencySymbol = string.IsNullOrWhiteSpace(company.SimboloMoneda) ? selected.CurrencySymbol : company.SimboloMoneda,
                TaxName = string.IsNullOrWhiteSpace(company.NombreImpuesto) ? selected.TaxName : company.NombreImpuesto,
                DefaultTaxPercent = company.ImpuestoPorDefecto > 0 ? company.ImpuestoPorDefecto : selected.DefaultTaxPercent,
                BusinessTaxIdName = string.IsNullOrWhiteSpace(company.NombreIdentificacionFiscal) ? selected.BusinessTaxIdName : company.NombreIdentificacionFiscal,
                PersonalTaxIdName = selected.PersonalTaxIdName,
                FiscalReceiptName = selected.FiscalReceiptName,
                CultureName = string.IsNullOrWhiteSpace(company.Cultura) ? selected.CultureName : company.Cultura
            };
        }
        catch
        {
            // Swallows every failure, so callers such as FormatearMoneda get a usable profile even
            // when the company data cannot be read.
            return DefaultProfile;
        }
    }

    public string FormatearMoneda(decimal value)
    {
        // Reads the company on every call; callers formatting many amounts can fetch the profile
        // once and use the static overload.
        var profile = ObtenerPerfilActual();
        return FormatearMoneda(value, profile);
    }

    public static string FormatearMoneda(decimal value, RegionalProfileModel perfil)
    {
        // A blank or unrecognised CultureName falls back to the current culture, so the number
        // format can differ from the symbol's country.
        var culture = TryGetCulture(perfil.CultureName);
        // The symbol and amount are always joined by one space, and N2 rounds to two decimals with
        // the culture's separators. For example, 1234.5 with the MX profile gives "MX$ 1,234.50",
        // and with es-AR gives "AR$ 1.234,50". A company Cultura value overrides the table's
        // culture here as well.
        return $"{perfil.CurrencySymbol} {value.ToString("N2", culture)}";
    }

    public static CultureInfo TryGetCulture(string? cultureName)
    {
        // Blank names skip the lookup entirely and go straight to the fallback.
        if (!string.IsNullOrWhiteSpace(cultureName))
        {
            try
            {
                // GetCultureInfo returns a cached read-only culture and throws
                // CultureNotFoundException for names it does not recognise. Only that exception is
                // caught; any other exception propagates to the caller.
                return CultureInfo.GetCultureInfo(cultureName);
            }
            catch (CultureNotFoundException)
            {
            }
        }

        // The fallback is the calling thread's current culture, so results can vary between
        // threads or machines.
        return CultureInfo.CurrentCulture;
    }
}
