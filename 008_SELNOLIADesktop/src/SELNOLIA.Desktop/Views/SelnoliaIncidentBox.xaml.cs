/*
 * Modal incident window that shows module, probable cause, recommended action and incident code,
 * sizes itself on load from the length of the cause and action texts, and lets the user copy the
 * code or a diagnostic text to the clipboard. The static ShowIncident is the entry point: it first
 * asks ClientFailureNotice.Take about the code, and when that returns true it shows the denied
 * connection dialog and suspends the main window instead of opening this box.
 */
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class SelnoliaIncidentBox : Window
    {
        private readonly string _codigo;
        /// <summary>
        /// Also decides whether the diagnostic button is visible, and is copied together with
        /// _codigo.
        /// </summary>
        private readonly string _diagnosticDetails;

        public SelnoliaIncidentBox(
            string modulo,
            string posibleCausa,
            string accionRecomendada,
            string codigoIncidente,
            string? diagnosticDetails = null)
        {
            InitializeComponent();

            _codigo = codigoIncidente;
            _diagnosticDetails = diagnosticDetails;

            TxtModulo.Text =
                modulo;

            TxtCausa.Text =
                posibleCausa;

            TxtAccion.Text =
                accionRecomendada;

            TxtCodigo.Text =
                codigoIncidente;

            // Hidden when no diagnostic text is given, so the copy handler's own empty check is a
            // second guard.
            BtnDiagnostico.Visibility =
                string.IsNullOrWhiteSpace(diagnosticDetails)
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            // Size is set on Loaded, after the constructor has filled the text blocks.
            Loaded += (_, _) =>
            {
                // Example: a 250-character cause plus a 100-character action gives 350, which
                // passes the 220 step but not the 420 one, so the window targets 600 by 410.
                var measure =
                    (posibleCausa?.Length ?? 0) +
                    (accionRecomendada?.Length ?? 0);

                var width =
                    520d;

                var height =
                    360d;

                if (measure > 220)
                {
                    width = 600;
                    height = 410;
                }

                // Checked after the first step, so a measure above 420 overwrites the middle size.
                if (measure > 420)
                {
                    width = 680;
                    height = 460;
                }

                // Caps the target at 74% of the work area width and 62% of its height; on a 1366
                // by 728 work area a 680 by 460 target becomes 680 by about 451.
                Width =
                    Math.Min(
                        width,
                        SystemParameters
                            .WorkArea.Width * 0.74);

                Height =
                    Math.Min(
                        height,
                        SystemParameters
                            .WorkArea.Height * 0.62);
            };
        }

        private void BtnAceptar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }

        private void BtnCerrar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }

        private void BtnCopiar_Click(
            object sender,
            RoutedEventArgs e)
        {
            Clipboard.SetText(_codigo);
        }

        private void BtnDiagnostico_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_diagnosticDetails))
            {
                return;
            }

            // The incident code heads the copied text, followed by a blank line and the
            // diagnostic.
            Clipboard.SetText(
                $"Código de incidente: {_codigo}{Environment.NewLine}{Environment.NewLine}{_diagnosticDetails}");

            SelnoliaMessageBox.Show(
                "Diagnóstico copiado",
                "El diagnóstico completo fue copiado al portapapeles. Envíelo al soporte de WELNETIX BIOS junto con el código de incidente.",
                SelnoliaMessageType.Info,
                this);
        }

        public static void ShowIncident(
            string modulo,
            string posibleCausa,
            string accionRecomendada,
            string codigoIncidente,
            Window? owner = null,
            string? diagnosticDetails = null)
        {
            // When Take returns true the incident box is never created, and the method returns
            // after the denied dialog closes.
            if (ClientFailureNotice.Take(codigoIncidente))
            {
                var denied = ClientConnectionDialog.Denied();
                denied.Owner = owner ?? Application.Current.MainWindow;
                denied.ShowDialog();
                // Falls back to the first open MainWindow when the owner is not one.
                var main = owner as MainWindow
                    ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                main?.SuspendClientForAccess();
                return;
            }

            var window = new SelnoliaIncidentBox(
                modulo,
                posibleCausa,
                accionRecomendada,
                codigoIncidente,
                diagnosticDetails);

            // With no owner the window centres on the screen rather than on a parent.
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
    }
}
