/*
 * Runs the license-activation dialog for the machine. The constructor throws in client
 * installation mode before any UI is built. Otherwise it fits the window to the screen's work area
 * and shows the machine ID and the current license status. Activation sends the trimmed serial to
 * LicenciaService and records the outcome in LicenciaActivada and DialogResult, which callers read
 * once the dialog ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// The online-license button opens this address through the shell and shows it as text if
        /// no browser can be started.
        /// </summary>
        private const string LicensePortalUrl = "https://rentatro.com/selnolia/licencia/";
        private readonly LicenciaService _licenciaService = new();
        /// <summary>
        /// The ID is read once in the constructor, and an empty value means no verified hardware
        /// identity, so copying is refused.
        /// </summary>
        private readonly string _equipoId;
        private readonly string _tituloActivacion;
        private readonly string _motivoActivacion;
        public bool LicenciaActivada { get; private set; }

        /// <summary>
        /// The guard is static so callers can check it without creating a window, and any
        /// installation mode other than Client passes.
        /// </summary>
        internal static void RequireLocalActivation()
        {
            if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            {
                throw new ServerLicenseRequiredException();
            }
        }

        public ActivationWindow()
            : this(
                "ACTIVACIÓN DE LICENCIA SELNOLIA",
                "La licencia actual no existe, está vencida o no pertenece a este equipo.")
        {
        }

        public ActivationWindow(string titulo, string motivo)
        {
            // The guard runs before InitializeComponent, so no window content is created on a
            // client installation.
            RequireLocalActivation();
            _tituloActivacion = string.IsNullOrWhiteSpace(titulo)
                ? "ACTIVACIÓN DE LICENCIA SELNOLIA"
                : titulo.Trim();
            _motivoActivacion = string.IsNullOrWhiteSpace(motivo)
                ? "La licencia actual no existe, está vencida o no pertenece a este equipo."
                : motivo.Trim();

            InitializeComponent();

            // The size is capped at the work area minus 24, but never below 340×280. For example,
            // a 1366×728 work area gives MaxWidth 1342 and MaxHeight 704, and a smaller designed
            // width is kept.
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(340, workArea.Width - 24);
            MaxHeight = Math.Max(280, workArea.Height - 24);
            Width = Math.Min(Width, MaxWidth);
            Height = Math.Min(Height, MaxHeight);

            TxtTituloActivacion.Text = _tituloActivacion;
            TxtMotivoActivacion.Text = _motivoActivacion;
            _equipoId = _licenciaService.ObtenerEquipoId();
            TxtEquipoId.Text = FormatearEquipoId(_equipoId);
            TxtEquipo.Text = $"Equipo: {Environment.MachineName}\nID completo: {_equipoId}";
            // An empty ID replaces both texts set just above with a hardware-read notice.
            if (string.IsNullOrEmpty(_equipoId))
            {
                TxtEquipoId.Text = "Identidad de equipo no disponible";
                TxtEquipo.Text = $"Equipo: {Environment.MachineName}\nNo se pudo verificar el hardware. Restablezca WMI o solicite recuperacion autorizada; no se genera otra identidad.";
            }

            try
            {
                // A failure to read the status does not block activation, and the exception text
                // is shown instead.
                var estado = _licenciaService.ObtenerEstadoActual();
                TxtEstadoActual.Text = $"Estado actual: {estado.Tipo} | Días restantes: {estado.DiasRestantes} | {estado.Mensaje}";
            }
            catch (Exception ex)
            {
                TxtEstadoActual.Text = $"Estado actual: requiere activación. Detalle: {ex.Message}";
            }

            Loaded += (_, _) => TxtSerial.Focus();
        }

        private void BtnLicenciaOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is needed for the system to open the address in the default
                // browser.
                Process.Start(new ProcessStartInfo(LicensePortalUrl) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
            {
                SelnoliaMessageBox.Show(
                    "Portal de licencias",
                    "No fue posible abrir el navegador. Puede visitar esta dirección:\n" + LicensePortalUrl,
                    SelnoliaMessageType.Warning,
                    this);
            }
        }

        private void BtnCopiarEquipo_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_equipoId))
            {
                SelnoliaMessageBox.Show("Identidad no disponible", "No hay un ID verificado para copiar. Restablezca la lectura del hardware o solicite recuperacion autorizada de la licencia.", SelnoliaMessageType.Warning, this);
                return;
            }

            Clipboard.SetText(_equipoId);
            SelnoliaMessageBox.Show("ID del equipo copiado", "El ID del equipo fue copiado correctamente.", SelnoliaMessageType.Success, this);
        }

        /// <summary>
        /// Only letters and digits are kept, in upper case. With 16 or more, the first 16 form four
        /// groups of four and the rest are dropped, so "0123456789ABCDEFGHIJ" becomes
        /// "SELNOLIA-PC-0123-4567-89AB-CDEF". Shorter input is appended ungrouped, so "abc-12"
        /// becomes "SELNOLIA-PC-ABC12".
        /// </summary>
        private static string FormatearEquipoId(string equipoId)
        {
            var normalized = new string(equipoId.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            if (normalized.Length < 16)
            {
                return "SELNOLIA-PC-" + normalized;
            }

            return $"SELNOLIA-PC-{normalized.Substring(0, 4)}-{normalized.Substring(4, 4)}-{normalized.Substring(8, 4)}-{normalized.Substring(12, 4)}";
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var serial = TxtSerial.Text.Trim();

                if (string.IsNullOrWhiteSpace(serial))
                {
                    SelnoliaMessageBox.Show("Serial requerido", "Debe ingresar un serial de licencia.", SelnoliaMessageType.Warning, this);
                    return;
                }

                var activada = _licenciaService.ActivarLicencia(serial);

                if (!activada)
                {
                    LicenciaActivada = false;
                    // In a modal dialog, setting DialogResult to false ends it, so a rejected
                    // serial closes the window instead of allowing another try.
                    DialogResult = false;
                    SelnoliaMessageBox.Show("Licencia no activada", "No fue posible activar la licencia.", SelnoliaMessageType.Error, this);
                    return;
                }

                LicenciaActivada = true;
                SelnoliaMessageBox.Show("Licencia activada", "La licencia fue activada correctamente. Ya puede ingresar al sistema.", SelnoliaMessageType.Success, this);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                LicenciaActivada = false;
                SelnoliaMessageBox.Show("No fue posible activar la licencia", ex.Message, SelnoliaMessageType.Error, this);
            }
        }

        private void BtnSalir_Click(object sender, RoutedEventArgs e)
        {
            // Exit always reports a non-activated license to the caller.
            LicenciaActivada = false;
            DialogResult = false;
            Close();
        }
    }
}
