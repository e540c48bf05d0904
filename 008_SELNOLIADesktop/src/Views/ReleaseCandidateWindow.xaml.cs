/*
 * Runs the RC1 readiness evaluation and displays its summary. The evaluate button stores the
 * service's result in _summary and copies its status, percentage, counts, next action and checks
 * into the window. Export reuses that stored summary, so it needs an evaluation first; the service
 * writes the CSV and returns the path shown to the user. Both actions run inside
 * SafeActionService, each with its own error text and hint.
 */
using System.Windows;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ReleaseCandidateWindow : Window
    {
        private readonly ReleaseCandidateReadinessService _service = new();
        /// <summary>
        /// Stays null until the first evaluation succeeds, which is what the export guard checks.
        /// </summary>
        private ReleaseCandidateSummaryModel? _summary;

        public ReleaseCandidateWindow()
        {
            InitializeComponent();
        }
        private void BtnEvaluar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // Stored before being displayed, so the summary stays available for export
                    // even if MostrarResumen fails. If EvaluarRC1 throws, the previous summary is
                    // kept.
                    _summary = _service.EvaluarRC1();
                    MostrarResumen(_summary);
                },
                "Versión Candidata RC1",
                "No fue posible ejecutar la evaluación RC1.",
                "Revise conexión SQL Server, estructura de BD real y archivos comerciales.",
                this);
        }
        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            if (_summary == null)
            {
                SelnoliaMessageBox.Show("Ejecute la evaluación", "Primero ejecute la evaluación RC1 antes de exportar el reporte.", SelnoliaMessageType.Warning, this);
                return;
            }

            SafeActionService.Ejecutar(
                () =>
                {
                    // The service chooses the file location; the window only reports the returned
                    // path.
                    var path = _service.ExportarCsv(_summary);

                    SelnoliaMessageBox.Show(
                        "Reporte RC1 exportado",
                        "El reporte fue exportado correctamente:\n\n" + path,
                        SelnoliaMessageType.Success,
                        this);
                },
                "Versión Candidata RC1",
                "No fue posible exportar el reporte RC1.",
                "Verifique permisos de escritura en ProgramData\\WELNETIX BIOS\\SELNOLIA Enterprise\\Reports.",
                this);
        }

        private void MostrarResumen(ReleaseCandidateSummaryModel summary)
        {
            TxtEstadoGeneral.Text = summary.EstadoGeneral;
            // Shows two decimals with a percent sign, so 92.3 appears as "92.30%".
            TxtPorcentaje.Text = $"{summary.PorcentajeRC1:N2}%";
            TxtTotal.Text = summary.Total.ToString();
            TxtAprobadas.Text = summary.Aprobadas.ToString();
            TxtAdvertencias.Text = summary.Advertencias.ToString();
            TxtCriticas.Text = summary.Criticas.ToString();
            TxtSiguienteAccion.Text = summary.SiguienteAccion;
            // Binds the grid directly to the summary's checks, so each new evaluation replaces the
            // grid's source.
            DgChecks.ItemsSource = summary.Checks;
        }
        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
