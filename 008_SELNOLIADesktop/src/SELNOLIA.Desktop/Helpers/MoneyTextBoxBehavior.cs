/*
 * An attached property that makes a TextBox behave as a money field. It right-aligns the text,
 * selects all text when the box gets focus, and rewrites parseable amounts as "#,##0.00" in the
 * invariant culture on load and when focus is lost. Turning it off removes the handlers but leaves
 * the alignment as it was.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace SELNOLIA.Desktop.Helpers;

public static class MoneyTextBoxBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(MoneyTextBoxBehavior),
        new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox) return;
        if ((bool)e.NewValue)
        {
            textBox.TextAlignment = TextAlignment.Right;
            textBox.GotKeyboardFocus += SelectAll;
            textBox.PreviewMouseLeftButtonDown += SelectOnMouseFocus;
            textBox.LostFocus += FormatOnLostFocus;
            textBox.Loaded += FormatOnLoaded;
            return;
        }

        textBox.GotKeyboardFocus -= SelectAll;
        textBox.PreviewMouseLeftButtonDown -= SelectOnMouseFocus;
        textBox.LostFocus -= FormatOnLostFocus;
        textBox.Loaded -= FormatOnLoaded;
    }

    private static void SelectAll(object sender, KeyboardFocusChangedEventArgs e) => ((TextBox)sender).SelectAll();

    /// <summary>
    /// Only the first click into an unfocused box is handled, so the caret placement from that
    /// click cannot undo the selection. Later clicks position the caret normally.
    /// </summary>
    private static void SelectOnMouseFocus(object sender, MouseButtonEventArgs e)
    {
        var textBox = (TextBox)sender;
        if (textBox.IsKeyboardFocusWithin) return;
        e.Handled = true;
        textBox.Focus();
        textBox.SelectAll();
    }

    private static void FormatOnLoaded(object sender, RoutedEventArgs e) => FormatTextBox((TextBox)sender);
    private static void FormatOnLostFocus(object sender, RoutedEventArgs e) => FormatTextBox((TextBox)sender);

    private static void FormatTextBox(TextBox textBox)
    {
        var rawValue = textBox.Text.Trim();
        // Blank or unparseable text is left exactly as typed.
        if (string.IsNullOrWhiteSpace(rawValue)) return;
        if (!TryReadMoney(rawValue, out var amount)) return;
        // For example, 1234.5 becomes "1,234.50" whatever the current culture is.
        textBox.Text = amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The invariant culture is tried first, so the box's own output such as "1,234.50" reads back
    /// the same. Next the current culture is tried, which accepts forms like "1.234,50" where comma
    /// is the decimal mark. Last, every comma is dropped and the text is parsed again.
    /// </summary>
    private static bool TryReadMoney(string value, out decimal amount)
    {
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) return true;
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount)) return true;
        return decimal.TryParse(value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }
}
