/*
 * Shows the results of A4ReportCoverageService.Evaluar in a grid along with summary counts and a
 * readiness percentage. It runs the evaluation once when the window opens and again when Evaluar
 * is clicked, and the button path goes through SafeActionService.
 */
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class A4ReportCoverageWindow : Window
    {
        private readonly A4ReportCoverageService _service = new();

        public A4ReportCoverageWindow()
        {
            InitializeComponent();
            // Runs without SafeActionService, so an exception here propagates out of the
            // constructor to whoever opens the window.
            Ejecutar();
        }

        private void Ejecutar()
        {
            var resultados = _service.Evaluar();
            // Clearing ItemsSource before assigning it makes the grid rebind, even when the same
            // collection instance comes back.
            DgReportes.ItemsSource = null;
            DgReportes.ItemsSource = resultados;

            // The summary is computed from the same results shown in the grid, so the counts match
            // the rows.
            var resumen = _service.ObtenerResumen(resultados);
            TxtTotal.Text = resumen.Total.ToString("N0");
            TxtListos.Text = resumen.Listos.ToString("N0");
            TxtPendientes.Text = resumen.Pendientes.ToString("N0");
            TxtPorcentaje.Text = resumen.Porcentaje.ToString("N2") + "%";
        }

        private void BtnEvaluar_Click(object sender, RoutedEventArgs e) => SafeActionService.Ejecutar(Ejecutar, "Reportes A4", "No fue posible evaluar la cobertura de reportes A4.", "Revise los archivos del sistema.", this);

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
