/*
 * Lists sales history from VentaHistorialService with a search box, and acts on the selected row:
 * opening its detail, printing an A4 invoice or 88 mm receipt, exporting the A4 invoice to PDF and
 * annulling the sale. ProductScanInput is attached to the search box and triggers the same search
 * as the button. Most actions run inside SafeActionService.Ejecutar with a title, error message
 * and hint; the 88 mm reprint does not. Each action reads the row through ObtenerVentaSeleccionada
 * and shows a warning when it is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class VentasHistorialPage : Page
    {
        private readonly VentaHistorialService _historialService =
            new VentaHistorialService();

        public VentasHistorialPage()
        {
            InitializeComponent();

            // The callback calls BtnBuscar_Click with a new RoutedEventArgs, so a scan runs the
            // same trimmed search as the button.
            ProductScanInput.Attach(TxtBuscar, () =>
                BtnBuscar_Click(this, new RoutedEventArgs()));

            CargarVentas();
        }

        /// <summary>
        /// Replaces the grid's ItemsSource with the history for filtro; an empty string is passed
        /// on refresh and after annulling.
        /// </summary>
        private void CargarVentas(string filtro = "")
        {
            DgVentas.ItemsSource =
                _historialService.ObtenerHistorial(filtro);
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a VentaModel.
        /// </summary>
        private VentaModel? ObtenerVentaSeleccionada()
        {
            return DgVentas.SelectedItem as VentaModel;
        }

        /// <summary>
        /// Shared by the button and the double-click; uses the single-argument VentaDetallePage
        /// constructor, so the detail opens in local mode.
        /// </summary>
        private void AbrirDetalle()
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione venta",
                    "Debe seleccionar una venta.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                return;
            }

            // With no NavigationService the null-conditional call does nothing.
            NavigationService?.Navigate(
                new VentaDetallePage(
                    venta.VentaId));
        }

        private void BtnBuscar_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    CargarVentas(TxtBuscar.Text.Trim());
                },
                "Ventas",
                "No fue posible buscar ventas.",
                "Verifique el criterio de búsqueda.",
                Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    TxtBuscar.Text = "";
                    CargarVentas();
                },
                "Ventas",
                "No fue posible refrescar ventas.",
                "Intente nuevamente.",
                Window.GetWindow(this));
        }

        private void BtnVerDetalle_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    AbrirDetalle();
                },
                "Ventas",
                "No fue posible abrir el detalle.",
                "Seleccione una venta válida.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// Opens the detail of whatever row is selected when the double-click happens.
        /// </summary>
        private void DgVentas_MouseDoubleClick(
            object sender,
            MouseButtonEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    AbrirDetalle();
                },
                "Ventas",
                "No fue posible abrir el detalle.",
                "Seleccione una venta válida.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// The selection is checked before Ejecutar, so only the print call is covered by its error
        /// message.
        /// </summary>
        private void BtnImprimirA4_Click(
            object sender,
            RoutedEventArgs e)
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione venta",
                    "Debe seleccionar una venta para imprimir el reporte A4.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                return;
            }

            SafeActionService.Ejecutar(
                () =>
                {
                    var printService = new ReceiptPrintService();

                    printService.ImprimirFacturaA4(
                        venta.VentaId,
                        Window.GetWindow(this));
                },
                "Ventas",
                "No fue posible imprimir el reporte A4 de la venta.",
                "Verifique impresora, permisos y que la venta tenga detalle.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// The 88 mm reprint runs outside Ejecutar.
        /// </summary>
        private void BtnReimprimir_Click(
            object sender,
            RoutedEventArgs e)
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione venta",
                    "Debe seleccionar una venta para reimprimir.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                return;
            }

            var printService = new ReceiptPrintService();

            printService.ImprimirVenta88Mm(
                venta.VentaId,
                Window.GetWindow(this));
        }

        /// <summary>
        /// Asks for a target file, then exports; for sale 125 the suggested name is
        /// Factura_A4_SELNOLIA_125_ followed by the current date and time as yyyyMMdd_HHmm.
        /// </summary>
        private void BtnGuardarPdf_Click(
            object sender,
            RoutedEventArgs e)
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione venta",
                    "Debe seleccionar una venta para guardar la factura en PDF.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                return;
            }

            SafeActionService.Ejecutar(
                () =>
                {
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "PDF (*.pdf)|*.pdf",
                        FileName =
                            $"Factura_A4_SELNOLIA_{venta.VentaId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
                    };

                    // ShowDialog returns a nullable bool; cancelling gives false, so nothing is
                    // written and no message is shown.
                    if (dialog.ShowDialog() != true)
                    {
                        return;
                    }

                    var printService = new ReceiptPrintService();

                    printService.ExportarFacturaA4Pdf(
                        venta.VentaId,
                        dialog.FileName);

                    SelnoliaMessageBox.Show(
                        "PDF generado",
                        "La factura A4 fue guardada correctamente en PDF.",
                        SelnoliaMessageType.Success,
                        Window.GetWindow(this));
                },
                "Ventas",
                "No fue posible guardar la factura en PDF.",
                "Verifique permisos de escritura o cierre el archivo si está abierto.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// Unlike the print handlers, the selection check here runs inside Ejecutar.
        /// </summary>
        private void BtnAnular_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    var venta = ObtenerVentaSeleccionada();

                    if (venta == null)
                    {
                        SelnoliaMessageBox.Show(
                            "Seleccione venta",
                            "Debe seleccionar una venta para anular.",
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));

                        return;
                    }

                    var ventaService = new VentaService();

                    int usuarioId =
                        SessionService.UsuarioId;

                    // The session branch is used when its SucursalId is positive, otherwise the
                    // sale's own. For example, a session value of 0 and a sale branch of 3 send 3.
                    int sucursalId =
                        SessionService.SucursalId > 0
                            ? SessionService.SucursalId
                            : venta.SucursalId;

                    ventaService.AnularVenta(
                        venta.VentaId,
                        usuarioId,
                        sucursalId);

                    // Reloads without a filter even if TxtBuscar still holds text.
                    CargarVentas();

                    SelnoliaMessageBox.Show(
                        "Operación realizada",
                        "La venta fue anulada correctamente.",
                        SelnoliaMessageType.Success,
                        Window.GetWindow(this));
                },
                "Ventas",
                "No fue posible anular la venta.",
                "Verifique que la venta no esté anulada.",
                Window.GetWindow(this));
        }
    }
}
