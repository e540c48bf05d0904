/*
 * An attached property that limits a TextBox to the ASCII digits 0–9. Turning it on blocks typed
 * text, pastes and drops that would add anything else. Turning it off removes the handlers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace SELNOLIA.Desktop.Helpers;

public static class DigitsOnlyInput
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled",
        typeof(bool),
        typeof(DigitsOnlyInput),
        new PropertyMetadata(false, Changed));

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    /// <summary>
    /// Empty text is rejected, and only the characters '0' to '9' count, not other Unicode digits.
    /// </summary>
    public static bool IsDigits(string text) => text.Length > 0 && text.All(c => c is >= '0' and <= '9');

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        // Has no effect on anything other than a TextBox.
        if (target is not TextBox box) return;
        if ((bool)args.NewValue)
        {
            box.PreviewTextInput += Typing;
            DataObject.AddPastingHandler(box, Pasting);
            // Turning off drops closes the one route that bypasses both handlers. Disabling clears
            // the value rather than setting true, so the control's default returns.
            box.AllowDrop = false;
        }
        else
        {
            box.PreviewTextInput -= Typing;
            DataObject.RemovePastingHandler(box, Pasting);
            box.ClearValue(UIElement.AllowDropProperty);
        }
    }

    private static void Typing(object sender, TextCompositionEventArgs args) => args.Handled = !IsDigits(args.Text);

    private static void Pasting(object sender, DataObjectPastingEventArgs args)
    {
        var box = (TextBox)sender;
        // Cancels the paste when the data is not text, contains any non-digit, or would go past
        // MaxLength. For example, with MaxLength 10, 8 characters and 2 selected, pasting 4 gives
        // 8 − 2 + 4 = 10, which is allowed.
        if (args.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text || !IsDigits(text) ||
            box.MaxLength > 0 && box.Text.Length - box.SelectionLength + text.Length > box.MaxLength) args.CancelCommand();
    }
}
