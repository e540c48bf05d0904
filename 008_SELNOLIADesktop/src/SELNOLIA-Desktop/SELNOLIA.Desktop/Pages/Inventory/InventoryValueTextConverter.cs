/*
 * Translates a fixed set of Spanish inventory cell values into localized text for XAML bindings,
 * using the "YesNo" or "StockState" converter parameter to choose the key. Any other value or
 * parameter is returned unchanged, and the binding only runs one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SELNOLIA.Desktop.Services;

public sealed class InventoryValueTextConverter : IValueConverter
{
    private LocalizationService _localization = new();
    public string? Language
    {
        get => _language;
        // Setting the language builds a fresh LocalizationService for it, so later conversions use
        // that language; until then the default instance is used.
        set { var localization = new LocalizationService(value); _language = value; _localization = localization; }
    }
    private string? _language;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var key = parameter as string;
        var result = key switch
        {
            "YesNo" when value as string == "Sí" => "Ui.Yes",
            "YesNo" when value as string == "No" => "Ui.No",
            "StockState" when value as string == "Agotado" => "Ui.OutOfStock",
            "StockState" when value as string == "Bajo" => "Ui.LowStock",
            "StockState" when value as string == "Normal" => "Ui.NormalStock",
            _ => null
        };
        // An unmatched pair such as parameter "YesNo" with value "Bajo" yields null here, so the
        // original value is shown as is.
        return result is null ? value : _localization.T(result);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
