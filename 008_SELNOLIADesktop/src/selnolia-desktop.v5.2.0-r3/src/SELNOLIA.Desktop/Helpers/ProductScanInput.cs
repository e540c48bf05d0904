/*
 * Wires a TextBox for scanner or keyboard entry: on Enter, the text is decoded with
 * ProductCodeEncoding, and when the result is not blank the key is marked handled and the caller's
 * callback runs. The callback gets no argument, so it reads the box itself.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
namespace SELNOLIA.Desktop.Helpers;
public static class ProductScanInput
{
    public static void Attach(TextBox textBox, Action onCode,
        bool focusOnLoad = true)
    {
        if (textBox == null || onCode == null) return;
        textBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
                return;
            // The decoded code only decides whether the callback runs; a blank result lets Enter
            // pass on unhandled.
            string code = ProductCodeEncoding.Decode(textBox.Text);
            if (string.IsNullOrWhiteSpace(code))
                return;
            e.Handled = true;
            onCode();
        };
        textBox.Loaded += (_, _) =>
        {
            if (focusOnLoad)
                Focus(textBox);
        };
    }
    public static void Focus(TextBox textBox, bool selectAll = true)
    {
        // Focusing is queued at Loaded priority so it runs after layout. The caret moves to the
        // end first, so when selectAll is false the cursor sits after the existing text.
        textBox.Dispatcher.BeginInvoke(() =>
        {
            textBox.Focus();
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
            if (selectAll)
                textBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
