/*
 * Shows a modal yes/no confirmation dialog and reports the user's choice. The static Confirm
 * helper builds the window, sets an optional owner, runs ShowDialog and returns true only when the
 * dialog result is true and Confirmado is set; only the Yes button and the Enter key set both.
 * Size and position are worked out late, in a Loaded handler, so they see the final message text.
 * They also see whether MostrarPresentacionActualizacion has switched the window to its wider
 * update layout, so that method has to be called before the window loads for the sizing to follow
 * it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class SelnoliaConfirmBox : Window
{
    /// <summary>
    /// Set only by MostrarPresentacionActualizacion; when the window loads it selects the fixed
    /// 700x420 size and the larger 720x440 caps in place of the message-length rules.
    /// </summary>
    private bool _vistaActualizacion;
    /// <summary>
    /// True only for a dangerous confirmation that also offers a No button: focus goes to No on
    /// load and Enter no longer confirms, so a stray keypress cannot accept.
    /// </summary>
    private bool _negativoPrimero;

    /// <summary>
    /// Set to true only by the Yes button or Enter; Confirm requires it together with a true dialog
    /// result.
    /// </summary>
    public bool Confirmado { get; private set; }
    /// <summary>
    /// Switches an already built dialog to the update presentation: update mascot mood, a wide
    /// mascot column, the icon hidden and its grid column zeroed, and larger message text. When
    /// there is no No button, Yes is spread over columns 0 to 2 so it fills the button row on its
    /// own.
    /// </summary>
    public void MostrarPresentacionActualizacion()
    {
        _vistaActualizacion = true;
        UpdateMascot.Mood = SELNOLIA.Desktop.Controls.MiniSelnoliaMood.Update;
        TxtTitulo.Text = "SELNOLIA Enterprise";
        MascotColumn.Width = new GridLength(240);
        UpdateMascot.Margin = new Thickness(-28, 0, -12, 0);
        BordeIcono.Visibility = Visibility.Collapsed;
        ((Grid)BordeIcono.Parent).ColumnDefinitions[1].Width = new GridLength(0);
        UpdateMascot.Visibility = Visibility.Visible;
        UpdateHeading.Visibility = Visibility.Visible;
        TxtMensaje.FontSize = 13;
        TxtMensaje.LineHeight = 20;
        if (BtnNo.Visibility != Visibility.Visible)
        {
            Grid.SetColumn(BtnSi, 0);
            Grid.SetColumnSpan(BtnSi, 3);
        }
    }

    /// <summary>
    /// This form only wires the adaptive sizing; it attaches no key handler and sets no text,
    /// buttons or type.
    /// </summary>
    public SelnoliaConfirmBox()
    {
        InitializeComponent();
        ConfigurarTamanoAdaptable();
    }

    public SelnoliaConfirmBox(
        string titulo,
        string mensaje,
        SelnoliaMessageType tipo = SelnoliaMessageType.Warning,
        string textoSi = "Sí",
        string textoNo = "No",
        bool permitirCancelar = true,
        bool isDangerousConfirmation = false)
    {
        InitializeComponent();
        ConfigurarTamanoAdaptable();
        // Needs both flags: a dangerous confirmation without a No button keeps the normal Enter
        // behaviour, since there is nothing safe to focus.
        _negativoPrimero = isDangerousConfirmation && permitirCancelar;
        if (_negativoPrimero) Loaded += (_, _) => BtnNo.Focus();

        TxtTitulo.Text = TextEncodingRepairService.Fix(titulo);
        TxtMensaje.Text = TextEncodingRepairService.Fix(mensaje);
        BtnSi.Content = TextEncodingRepairService.Fix(textoSi);
        BtnNo.Content = TextEncodingRepairService.Fix(textoNo);

        // Without cancel, both No and the close button are hidden, and the Escape handler checks
        // BtnNo's visibility and then swallows the key.
        BtnNo.Visibility = permitirCancelar ? Visibility.Visible : Visibility.Collapsed;
        BtnCerrar.Visibility = permitirCancelar ? Visibility.Visible : Visibility.Collapsed;

        PreviewKeyDown += SelnoliaConfirmBox_PreviewKeyDown;

        AplicarTipo(tipo);
        MascotColumn.Width = new GridLength(120);
        UpdateMascot.Visibility = Visibility.Visible;
        // The mood comes from the title plus a fallback mapped from the type (Info for anything
        // other than Success, Error or Warning); if Resolve returns Critical, the Yes button is
        // painted red.
        UpdateMascot.Mood = SELNOLIA.Desktop.Controls.MiniSelnoliaMascot.Resolve(
            titulo,
            tipo switch
            {
                SelnoliaMessageType.Success => SELNOLIA.Desktop.Controls.MiniSelnoliaMood.Success,
                SelnoliaMessageType.Error => SELNOLIA.Desktop.Controls.MiniSelnoliaMood.Error,
                SelnoliaMessageType.Warning => SELNOLIA.Desktop.Controls.MiniSelnoliaMood.Warning,
                _ => SELNOLIA.Desktop.Controls.MiniSelnoliaMood.Info
            });
        if (UpdateMascot.Mood == SELNOLIA.Desktop.Controls.MiniSelnoliaMood.Critical)
        {
            BtnSi.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38));
        }
    }

    private void ConfigurarTamanoAdaptable()
    {
        // Auto-size se calcula al cargar segun la longitud y estructura del mensaje.
        Loaded += (_, _) =>
        {
            var mensaje = TxtMensaje?.Text ?? string.Empty;
            // Counts newline characters plus one, so "a\nb" gives 2 lines and an empty message
            // gives 1.
            var lineas = 1;
            foreach (var caracter in mensaje)
            {
                if (caracter == '\n')
                {
                    lineas++;
                }
            }

            var ancho = 440d;
            var alto = 220d;

            // The checks run in order and the later one wins: a 250-character message of 3 lines
            // gets 480x280, while 500 characters or 8 lines gets 520x330.
            if (mensaje.Length > 200 || lineas > 4)
            {
                ancho = 480d;
                alto = 280d;
            }

            if (mensaje.Length > 420 || lineas > 7)
            {
                ancho = 520d;
                alto = 330d;
            }

            if (_vistaActualizacion)
            {
                ancho = 700d;
                alto = 420d;
            }

            var workArea = SystemParameters.WorkArea;
            // Each cap stays 32 px inside the work area and never drops below 1; on a 1366-wide
            // work area a normal dialog keeps MaxWidth 520.
            MaxWidth = Math.Min(_vistaActualizacion ? 720 : 520, Math.Max(1, workArea.Width - 32));
            MaxHeight = Math.Min(_vistaActualizacion ? 440 : 340, Math.Max(1, workArea.Height - 32));
            // Minimums are clamped to the maximums so that on a very small work area the minimum
            // never exceeds the maximum.
            MinWidth = Math.Min(300, MaxWidth);
            MinHeight = Math.Min(180, MaxHeight);
            Width = Math.Min(ancho, MaxWidth);
            Height = Math.Min(alto, MaxHeight);

            // Centres on a visible owner, otherwise on the work area, and then clamps into the
            // work area. Width is capped below the work area width, so the clamp range stays
            // valid. This position replaces whatever WindowStartupLocation chose.
            var centerX = Owner is { IsVisible: true }
                ? Owner.Left + Owner.ActualWidth / 2
                : workArea.Left + workArea.Width / 2;
            var centerY = Owner is { IsVisible: true }
                ? Owner.Top + Owner.ActualHeight / 2
                : workArea.Top + workArea.Height / 2;
            Left = Math.Clamp(centerX - Width / 2, workArea.Left, workArea.Right - Width);
            Top = Math.Clamp(centerY - Height / 2, workArea.Top, workArea.Bottom - Height);
        };
    }

    /// <summary>
    /// Any type other than Success, Error or Info, Warning included, falls through to the amber "!"
    /// icon.
    /// </summary>
    private void AplicarTipo(SelnoliaMessageType tipo)
    {
        switch (tipo)
        {
            case SelnoliaMessageType.Success:
                TxtIcono.Text = "OK";
                BordeIcono.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22C55E"));
                break;

            case SelnoliaMessageType.Error:
                TxtIcono.Text = "X";
                BordeIcono.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                break;

            case SelnoliaMessageType.Info:
                TxtIcono.Text = "i";
                BordeIcono.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0EA5E9"));
                break;

            default:
                TxtIcono.Text = "!";
                BordeIcono.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
                break;
        }
    }

    private void SelnoliaConfirmBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes as No only when No is visible; otherwise it is marked handled so that a
        // dialog which cannot be cancelled cannot be dismissed from the keyboard.
        if (e.Key == Key.Escape)
        {
            if (BtnNo.Visibility != Visibility.Visible)
            {
                e.Handled = true;
                return;
            }

            Confirmado = false;
            DialogResult = false;
            Close();
            e.Handled = true;
            return;
        }

        // When _negativoPrimero is set, Enter is left unhandled and goes on to the focused control
        // instead of confirming.
        if (e.Key == Key.Enter && !_negativoPrimero)
        {
            Confirmado = true;
            DialogResult = true;
            Close();
            e.Handled = true;
        }
    }

    private void BtnSi_Click(object sender, RoutedEventArgs e)
    {
        Confirmado = true;
        DialogResult = true;
        Close();
    }

    private void BtnNo_Click(object sender, RoutedEventArgs e)
    {
        Confirmado = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// negativeFirst is passed to the constructor's isDangerousConfirmation.
    /// </summary>
    public static bool Confirm(
        string titulo,
        string mensaje,
        SelnoliaMessageType tipo = SelnoliaMessageType.Warning,
        Window? owner = null,
        string textoSi = "Si",
        string textoNo = "No",
        bool permitirCancelar = true,
        bool negativeFirst = false)
    {
        var ventana = new SelnoliaConfirmBox(titulo, mensaje, tipo, textoSi, textoNo, permitirCancelar, negativeFirst);

        if (owner != null)
        {
            ventana.Owner = owner;
            ventana.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var result = ventana.ShowDialog();
        // Any close that leaves DialogResult not true counts as No.
        return result == true && ventana.Confirmado;
    }
}
