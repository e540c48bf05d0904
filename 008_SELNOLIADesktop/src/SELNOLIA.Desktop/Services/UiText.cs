using System.Windows;
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Clave de traduccion fijada a un elemento: LocalizationService.ApplyTo vuelve a traducirla
/// al cambiar de idioma. Una clave vacia devuelve el elemento a la traduccion literal.
/// </summary>
public static class UiText
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(UiText), new PropertyMetadata(string.Empty));

    public static string GetKey(DependencyObject element) => (string)element.GetValue(KeyProperty);

    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value ?? string.Empty);

    public static bool Apply(DependencyObject element, LocalizationService localization)
    {
        string key = GetKey(element);
        if (string.IsNullOrEmpty(key)) return false;

        string text = localization.T(key);
        switch (element)
        {
            case TextBlock textBlock: textBlock.Text = text; return true;
            case HeaderedContentControl headered: headered.Header = text; return true;
            case ContentControl content: content.Content = text; return true;
            case DataGridColumn column: column.Header = text; return true;
            default: return false;
        }
    }
}
