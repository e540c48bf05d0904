/*
 * Turns a TextBox into a product scan field. Enter or Tab with non-blank text submits it, which
 * suits keyboard-style barcode readers. Unless initialFocus is false, the field takes focus when
 * it loads and again whenever its window is reactivated. Focus is always queued through the
 * dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SELNOLIA.Desktop.Helpers;

public static class ProductScanInput
{
    public static void Attach(TextBox input, Action submit, bool initialFocus = true)
    {
        input.ToolTip = "Código interno, código de barras o nombre. Lector USB tipo teclado: Enter o Tab.";
        input.PreviewKeyDown += (_, e) =>
        {
            // Modified keys such as Shift+Tab, and blank text, keep normal navigation. Marking the
            // key handled stops Tab from moving focus and keeps Enter from reaching other
            // handlers.
            if ((e.Key != Key.Enter && e.Key != Key.Tab) || Keyboard.Modifiers != ModifierKeys.None || string.IsNullOrWhiteSpace(input.Text)) return;
            e.Handled = true;
            submit();
        };

        if (!initialFocus) return;
        Window? owner = null;
        void restore(object? _, EventArgs __)
        {
            // Does not take focus away from another text, password or combo box the user is
            // working in.
            if (Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox) return;
            Focus(input);
        }
        input.Loaded += (_, _) =>
        {
            // Unhooks the previous window first, so repeated Loaded events never stack handlers.
            if (owner is not null) owner.Activated -= restore;
            owner = Window.GetWindow(input);
            if (owner is not null) owner.Activated += restore;
            Focus(input);
        };
        input.Unloaded += (_, _) =>
        {
            if (owner is not null) owner.Activated -= restore;
            owner = null;
        };
    }

    /// <summary>
    /// Queued at Input priority so it runs after the pending work. It is skipped when the box is
    /// unloaded, disabled or hidden. By default the caret goes to the end of the text.
    /// </summary>
    public static void Focus(TextBox input, bool selectAll = false) => input.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
    {
        if (!input.IsLoaded || !input.IsEnabled || !input.IsVisible) return;
        input.Focus();
        Keyboard.Focus(input);
        if (selectAll) input.SelectAll();
        else input.CaretIndex = input.Text.Length;
    });
}
