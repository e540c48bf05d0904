/*
 * Runs and shows the final release candidate evaluation. The evaluate button runs Ejecutar through
 * SafeActionService, which binds the service's control rows to the grid and fills the summary text
 * blocks. The rows from the last evaluation stay in _items, and the export button writes them to a
 * user-chosen CSV file with every field quoted. Export needs an earlier evaluation; when there are
 * no rows it only shows a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ReleaseCandidateFinalWindow : Window
    {
        private readonly ReleaseCandidateFinalService _service = new();
        /// <summary>
        /// Starts as an empty list, so exporting before any evaluation finds Count zero rather than
        /// null.
        /// </summary>
        private List<ReleaseCandidateItemModel> _items = new();

        public ReleaseCandidateFinalWindow()
        {
            InitializeComponent();
        }

        private void Ejecutar()
        {
            _items = _service.Evaluar();
            // Clearing the source first forces the grid to rebind, even if Evaluar hands back the
            // same list instance.
            DgControles.ItemsSource = null;
            DgControles.ItemsSource = _items;
            // Queued on the dispatcher so it runs after the grid has rebuilt its rows. It finds
            // the grid's first ScrollViewer in the visual tree and scrolls it to the top, and does
            // nothing if none is found.
            DgControles.Dispatcher.InvokeAsync(() => FindVisualChild<System.Windows.Controls.ScrollViewer>(DgControles)?.ScrollToHome());

            var resumen = _service.ObtenerResumen(_items);

            TxtTotal.Text = resumen.TotalControles.ToString("N0");
            TxtCorrectos.Text = resumen.Correctos.ToString("N0");
            TxtAdvertencias.Text = resumen.Advertencias.ToString("N0");
            TxtCriticos.Text = resumen.Criticos.ToString("N0");
            // N2 gives two decimals, so 87.5 shows as "87.50% RC", with the culture's decimal
            // separator.
            TxtPorcentaje.Text = resumen.Porcentaje.ToString("N2") + "% RC";
            TxtEstadoGeneral.Text = resumen.EstadoGeneral;

            TxtResumen.Text =
                resumen.EstadoGeneral + ". " +
                resumen.SiguienteAccion +
                " Fiscal documental integrado en el RC final.";
        }

        private void BtnEvaluar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                Ejecutar,
                "Release Candidate final",
                "No fue posible evaluar el RC final.",
                "Revise conexión SQL Server, rutas ProgramData, archivos Deployment y permisos locales.",
                this);
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0)
            {
                SelnoliaMessageBox.Show("Sin resultados", "Ejecute la evaluación antes de exportar la evidencia RC.", SelnoliaMessageType.Warning, this);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar evidencia Release Candidate SELNOLIA",
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"SELNOLIA_Release_Candidate_Final_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            // ShowDialog returns false or null when the user cancels, and only an explicit true
            // continues.
            if (dialog.ShowDialog(this) != true)
                return;

            var sb = new StringBuilder();
            // The header's column order matches the order of the Csv calls for each row below.
            sb.AppendLine("Area,Control,Estado,Resultado,Prioridad,AccionRecomendada");

            foreach (var item in _items)
            {
                sb.AppendLine(string.Join(",",
                    Csv(item.Area),
                    Csv(item.Control),
                    Csv(item.Estado),
                    Csv(item.Resultado),
                    Csv(item.Prioridad),
                    Csv(item.AccionRecomendada)));
            }

            // Overwrites any existing file at the chosen path. Encoding.UTF8 makes WriteAllText
            // emit a byte order mark.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            SelnoliaMessageBox.Show("Evidencia RC exportada", "La evidencia del Release Candidate final fue exportada correctamente.", SelnoliaMessageType.Success, this);
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Wraps every value in quotes and doubles any embedded quotes, so commas and line breaks
        /// stay inside one field. For example, He said "ok" becomes "He said ""ok""", and null
        /// becomes "".
        /// </summary>
        private static string Csv(string? value)
        {
            var clean = (value ?? string.Empty).Replace("\"", "\"\"");
            return "\"" + clean + "\"";
        }
        /// <summary>
        /// Searches the visual tree depth first, testing each child before descending into it. It
        /// returns the first element of type T or null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild) return typedChild;
                T? result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
