/*
 * Modal message window with a mascot, coloured icon, title and message, whose size adapts to the
 * message length and line count when it loads. Callers normally use the static Show overloads; the
 * two-text form guesses the message type from keywords before building the window. The type picks
 * the mascot mood and the icon glyph and colour, and the mood is then passed with the title
 * through MiniSelnoliaMascot.Resolve.
 */
using System.Windows;
using System.Windows.Media;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class SelnoliaMessageBox : Window
    {
        /// <summary>
        /// True only when the accept button closed the window; the close button leaves it false.
        /// The static Show methods do not return it, so a caller that needs it must create and show
        /// an instance itself.
        /// </summary>
        internal bool Accepted { get; private set; }

        internal void SetMascotMood(MiniSelnoliaMood mood)
        {
            Mascot.Mood = mood;
        }

        internal void SetNetworkErrorArtwork()
        {
            Mascot.Mood = MiniSelnoliaMood.NetworkConnectionError;
        }

        /// <summary>
        /// Leaves title, message and type to be set afterwards, for example through SetMascotMood.
        /// </summary>
        public SelnoliaMessageBox()
        {
            InitializeComponent();
            ConfigurarTamanoAdaptable();
        }

        public SelnoliaMessageBox(string titulo, string mensaje, SelnoliaMessageType tipo)
        {
            InitializeComponent();
            ConfigurarTamanoAdaptable();
            // Title and message pass through TextEncodingRepairService.Fix before display, and the
            // title is set before AplicarTipo because that method reads the displayed title.
            TxtTitulo.Text = TextEncodingRepairService.Fix(titulo);
            TxtMensaje.Text = TextEncodingRepairService.Fix(mensaje);
            AplicarTipo(tipo);
        }

        private void ConfigurarTamanoAdaptable()
        {
            // Deferred to Loaded so the size follows the message actually shown, including text
            // set after construction.
            Loaded += (_, _) =>
            {
                var mensaje = TxtMensaje?.Text ?? string.Empty;
                // Line count is newlines plus one, so an empty message counts as one line.
                var lineas = 1 + mensaje.Count(ch => ch == '\n');

                var width = 540d;
                var height = 320d;

                // Example: 200 characters on 2 lines moves to 580 by 360; 400 characters, or 7
                // lines, also pass the second check and end at 660 by 420.
                if (mensaje.Length > 160 || lineas > 3)
                {
                    width = 580;
                    height = 360;
                }

                if (mensaje.Length > 360 || lineas > 6)
                {
                    width = 660;
                    height = 420;
                }

                var workArea = SystemParameters.WorkArea;
                // Maximums are 700 by 460 or the work area less 24 pixels, whichever is smaller,
                // never below 1, and minimums drop to the maximums on small screens. On a
                // 400-pixel-high work area MaxHeight is 376, so a 420 target height becomes 376.
                MaxWidth = Math.Min(700, Math.Max(1, workArea.Width - 24));
                MaxHeight = Math.Min(460, Math.Max(1, workArea.Height - 24));
                MinWidth = Math.Min(340, MaxWidth);
                MinHeight = Math.Min(240, MaxHeight);
                Width = Math.Min(width, MaxWidth);
                Height = Math.Min(height, MaxHeight);
            };
        }

        private void AplicarTipo(SelnoliaMessageType tipo)
        {
            // Any type other than Success, Error or Warning starts from the Info mood.
            Mascot.Mood = tipo switch
            {
                SelnoliaMessageType.Success => MiniSelnoliaMood.Success,
                SelnoliaMessageType.Error => MiniSelnoliaMood.Error,
                SelnoliaMessageType.Warning => MiniSelnoliaMood.Warning,
                _ => MiniSelnoliaMood.Info
            };

            // Resolve receives the title and the type-based mood, and its result replaces the
            // mood.
            Mascot.Mood = MiniSelnoliaMascot.Resolve(TxtTitulo.Text, Mascot.Mood);

            // A type outside these four cases leaves the icon text and background as set in the
            // markup.
            switch (tipo)
            {
                case SelnoliaMessageType.Success:
                    TxtIcono.Text = "OK";
                    BordeIcono.Background =
                        new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(
                                "#22C55E")!);
                    break;
                case SelnoliaMessageType.Error:
                    TxtIcono.Text = "X";
                    BordeIcono.Background =
                        new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(
                                "#DC2626")!);
                    break;
                case SelnoliaMessageType.Warning:
                    TxtIcono.Text = "!";
                    BordeIcono.Background =
                        new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(
                                "#F59E0B")!);
                    break;
                case SelnoliaMessageType.Info:
                    TxtIcono.Text = "i";
                    BordeIcono.Background =
                        new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(
                                "#0EA5E9")!);
                    break;
            }
        }

        public static void Show(string titulo, string mensaje, Window? owner = null)
        {
            Show(titulo, mensaje, InferirTipo(titulo, mensaje), owner);
        }

        /// <summary>
        /// Matches on the lowercased title and message joined by a space; success words are checked
        /// first, so a text with both "debe " and "guardado" is Success. Example: "Seleccione un
        /// registro" has no success word, since "registro" is not "registrado", but contains
        /// "seleccione", so it is Warning.
        /// </summary>
        private static SelnoliaMessageType InferirTipo(string titulo, string mensaje)
        {
            var texto = (titulo + " " + mensaje).ToLowerInvariant();

            if (texto.Contains("correctamente")
                || texto.Contains("operación realizada")
                || texto.Contains("registrado")
                || texto.Contains("creado")
                || texto.Contains("actualizado")
                || texto.Contains("guardado"))
            {
                return SelnoliaMessageType.Success;
            }

            if (texto.Contains("seleccione")
                || texto.Contains("requerido")
                || texto.Contains("obligatorio")
                || texto.Contains("debe "))
            {
                return SelnoliaMessageType.Warning;
            }

            return SelnoliaMessageType.Info;
        }

        public static void Show(
            string titulo,
            string mensaje,
            SelnoliaMessageType tipo,
            Window? owner = null)
        {
            var window =
                new SelnoliaMessageBox(
                    titulo,
                    mensaje,
                    tipo);

            // Centres on the owner when one is given, otherwise on the screen.
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation =
                    WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation =
                    WindowStartupLocation.CenterScreen;
            }

            window.ShowDialog();
        }

        private void BtnAceptar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Accepted = true;
            Close();
        }

        private void BtnCerrar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
