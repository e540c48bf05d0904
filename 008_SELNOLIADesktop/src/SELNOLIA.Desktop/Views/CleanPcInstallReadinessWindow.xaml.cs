/*
 * Runs the clean-PC and installer readiness check on demand, shows its totals and item list, and
 * lets the user export the last result to CSV. The summary from the most recent evaluation is kept
 * in a field, so the export works on exactly what is on screen. An export attempted before any
 * evaluation is refused with a warning. Both actions run through SafeActionService, which receives
 * a title, a failure message and a hint for the user.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class CleanPcInstallReadinessWindow : Window
    {
        private readonly CleanPcInstallReadinessService _service = new();
        /// <summary>
        /// This stays null until the first evaluation succeeds; the export handler checks it.
        /// </summary>
        private CleanPcReadinessSummaryModel? _summary;

        public CleanPcInstallReadinessWindow()
        {
            InitializeComponent();
        }

        private void BtnEvaluar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                _summary = _service.Evaluar();
                Mostrar(_summary);
            },
            "PC limpia e instalador final",
            "No fue posible ejecutar la evaluación de PC limpia.",
            "Revise conexión SQL Server, rutas ProgramData y archivos Deployment.",
            this);
        }

        private void Mostrar(CleanPcReadinessSummaryModel summary)
        {
            TxtEstadoGeneral.Text = summary.EstadoGeneral;
            // N2 keeps two decimals, so 87.5 displays as "87.50% listo", with culture-specific
            // separators.
            TxtPorcentaje.Text = $"{summary.PorcentajeListo:N2}% listo";
            TxtTotal.Text = summary.Total.ToString("N0");
            TxtCorrectas.Text = summary.Correctas.ToString("N0");
            TxtAdvertencias.Text = summary.Advertencias.ToString("N0");
            TxtCriticas.Text = summary.Criticas.ToString("N0");
            TxtSiguienteAccion.Text = summary.SiguienteAccion;

            // Clearing ItemsSource first makes the grid rebind even when the service hands back
            // the same list instance.
            DgItems.ItemsSource = null;
            DgItems.ItemsSource = summary.Items;

            // The scroll is queued on the dispatcher so it runs after the grid has processed the
            // new source; the grid's inner ScrollViewer is found by walking its visual tree.
            Dispatcher.InvokeAsync(() =>
            {
                FindVisualChild<ScrollViewer>(DgItems)?.ScrollToHome();
            });
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            if (_summary == null)
            {
                SelnoliaMessageBox.Show("Sin evaluación", "Ejecute la evaluación antes de exportar la evidencia.", SelnoliaMessageType.Warning, this);
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                var ruta = _service.ExportarCsv(_summary);
                SelnoliaMessageBox.Show("Evidencia exportada", $"La evidencia de PC limpia e instalador fue exportada correctamente:\n\n{ruta}", SelnoliaMessageType.Success, this);
            },
            "PC limpia e instalador final",
            "No fue posible exportar la evidencia.",
            "Revise permisos de escritura en ProgramData\\RENTATRO\\SELNOLIA Enterprise\\Reports.",
            this);
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs a depth-first search where each child is tested before its own descendants, so the
        /// first match in that order wins. It returns null when no descendant is a T.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;

                var nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }

            return null;
        }
    }
}
