/*
 * Dialog that collects the passphrase for an audit archive copy. In creating mode it also asks for
 * the phrase a second time. ReadPhrase copies the PasswordBox contents into a char array through
 * an unmanaged buffer that is zeroed before it is freed. Continue_Click validates the phrase,
 * compares it with the repeat in fixed time and wipes its own copies. The caller therefore calls
 * ReadPhrase again after a true DialogResult.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Security;

namespace SELNOLIA.Desktop.Views;

public partial class AuditArchivePassphraseWindow : Window
{
    private readonly bool creating;

    public AuditArchivePassphraseWindow(bool creating)
    {
        InitializeComponent();
        this.creating = creating;
        Confirmation.Visibility = creating ? Visibility.Visible : Visibility.Collapsed;
        Message.Text = creating
            ? "Use de 20 a 256 caracteres. Guarde la frase por separado del medio extraible; sin ella no se puede recuperar la copia. No use la contrasena de su cuenta."
            : "Escriba la frase de esta copia. Se abrira para consulta, sin reemplazar el historial del sistema.";
        DialogViewportService.FitToWorkArea(this);
        Loaded += (_, _) => Phrase.Focus();
    }

    /// <summary>
    /// Returns a new array that the caller owns and should clear. The unmanaged copy is zeroed and
    /// freed in finally even if Marshal.Copy fails, and the SecureString is disposed.
    /// </summary>
    public char[] ReadPhrase()
    {
        using var secure = Phrase.SecurePassword;
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            var chars = new char[secure.Length];
            Marshal.Copy(pointer, chars, 0, chars.Length);
            return chars;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }

    public void Clear()
    {
        Phrase.Clear();
        Repeat.Clear();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        var phrase = ReadPhrase();
        // Starting with an empty array lets the finally block zero it safely when not creating or
        // when validation throws first.
        var repeat = Array.Empty<char>();
        try
        {
            // Rejections raised as ArgumentException are shown in Error and the dialog stays open.
            // Other exceptions propagate.
            AuditArchiveCipher.ValidatePassphrase(phrase);
            if (creating)
            {
                using var secureRepeat = Repeat.SecurePassword;
                var pointer = Marshal.SecureStringToGlobalAllocUnicode(secureRepeat);
                try
                {
                    repeat = new char[secureRepeat.Length];
                    Marshal.Copy(pointer, repeat, 0, repeat.Length);
                }
                finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
                // The UTF-16 bytes are compared in constant time. Phrases of different lengths
                // compare as unequal.
                if (!CryptographicOperations.FixedTimeEquals(
                    System.Runtime.InteropServices.MemoryMarshal.AsBytes(phrase.AsSpan()),
                    System.Runtime.InteropServices.MemoryMarshal.AsBytes(repeat.AsSpan())))
                    throw new ArgumentException("Las frases no coinciden.");
            }
            // Setting DialogResult on a modal window closes it. The local copies are still wiped
            // below.
            DialogResult = true;
        }
        catch (ArgumentException ex) { Error.Text = ex.Message; }
        finally
        {
            CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(phrase.AsSpan()));
            CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(repeat.AsSpan()));
        }
    }
}
