/*
 * Shows the history of expired-inventory actions for a date range and an action-type filter, with
 * a detail grid, a summary grid and totals cards. Generar reads the date pickers and the type
 * combo, loads the detail and summary lists from the service, binds them to the grids and
 * recomputes the cards from the detail list. The Today and Month buttons set the pickers before
 * calling Generar. Export writes whatever detail rows the last Generar loaded to a CSV file, so a
 * filter changed without regenerating is not reflected in the file.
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
    public partial class ExpiredInventoryReportWindow : Window
    {
        private readonly ExpiredInventoryManagementService _service = new(null);
        private readonly RegionalProfileService _regionalProfileService = new();
        /// <summary>
        /// Starts empty so the export check and the cards have a valid list even if Generar returns
        /// early.
        /// </summary>
        private List<ExpiredInventoryActionLogModel> _detalle = new();
        private List<ExpiredInventoryReportSummaryModel> _resumen = new();

        public ExpiredInventoryReportWindow()
        {
            InitializeComponent();

            // The default range runs from 30 days before today through today.
            DpDesde.SelectedDate = DateTime.Today.AddDays(-30);
            DpHasta.SelectedDate = DateTime.Today;

            Generar();
        }

        private void Generar()
        {
            // If either picker is cleared, Generar returns silently and the previous results stay
            // on screen.
            if (DpDesde.SelectedDate == null || DpHasta.SelectedDate == null)
            {
                return;
            }

            // Dropping the time part keeps the range comparison and the query on whole days.
            var desde = DpDesde.SelectedDate.Value.Date;
            var hasta = DpHasta.SelectedDate.Value.Date;

            // Equal dates are allowed, so a single-day range such as the one set by the Today
            // button passes.
            if (desde > hasta)
            {
                SelnoliaMessageBox.Show(
                    "Rango inválido",
                    "La fecha Desde no puede ser mayor que la fecha Hasta.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            var tipo = (CmbTipo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Todos";

            _detalle = _service.ObtenerHistorialPorFechas(desde, hasta, tipo);
            _resumen = _service.ObtenerResumenHistorialPorFechas(desde, hasta, tipo);

            DgDetalle.ItemsSource = _detalle;
            DgResumen.ItemsSource = _resumen;

            ActualizarTarjetas();
        }

        private void ActualizarTarjetas()
        {
            TxtAcciones.Text = _detalle.Count.ToString("N0");
            // The Merma card sums estimated cost for every Merma row, while the pending card
            // counts only supplier-return rows whose Estado is still "Pendiente proveedor".
            TxtMerma.Text = _regionalProfileService.FormatearMoneda(_detalle.Where(x => x.TipoAccion == "Merma").Sum(x => x.CostoEstimado));
            TxtPendiente.Text = _regionalProfileService.FormatearMoneda(_detalle.Where(x => x.TipoAccion == "Devolución proveedor" && x.Estado == "Pendiente proveedor").Sum(x => x.CostoEstimado));
            // The quarantine card shows quantity in units rather than money, formatted with at
            // most two decimals.
            TxtCuarentena.Text = _detalle.Where(x => x.TipoAccion == "Cuarentena").Sum(x => x.Cantidad).ToString("0.##") + " und";
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            Generar();
        }

        private void BtnHoy_Click(object sender, RoutedEventArgs e)
        {
            DpDesde.SelectedDate = DateTime.Today;
            DpHasta.SelectedDate = DateTime.Today;
            Generar();
        }

        private void BtnMes_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.Today;
            // The Month button covers the first day of the current month through today, for
            // example the 1st to the 17th.
            DpDesde.SelectedDate = new DateTime(now.Year, now.Month, 1);
            DpHasta.SelectedDate = now;
            Generar();
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Only already loaded rows are exported; nothing is re-queried here.
            if (_detalle.Count == 0)
            {
                SelnoliaMessageBox.Show(
                    "Sin datos",
                    "No hay datos de vencidos para exportar.",
                    SelnoliaMessageType.Info,
                    this);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar reporte de vencidos",
                Filter = "Archivo CSV (*.csv)|*.csv",
                FileName = $"SELNOLIA_Reporte_Vencidos_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Fecha,Accion,Producto,Lote,Cantidad,Costo,Estado,Motivo,Usuario");

            foreach (var l in _detalle)
            {
                // Every field is quoted by Csv, so a cost formatted with N2 that contains a group
                // separator such as "1,234.50" stays a single field.
                sb.AppendLine(string.Join(",",
                    Csv(l.Fecha.ToString("dd/MM/yyyy HH:mm")),
                    Csv(l.TipoAccion),
                    Csv(l.Producto),
                    Csv(l.NumeroLote),
                    Csv(l.Cantidad.ToString("0.##")),
                    Csv(l.CostoEstimado.ToString("N2")),
                    Csv(l.Estado),
                    Csv(l.Motivo),
                    Csv(l.Usuario)));
            }

            // Overwrites the chosen file and, with Encoding.UTF8, writes a UTF-8 byte order mark
            // before the text.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);

            SelnoliaMessageBox.Show(
                "Reporte exportado",
                "El reporte administrativo fue exportado correctamente.",
                SelnoliaMessageType.Success,
                this);
        }

        /// <summary>
        /// Turns null into an empty field, doubles embedded quotes and wraps the value in quotes;
        /// for example, lot 5"A becomes "5""A".
        /// </summary>
        private static string Csv(string value)
        {
            value ??= string.Empty;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
