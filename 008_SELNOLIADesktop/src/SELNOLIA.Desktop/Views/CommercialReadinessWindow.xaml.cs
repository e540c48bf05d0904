/*
 * Runs the commercial readiness evaluation, fills a results grid along with summary percentages
 * and counts, and exports the last run to CSV. Items and summary from one run are kept together in
 * fields, and the summary is computed from those same items. An export attempted without a run
 * shows a warning instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class CommercialReadinessWindow : Window
    {
        private readonly CommercialReadinessService _service = new();
        /// <summary>
        /// This starts as an empty list rather than null, so the export handler can test Count
        /// directly.
        /// </summary>
        private List<CommercialReadinessItemModel> _items = new();
        private CommercialReadinessSummaryModel? _resumen;

        public CommercialReadinessWindow()
        {
            InitializeComponent();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                _items = _service.EjecutarEvaluacion();
                // The summary is derived from the items just returned, so it must come after the
                // evaluation and before anything is displayed.
                _resumen = _service.ObtenerResumen(_items);

                // Nulling ItemsSource before reassigning it makes the grid rebind to the new list.
                DgResultados.ItemsSource = null;
                DgResultados.ItemsSource = _items;

                // N2 shows two decimals, so 66.666 becomes "66.67%"; the counts below use N0 for
                // whole numbers with group separators.
                TxtInterno.Text = _resumen.PorcentajeInterno.ToString("N2") + "%";
                TxtComercial.Text = _resumen.PorcentajeComercial.ToString("N2") + "%";
                TxtInstalacion.Text = _resumen.PorcentajeInstalacion.ToString("N2") + "%";
                TxtTotal.Text = _resumen.Total.ToString("N0");
                TxtAprobadas.Text = _resumen.Aprobadas.ToString("N0");
                TxtAdvertencias.Text = _resumen.Advertencias.ToString("N0");
                TxtCriticas.Text = _resumen.Criticas.ToString("N0");
                TxtEstadoGeneral.Text = "Estado general: " + _resumen.EstadoGeneral;
                TxtSiguienteAccion.Text = "Siguiente acción: " + _resumen.SiguienteAccion;
                // This is the local time of the refresh, in day/month/year order.
                TxtUltimaEjecucion.Text = $"Última ejecución: {DateTime.Now:dd/MM/yyyy HH:mm:ss}";
            },
            "Preparación comercial",
            "No fue posible ejecutar la evaluación comercial de SELNOLIA.",
            "Revise conexión SQL Server, permisos de ProgramData y archivos del proyecto.",
            this);
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Both conditions are checked, so a run that returned no items also blocks export.
            if (_items.Count == 0 || _resumen == null)
            {
                SelnoliaMessageBox.Show("Sin evaluación", "Ejecute la evaluación comercial antes de exportar el reporte.", SelnoliaMessageType.Warning, this);
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                var ruta = _service.ExportarCsv(_items, _resumen);
                SelnoliaMessageBox.Show("Reporte comercial exportado", "El reporte de preparación comercial fue exportado correctamente.\n\n" + ruta, SelnoliaMessageType.Success, this);
            },
            "Preparación comercial",
            "No fue posible exportar el reporte de preparación comercial.",
            "Revise permisos de escritura en ProgramData y vuelva a intentar.",
            this);
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
