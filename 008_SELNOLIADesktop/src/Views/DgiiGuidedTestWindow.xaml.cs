/*
 * Runs the guided documental fiscal check, shows its summary and steps, exports evidence from that
 * summary, and opens the finalization window. The last summary is held in _resumen, so export only
 * works after a run has produced one. Each action goes to SafeActionService.Ejecutar with a title,
 * a failure message and a hint for the user.
 */
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class DgiiGuidedTestWindow : Window
    {
        private readonly DgiiGuidedTestService _service = new();
        /// <summary>
        /// Null until a run returns. A failed run leaves the previous summary in place, because the
        /// assignment happens only after _service.Ejecutar returns.
        /// </summary>
        private DgiiGuidedTestSummaryModel? _resumen;

        public DgiiGuidedTestWindow()
        {
            InitializeComponent();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // Stored before painting, so export uses this summary even if painting fails.
                    _resumen = _service.Ejecutar();
                    PintarResumen(_resumen);
                },
                "Guía fiscal documental",
                "No fue posible ejecutar la guía fiscal documental.",
                "Revise conexión SQL Server, datos fiscales documentales y permisos de ProgramData.",
                this);
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a summary from an earlier run. Without one it warns and returns instead
            // of calling the service.
            if (_resumen == null)
            {
                SelnoliaMessageBox.Show(
                    "Guía fiscal documental",
                    "Primero ejecute la guía documental antes de exportar evidencia.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            SafeActionService.Ejecutar(
                () =>
                {
                    string ruta = _service.ExportarEvidencia(_resumen);
                    SelnoliaMessageBox.Show(
                        "Evidencia documental exportada",
                        $"La evidencia de la guía documental fue exportada correctamente:\n\n{ruta}",
                        SelnoliaMessageType.Success,
                        this);
                },
                "Guía fiscal documental",
                "No fue posible exportar la evidencia documental.",
                "Revise permisos de escritura en la carpeta Reports de ProgramData.",
                this);
        }

        private void BtnAbrirCentroFinal_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // Owner = this ties the modal finalization window to this one.
                    new DgiiFinalizationWindow { Owner = this }.ShowDialog();
                },
                "Evaluación fiscal documental",
                "No fue posible abrir la evaluación fiscal documental.",
                "Revise que los archivos fiscales documentales estén completos.",
                this);
        }

        private void PintarResumen(DgiiGuidedTestSummaryModel resumen)
        {
            TxtEstadoGeneral.Text = resumen.EstadoGeneral;
            // The 0.## format drops trailing zeros: 87.5 shows as "87.5% listo" and 100 as "100%
            // listo".
            TxtPorcentaje.Text = $"{resumen.PorcentajeListo:0.##}% listo";
            TxtTotal.Text = resumen.Total.ToString();
            TxtAprobadas.Text = resumen.Aprobadas.ToString();
            TxtPendientes.Text = resumen.Pendientes.ToString();
            TxtCriticas.Text = resumen.Criticas.ToString();
            TxtSiguienteAccion.Text = resumen.SiguienteAccion;

            // The grid binds straight to the summary's step list.
            GridPasos.ItemsSource = resumen.Pasos;
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
