/*
 * Shows one cash register session chosen by id, loading its summary, amounts and movement grid
 * once when the page is built. The page keeps only the id, so reprinting, A4 printing and PDF
 * export each pass that id back to the report service. Each of those actions runs inside
 * SafeActionService.Ejecutar, which is given a title, a failure message, a hint and the owner
 * window. The back button opens a new cash register page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class CajaDetallePage : Page
    {
        /// <summary>
        /// Set once in the constructor. Every load, print and export uses this id, not a stored
        /// copy of the record.
        /// </summary>
        private readonly long _cajaId;

        private readonly CajaHistorialService _historialService = new();
        private readonly CajaService _cajaService = new();
        private readonly CajaCierreReportService _reportService = new();
        private readonly RegionalProfileService _regionalProfileService = new();

        public CajaDetallePage(long cajaId)
        {
            InitializeComponent();
            _cajaId = cajaId;
            // This must come after InitializeComponent because CargarDetalle writes to the named
            // controls.
            CargarDetalle();
        }

        private void CargarDetalle()
        {
            var caja = _historialService.ObtenerCajaPorId(_cajaId);
            // If no record is found, the page keeps its XAML defaults and shows no message.
            if (caja == null)
                return;

            TxtTitulo.Text = $"Detalle Caja #{caja.CajaId}";
            // The hh and tt formats give a 12-hour clock with an AM/PM marker from the current
            // culture. A session with no FechaCierre shows "-".
            TxtResumen.Text =
                $"Sucursal: {caja.Sucursal}   |   Apertura: {caja.FechaApertura:dd/MM/yyyy hh:mm tt}   |   " +
                $"Cierre: {(caja.FechaCierre.HasValue ? caja.FechaCierre.Value.ToString("dd/MM/yyyy hh:mm tt") : "-")}   |   " +
                $"Estado: {caja.EstadoArqueo}";

            TxtUsuario.Text = caja.Usuario;
            TxtInicial.Text = FormatoMoneda(caja.MontoInicial);
            TxtEntradas.Text = FormatoMoneda(caja.Entradas);
            TxtSalidas.Text = FormatoMoneda(caja.Salidas);
            TxtSistema.Text = FormatoMoneda(caja.SistemaEsperado);
            TxtDiferencia.Text = FormatoMoneda(caja.Diferencia);
            // A difference of 0 is white, a surplus such as 50 is light green, and a shortage such
            // as -20 is orange red.
            TxtDiferencia.Foreground =
                caja.Diferencia == 0 ? System.Windows.Media.Brushes.White :
                caja.Diferencia > 0 ? System.Windows.Media.Brushes.LightGreen :
                System.Windows.Media.Brushes.OrangeRed;

            // Movements are fetched through CajaService using the id on the loaded record.
            DgMovimientos.ItemsSource = _cajaService.ObtenerMovimientos(caja.CajaId);
        }

        private void BtnReimprimir_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                _reportService.ImprimirComprobante(_cajaId);
            }, "Caja", "No fue posible generar la reimpresión.", "Verifique la información de la caja.", Window.GetWindow(this));
        }

        private void BtnImprimir_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The document is built before the print dialog opens, so cancelling still costs
                // one report build.
                var documento = _reportService.CrearDocumentoA4(_cajaId);

                var printDialog = new PrintDialog();
                // ShowDialog returns a nullable bool. Both false and null count as a cancel and
                // end the action without printing.
                if (printDialog.ShowDialog() != true)
                    return;

                // The cast needs the returned document to implement IDocumentPaginatorSource. The
                // job name shown in the print queue carries the session id.
                printDialog.PrintDocument(((IDocumentPaginatorSource)documento).DocumentPaginator, $"Cierre de caja SELNOLIA #{_cajaId}");
            }, "Cierre de caja", "No fue posible imprimir el cierre de caja.", "Verifique que la impresora esté disponible.", Window.GetWindow(this));
        }

        private void BtnPdf_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The suggested name uses HHmm, a 24-hour clock, unlike the 12-hour times on
                // screen.
                var dialogo = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = $"Cierre_Caja_SELNOLIA_{_cajaId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
                };

                if (dialogo.ShowDialog() != true)
                    return;

                _reportService.ExportarPdf(_cajaId, dialogo.FileName);
                // This is shown only after ExportarPdf returns. Cancelling the save dialog shows
                // nothing.
                SelnoliaMessageBox.Show("PDF generado", "El cierre de caja fue guardado correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Cierre de caja", "No fue posible guardar el PDF del cierre de caja.", "Verifique permisos de escritura o cierre el archivo si está abierto.", Window.GetWindow(this));
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container, and
            // then the click does nothing.
            NavigationService?.Navigate(new CajaPage());
        }

        private string FormatoMoneda(decimal valor)
        {
            // All amounts go through the regional profile so they share one currency format.
            return _regionalProfileService.FormatearMoneda(valor);
        }
    }
}
