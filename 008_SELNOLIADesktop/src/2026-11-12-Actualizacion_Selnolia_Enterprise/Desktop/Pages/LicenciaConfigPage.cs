/*
 * Shows this machine's license status, lets a non-client installation activate a serial, and keeps
 * a ticking clock taken from a reference time source. The constructor fills the license labels
 * once, takes a first clock snapshot, then starts a one-second timer. Each tick works out the
 * displayed time from the last snapshot plus the local time elapsed since it was taken, and
 * fetches a new snapshot once 60 seconds have passed. Activation and manual verification both
 * rerun VerificarLicencia, so the labels follow the service's current state. On client
 * installations the serial box is disabled and activation only shows an informational message.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class LicenciaConfigPage : Page
    {
        private readonly LicenciaService _licenciaService = new();
        private readonly SystemClockService _systemClockService = new();
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher thread, so ActualizarRelojSistema can
        /// write to the text blocks directly.
        /// </summary>
        private readonly DispatcherTimer _clockTimer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Starting snapshot until SincronizarRelojSistema replaces it; together with
        /// _clockLocalBase it lets the clock advance each second without calling the clock service.
        /// </summary>
        private SystemClockSnapshot _clockSnapshot = new(DateTime.Now, "Equipo local");
        private DateTime _clockLocalBase = DateTime.Now;
        /// <summary>
        /// MinValue makes the 60-second check in ActualizarRelojSistema pass for any tick that runs
        /// before a sync.
        /// </summary>
        private DateTime _lastClockSync = DateTime.MinValue;

        public LicenciaConfigPage()
        {
            InitializeComponent();
            // The handler is attached before Start, so no tick can fire without it.
            _clockTimer.Tick += (_, _) => ActualizarRelojSistema();
            VerificarLicencia();
            SincronizarRelojSistema();
            _clockTimer.Start();
            // Stops ticking once the page is unloaded, so the timer no longer drives this page's
            // controls.
            Unloaded += (_, _) => _clockTimer.Stop();
        }

        private void VerificarLicencia()
        {
            var licencia = _licenciaService.ObtenerLicenciaActiva();
            // Client installations show no equipment ID, because the license is handled on the
            // server.
            TxtEquipo.Text = InstallationModeService.ReadInstalled() == InstallationMode.Client
                ? $"Equipo Cliente: {Environment.MachineName}\nLicencia administrada en el Servidor"
                : $"Equipo: {Environment.MachineName}\nID: {_licenciaService.ObtenerEquipoId()}";
            TxtSerial.IsEnabled = InstallationModeService.ReadInstalled() != InstallationMode.Client;

            // With no active license the page shows a warning and returns before querying the
            // clock service.
            if (licencia == null)
            {
                TxtEstadoLicencia.Text = "Estado: Sin licencia activa";
                TxtEstadoLicencia.Foreground = System.Windows.Media.Brushes.OrangeRed;

                TxtDiasRestantes.Text = "Días restantes: -";
                TxtDetalle.Text =
                    "Debe activar una licencia válida para usar SELNOLIA Enterprise.\n\n" +
                    "El serial debe haber sido generado por WELNETIX BIOS y estar en estado Disponible.";

                return;
            }

            var esValida = _licenciaService.LicenciaValida();
            var clock = _systemClockService.ObtenerHora();

            // Both sides are truncated to whole dates, so the time of day is ignored: expiry 10/03
            // 23:00 against a clock of 09/03 08:00 gives 1 day. The clock comes from the clock
            // service, not DateTime.Now.
            var diasRestantes = (licencia.FechaExpiracion.Date - clock.FechaHora.Date).Days;

            // An expired license shows 0 instead of a negative count.
            if (diasRestantes < 0)
                diasRestantes = 0;

            // The active/expired label depends only on LicenciaValida; diasRestantes does not feed
            // into it.
            TxtEstadoLicencia.Text = esValida
                ? "Estado: Licencia activa"
                : "Estado: Licencia vencida o inválida";

            TxtEstadoLicencia.Foreground = esValida
                ? System.Windows.Media.Brushes.LimeGreen
                : System.Windows.Media.Brushes.OrangeRed;

            TxtDiasRestantes.Text = $"Días restantes: {diasRestantes}";

            TxtDetalle.Text =
                $"Serial: {licencia.Serial}\n" +
                $"Tipo: {licencia.TipoLicencia}\n" +
                $"Activación: {(licencia.FechaActivacion.HasValue ? licencia.FechaActivacion.Value.ToString("dd/MM/yyyy hh:mm tt") : "No activada")}\n" +
                $"Expira: {licencia.FechaExpiracion:dd/MM/yyyy}\n" +
                $"Hora SELNOLIA: {clock.FechaHora:dd/MM/yyyy hh:mm:ss tt} ({clock.Origen})\n" +
                $"Estado: {licencia.Estado}\n" +
                $"Firma Digital: {licencia.FirmaDigital}";
        }

        private void ActualizarRelojSistema()
        {
            // Fetches a fresh snapshot at most about once a minute and extrapolates locally in
            // between.
            if ((DateTime.Now - _lastClockSync).TotalSeconds >= 60)
            {
                SincronizarRelojSistema();
            }

            // Example: a snapshot reads 10:00:00 and was taken when the local clock read 09:58:30;
            // at local 09:59:00, 30 s have passed, so 10:00:30 is shown.
            var hora = _clockSnapshot.FechaHora.Add(DateTime.Now - _clockLocalBase);
            TxtRelojSistema.Text = hora.ToString("dd/MM/yyyy hh:mm:ss tt");
            // Exact string match on "SQL Server"; any other origin is shown as the local fallback.
            TxtOrigenHora.Text = _clockSnapshot.Origen == "SQL Server"
                ? "Origen: SQL Server, usado como reloj de referencia de SELNOLIA"
                : "Origen: equipo local, SQL Server no respondió";
            TxtOrigenHora.Foreground = _clockSnapshot.Origen == "SQL Server"
                ? System.Windows.Media.Brushes.LightSkyBlue
                : System.Windows.Media.Brushes.Orange;
        }

        private void SincronizarRelojSistema()
        {
            _clockSnapshot = _systemClockService.ObtenerHora();
            _clockLocalBase = DateTime.Now;
            _lastClockSync = DateTime.Now;
            // _lastClockSync was just set, so the nested ActualizarRelojSistema call does not
            // resync again.
            ActualizarRelojSistema();
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            // Client installations cannot activate; only an informational message is shown.
            if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            {
                SelnoliaMessageBox.Show("Licencia del Servidor",
                    "La activacion y ampliacion de cupos se realizan en el Servidor.",
                    SelnoliaMessageType.Info, Window.GetWindow(this));
                return;
            }
            // The activation body runs inside SafeActionService.Ejecutar, together with a title, a
            // failure message, a hint and the owner window.
            SafeActionService.Ejecutar(() =>
            {
                var serial = TxtSerial.Text.Trim();

                // Trim runs first, so a serial made only of spaces is rejected here.
                if (string.IsNullOrWhiteSpace(serial))
                {
                    SelnoliaMessageBox.Show("Serial requerido",
                        "Debe ingresar un serial de licencia.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    return;
                }

                var resultado = _licenciaService.ActivarLicencia(serial);

                // The labels are refreshed before the result message, whether activation succeeded
                // or not.
                VerificarLicencia();

                SelnoliaMessageBox.Show(
                    resultado ? "Licencia activada" : "Error",
                    resultado
                        ? "La licencia fue activada correctamente para este equipo."
                        : "No se pudo activar la licencia.",
                    resultado ? SelnoliaMessageType.Success : SelnoliaMessageType.Error,
                    Window.GetWindow(this));
            }, "Licencia", "No fue posible activar la licencia.", "Verifique que el serial exista, esté disponible, no esté vencido y no haya sido usado.", Window.GetWindow(this));
        }

        private void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            VerificarLicencia();

            SelnoliaMessageBox.Show(
                "Verificación completada",
                "La información de licencia fue actualizada.",
                SelnoliaMessageType.Info,
                Window.GetWindow(this));
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            // Only clears the input; the license labels are left as they are.
            TxtSerial.Text = "";
            TxtSerial.Focus();
        }
    }
}
