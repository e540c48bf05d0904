/*
 * Runs the final system checks, shows each result and the summary counts, can seed a minimal test
 * purchase, and exports the last results to CSV. The run and preparation handlers do their work
 * inside SafeActionService.Ejecutar, passing a title, an error message, a hint and this window as
 * owner. After preparing data, the preparation handler calls the run handler directly so the grid
 * and cards show the new state. _resultados holds the latest run and is the only source for
 * export.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class FinalSystemTestWindow : Window
    {
        private readonly FinalSystemTestService _service = new();
        private readonly FinalTestDataPreparationService _dataPreparationService = new();
        /// <summary>
        /// Empty until the first run, which keeps export blocked until the tests have been
        /// executed.
        /// </summary>
        private List<FinalSystemTestResultModel> _resultados = new();

        public FinalSystemTestWindow()
        {
            InitializeComponent();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                _resultados = _service.EjecutarPruebasFinales();

                // The summary is computed from the same list that is shown, so the cards and the
                // grid always match.
                var resumen = _service.ObtenerResumen(_resultados);

                // Clearing ItemsSource first makes the grid reload even if the service returns the
                // same list instance.
                DgResultados.ItemsSource = null;
                DgResultados.ItemsSource = _resultados;

                TxtTotal.Text = resumen.Total.ToString("N0");
                TxtAprobadas.Text = resumen.Aprobadas.ToString("N0");
                TxtAdvertencias.Text = resumen.Advertencias.ToString("N0");
                TxtCriticas.Text = resumen.Criticas.ToString("N0");
                // The readiness percentage is shown with two decimals, for example 87.50%.
                TxtPorcentaje.Text = resumen.PorcentajeListo.ToString("N2") + "%";
                TxtEstadoGeneral.Text = resumen.EstadoGeneral;
                TxtUltimaEjecucion.Text = $"Última ejecución: {DateTime.Now:dd/MM/yyyy HH:mm:ss}";
            },
            "Pruebas finales",
            "No fue posible ejecutar las pruebas finales del sistema.",
            "Revise la conexión SQL Server, permisos de ProgramData y archivos del proyecto.",
            this);
        }

        private void BtnPrepararCompraPrueba_Click(object sender, RoutedEventArgs e)
        {
            // Returns false when the user declines, in which case nothing is prepared and the
            // tests are not rerun.
            var confirmar = SelnoliaConfirmBox.Confirm(
                "Preparar compra de prueba",
                "SELNOLIA creará una compra mínima de prueba solo si no existe ninguna compra registrada. También creará proveedor/producto/sucursal de prueba si hacen falta para completar la validación.\n\nEsta acción queda registrada en auditoría y sirve para limpiar la advertencia de compras en Pruebas Finales Reales.",
                SelnoliaMessageType.Warning,
                this,
                "Si",
                "No",
                true);

            if (!confirmar)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                // The service's returned text is shown as a success message.
                var mensaje = _dataPreparationService.PrepararCompraMinimaDePrueba();

                SelnoliaMessageBox.Show(
                    "Compra de prueba",
                    mensaje,
                    SelnoliaMessageType.Success,
                    this);

                // Reruns the checks with the original sender and arguments; that call has its own
                // Ejecutar wrapper and error text.
                BtnEjecutar_Click(sender, e);
            },
            "Pruebas finales",
            "No fue posible preparar la compra mínima de prueba.",
            "Revise que existan las tablas Compras, CompraDetalles, Usuarios, Productos, Proveedores, Sucursales e Inventario.",
            this);
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Export refuses until at least one run has produced results.
            if (_resultados.Count == 0)
            {
                SelnoliaMessageBox.Show(
                    "Sin resultados",
                    "Ejecute las pruebas finales antes de exportar el reporte.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar pruebas finales SELNOLIA",
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"SELNOLIA_Pruebas_Finales_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            // Passing this as owner keeps the save dialog modal to this window.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();

            sb.AppendLine("Estado,Nivel,Categoria,Prueba,Detalle,Recomendacion");

            foreach (var r in _resultados)
            {
                // Writes the six columns in the same order as the header line.
                sb.AppendLine(string.Join(",",
                    Csv(r.Estado),
                    Csv(r.Nivel),
                    Csv(r.Categoria),
                    Csv(r.Prueba),
                    Csv(r.Detalle),
                    Csv(r.Recomendacion)));
            }

            // Overwrites the chosen file and writes a UTF-8 byte order mark before the text.
            System.IO.File.WriteAllText(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);

            SelnoliaMessageBox.Show(
                "Reporte exportado",
                "El reporte de pruebas finales fue exportado correctamente.",
                SelnoliaMessageType.Success,
                this);
        }

        /// <summary>
        /// Every field is quoted with embedded quotes doubled, so details that contain commas or
        /// quotes stay in one column.
        /// </summary>
        private static string Csv(string value)
        {
            var escaped = (value ?? string.Empty).Replace("\"", "\"\"");
            return $"\"{escaped}\"";
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
