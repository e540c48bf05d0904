/*
 * Window where the user runs an update safety evaluation, exports its report, checks the published
 * setup version and starts a mandatory update. The evaluation result is kept in _resumen, so
 * export works only after an evaluation has succeeded. The download path checks for a newer
 * version, blocks operations through AppStateService and hands off to MandatoryUpdateWindow; if
 * that dialog reports no installer started, or a failure occurs once the update was found, the
 * session is cleared and the application shut down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Views
{
    /// <summary>
    /// Pantalla local para comprobar que SELNOLIA puede actualizarse sin riesgo.
    /// </summary>
    public partial class UpdateSafetyCenterWindow : Window
    {
        private readonly UpdateSafetyCenterService _service = new();

        private readonly SelnoliaAutoUpdateService _autoUpdateService = new();

        /// <summary>
        /// Guards the download handler against re-entry while an earlier click is still awaiting.
        /// </summary>
        private bool _updateInProgress;

        /// <summary>
        /// Null until an evaluation succeeds; a later failed evaluation keeps the previous summary.
        /// </summary>
        private UpdateSafetySummaryModel? _resumen;

        public UpdateSafetyCenterWindow()
        {
            InitializeComponent();
        }

        private async void BtnEvaluar_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Disabled during the await so the evaluation cannot be started twice; finally
            // re-enables it even after an error.
            button.IsEnabled = false;
            TxtEstadoGeneral.Text = "Evaluando...";

            try
            {
                _resumen = await _service.EvaluarAsync();
                PintarResumen(_resumen);
            }
            catch (Exception ex)
            {
                TxtEstadoGeneral.Text = "No fue posible completar la evaluacion";
                SelnoliaMessageBox.Show("Actualizacion segura", ex.Message, SelnoliaMessageType.Error, this);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            if (_resumen == null)
            {
                SelnoliaMessageBox.Show("Actualización segura", "Primero ejecute la evaluación.", SelnoliaMessageType.Warning, this);
                return;
            }

            SafeActionService.Ejecutar(() =>
                {
                    var ruta = _service.ExportarReporte(_resumen);
                    SelnoliaMessageBox.Show("Reporte exportado", $"El reporte de actualización segura fue exportado correctamente:\n\n{ruta}", SelnoliaMessageType.Success, this);
                },
                "Actualización segura",
                "No fue posible exportar el reporte.",
                "Revise permisos de la carpeta Reports en ProgramData.",
                this);
        }

        private void PintarResumen(UpdateSafetySummaryModel resumen)
        {
            TxtEstadoGeneral.Text = resumen.EstadoGeneral;
            // Shows at most two decimals, so 87.5 reads "87.5% seguro" and 90 reads "90% seguro".
            TxtPorcentaje.Text = $"{resumen.PorcentajeSeguro:0.##}% seguro";
            TxtTotal.Text = resumen.Total.ToString();
            TxtCorrectas.Text = resumen.Correctas.ToString();
            TxtAdvertencias.Text = resumen.Advertencias.ToString();
            TxtCriticas.Text = resumen.Criticas.ToString();
            TxtSiguienteAccion.Text = resumen.SiguienteAccion;
            GridValidaciones.ItemsSource = resumen.Validaciones;
        }

        private async void BtnBuscarUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TxtActualizacionWeb.Text =
                    "Buscando setup publicado en rentatro.example...";

                var result =
                    await _autoUpdateService
                        .BuscarActualizacionAsync();

                // Both branches show the same version and hash lines; only the first line differs.
                TxtActualizacionWeb.Text =
                    result.UpdateAvailable
                        ? $"Actualización disponible: {result.SetupFileName}\n" +
                            $"Versión instalada: {result.LocalVersion}\n" +
                            $"Versión publicada: {result.PublishedVersion}\n" +
                            $"SHA256 oficial: {result.ExpectedSha256}"
                        : $"SELNOLIA ya está actualizado: {result.SetupFileName}\n" +
                            $"Versión instalada: {result.LocalVersion}\n" +
                            $"Versión publicada: {result.PublishedVersion}\n" +
                            $"SHA256 oficial: {result.ExpectedSha256}";
            }
            catch (Exception ex)
            {
                TxtActualizacionWeb.Text =
                    "No fue posible consultar el update publicado.";

                SelnoliaMessageBox.Show(
                    "Actualización automática",
                    $"No fue posible consultar la actualización publicada:\n\n{ex.Message}",
                    SelnoliaMessageType.Warning,
                    this);
            }
        }

        private async void BtnDescargarUpdate_Click(
            object sender, RoutedEventArgs e)
        {
            if (_updateInProgress)
            {
                return;
            }

            // Set before any await, so a second click arriving during the version check returns at
            // once.
            _updateInProgress = true;
            var button = (Button)sender;
            button.IsEnabled = false;
            // Stays false until an update is known to be available; after that, any exception ends
            // in session clear and shutdown instead of only a message.
            var updateRequired = false;

            try
            {
                TxtActualizacionWeb.Text =
                    "Comprobando versión publicada...";

                var update =
                    await _autoUpdateService
                        .BuscarActualizacionAsync();

                // If the window closed while the check ran, stop without touching the UI or
                // starting the update; finally still resets the flag and button.
                if (!IsVisible)
                {
                    return;
                }

                if (!update.UpdateAvailable)
                {
                    TxtActualizacionWeb.Text =
                        $"SELNOLIA ya está actualizado.";
                    return;
                }

                // Operations are blocked before the dialog opens, and updateRequired is set so
                // that a failure from here on also shuts down.
                AppStateService.OperationsAuthorized = false;
                updateRequired = true;
                var dialog = new MandatoryUpdateWindow(
                    update,
                    _autoUpdateService)
                {
                    Owner = this
                };
                dialog.ShowDialog();

                // Returning from the dialog without the installer started leaves no way to
                // continue, so the session is cleared and the application shut down.
                if (!dialog.InstallerStarted)
                {
                    SessionService.Limpiar();
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                TxtActualizacionWeb.Text =
                    "La actualización fue detenida. No se ejecutó ningún instalador.";

                SelnoliaMessageBox.Show(
                    "Actualización bloqueada",
                    "SELNOLIA no va a instalar un paquete si falla el respaldo, " +
                    "la descarga o el SHA256.\n\nDetalle:\n" +
                    ex.Message,
                    SelnoliaMessageType.Error,
                    this);

                // A failure before an update was found only shows the message, and the window
                // stays usable.
                if (updateRequired)
                {
                    SessionService.Limpiar();
                    System.Windows.Application.Current.Shutdown();
                }
            }
            finally
            {
                _updateInProgress = false;
                button.IsEnabled = true;
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
