/*
 * Drives the fiscal document screen: an upper grid lists sales from the register with their fiscal
 * number state, and a lower grid lists the fiscal documents prepared from them. The load methods
 * fill each grid from FacturaElectronicaService, try to restore the previous selection, and
 * refresh the summary, the notice text and the button states. Selecting a sale also selects its
 * prepared document when it has one. The actions follow a staged path: assign the next number from
 * a chosen fiscal sequence, prepare the document, then generate, validate, print or export it to
 * PDF, and record the physical signature and the delivery. Each action reloads the affected grids
 * afterwards, and every service call runs inside SafeActionService.Ejecutar together with the
 * failure texts for that step.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
using Microsoft.Win32;

namespace SELNOLIA.Desktop.Pages
{
    public partial class FacturacionElectronicaPage : Page
    {
        /// <summary>
        /// Source of the sale list, the sale detail lines and the prepared documents, and the
        /// target of every document state change made on this page.
        /// </summary>
        private readonly FacturaElectronicaService _facturaService = new();
        /// <summary>
        /// Supplies the sequence options for the assignment combo and reserves the next number for
        /// a sale.
        /// </summary>
        private readonly FiscalSequenceService _fiscalSequenceService = new();
        /// <summary>
        /// Prints or exports the A4 invoice by sale id, not by document id.
        /// </summary>
        private readonly ReceiptPrintService _receiptPrintService = new();
        /// <summary>
        /// Stays false until the constructor has loaded both grids, so filter combo events raised
        /// while the XAML is being built do not trigger reloads.
        /// </summary>
        private bool _pantallaInicializada;

        public FacturacionElectronicaPage()
        {
            InitializeComponent();

            // Sequences load before the sales, so that the first sale selected in CargarVentas is
            // evaluated against a sequence that is already chosen.
            CargarSecuenciasDisponibles();
            // Both calls set a neutral disabled state first; CargarVentas and CargarFacturas then
            // re-evaluate the buttons for whatever rows they select.
            ActualizarEstadoBotonPreparar(null);
            ActualizarEstadoBotonesDocumento(null);
            CargarVentas();
            CargarFacturas();
            _pantallaInicializada = true;
        }

        /// <summary>
        /// Reloads the sales grid using the search text and the status filter. It restores the
        /// previously selected sale when that sale is still listed, otherwise it selects the first
        /// row. It then writes the notice line with the row count and the filter name.
        /// </summary>
        private void CargarVentas()
        {
            SafeActionService.Ejecutar(() =>
            {
                var filtro = TxtBuscar.Text.Trim();
                var filtroEstado = ObtenerFiltroEstado();
                var filtroEstadoVisual = ObtenerNombreFiltroEstado();
                // The selected id is read before the grid is cleared. Clearing SelectedItem raises
                // DgVentas_SelectionChanged with no selection, which resets the summary, so
                // reading the id afterwards would always give null.
                var ventaSeleccionada = ObtenerVentaSeleccionada()?.VentaId;

                var ventas = _facturaService.ObtenerVentasParaFacturacion(filtro, filtroEstado);

                // Setting ItemsSource to null before reassigning it, and then refreshing, forces
                // the grid to rebind instead of keeping its previous view.
                DgVentas.SelectedItem = null;
                DgVentas.ItemsSource = null;
                DgVentas.ItemsSource = ventas;
                DgVentas.Items.Refresh();
                ForzarRenderDataGrid(DgVentas, ventas.Count);

                // Selection rule: the previous sale when it is found again, else the first row;
                // with no previous sale, the first row. For example, if sale 15 was selected and
                // the new filter excludes it, the first listed sale becomes selected and its
                // summary is shown.
                if (ventaSeleccionada.HasValue)
                {
                    var seleccionada = SeleccionarVentaEnGrid(ventaSeleccionada.Value);

                    if (!seleccionada && ventas.Count > 0)
                    {
                        DgVentas.SelectedItem = ventas.First();
                        DgVentas.ScrollIntoView(ventas.First());
                        ActualizarResumenVenta(ventas.First());
                    }
                }
                else if (ventas.Count > 0)
                {
                    DgVentas.SelectedItem = ventas.First();
                    DgVentas.ScrollIntoView(ventas.First());
                    ActualizarResumenVenta(ventas.First());
                }

                // An empty result leaves nothing selected, so the summary, the detail grid and the
                // prepare buttons are reset explicitly and the notice turns orange.
                if (ventas.Count == 0)
                {
                    TxtResumenVenta.Text = "Seleccione una factura para ver el resumen.";
                    DgDetalleVenta.ItemsSource = null;
                    ActualizarEstadoBotonPreparar(null);

                    TxtAvisoFiscal.Foreground = Brushes.Orange;
                    TxtAvisoFiscal.Text =
                        $"No se encontraron ventas para el filtro '{filtroEstadoVisual}'. " +
                        "Si sabe que existen ventas en Caja, use Refrescar para limpiar filtros o revise que la venta no esté anulada.";
                }
                else
                {
                    TxtAvisoFiscal.Foreground = Brushes.LightSkyBlue;
                    TxtAvisoFiscal.Text =
                        $"Ventas cargadas desde Caja: {ventas.Count} | Filtro: {filtroEstadoVisual}. " +
                        "Flujo correcto: seleccione venta, asigne NCF si falta, prepare documento fiscal, imprima y registre firma/sello físico.";
                }
            },
            "Centro fiscal documental",
            "No fue posible cargar las facturas creadas en Caja.",
            "Verifique que existan las tablas Ventas, VentaDetalles, Clientes y FacturasElectronicas.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Reloads the prepared-documents grid. The filter defaults to empty, so callers that pass
        /// nothing load without the search text, whereas CargarVentas always applies TxtBuscar.
        /// </summary>
        private void CargarFacturas(string filtro = "")
        {
            SafeActionService.Ejecutar(() =>
            {
                var seleccionadaAnterior = ObtenerSeleccionada()?.FacturaElectronicaId;
                // The filter is passed together with the fixed arguments 1 and 500.
                var facturas = _facturaService.ObtenerFacturas(filtro, 1, 500);

                DgFacturas.SelectedItem = null;
                DgFacturas.ItemsSource = null;
                DgFacturas.ItemsSource = facturas;
                DgFacturas.Items.Refresh();
                ForzarRenderDataGrid(DgFacturas, facturas.Count);

                // Short-circuit: the lookup by id runs only when a document was selected before
                // the reload.
                var restaurada = seleccionadaAnterior.HasValue && SeleccionarDocumentoEnGrid(seleccionadaAnterior.Value);

                if (!restaurada && facturas.Count > 0)
                {
                    DgFacturas.SelectedItem = facturas.First();
                    DgFacturas.ScrollIntoView(facturas.First());
                }

                // Called explicitly because the first-row case and the empty case do not go
                // through SeleccionarDocumentoEnGrid, which otherwise updates the buttons itself.
                ActualizarEstadoBotonesDocumento(ObtenerSeleccionada());
                TxtDocumentosPreparadosInfo.Text = facturas.Count == 0
                    ? "No hay documentos preparados. Seleccione una venta con NCF/e-NCF y presione Preparar, o use Preparar lote NCF."
                    : $"Documentos preparados: {facturas.Count}. Seleccione uno para validar, imprimir, guardar o registrar entrega física.";
            },
            "Centro fiscal documental",
            "No fue posible cargar los documentos fiscales.",
            "Verifique la tabla FacturasElectronicas.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Fills the assignment combo with the comprobante options that carry a ComprobanteId and
        /// drops the rest, since assigning a number needs that id. The first option is preselected,
        /// or none when the list is empty.
        /// </summary>
        private void CargarSecuenciasDisponibles()
        {
            SafeActionService.Ejecutar(() =>
            {
                var secuencias = _fiscalSequenceService.ObtenerComprobantesParaVenta()
                    .Where(x => x.ComprobanteId.HasValue)
                    .ToList();

                CmbSecuenciaAsignacion.ItemsSource = secuencias;
                // When the index changes, CmbSecuenciaAsignacion_SelectionChanged runs and
                // re-evaluates the assign and prepare buttons for the current sale.
                CmbSecuenciaAsignacion.SelectedIndex = secuencias.Count > 0 ? 0 : -1;
            },
            "Centro fiscal documental",
            "No fue posible cargar las secuencias fiscales disponibles.",
            "Revise que exista al menos una secuencia activa, vigente y con disponibilidad.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Returns null when nothing is selected; both the button state and the assign handler
        /// treat that as no sequence being available.
        /// </summary>
        private FiscalComprobanteOptionModel? ObtenerSecuenciaAsignacionSeleccionada()
        {
            return CmbSecuenciaAsignacion.SelectedItem as FiscalComprobanteOptionModel;
        }

        /// <summary>
        /// Scrolls a grid back to its top-left corner. The work is queued at Loaded priority so it
        /// runs after the layout pass that the new items cause. The scroll viewer used is the first
        /// one found in the grid's visual tree, and nothing happens if none is found.
        /// </summary>
        private static void ResetDataGridViewport(DataGrid grid)
        {
            _ = grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.UpdateLayout();

                var scrollViewer = FindVisualChild<ScrollViewer>(grid);
                scrollViewer?.ScrollToHome();
                scrollViewer?.ScrollToHorizontalOffset(0);
                scrollViewer?.ScrollToVerticalOffset(0);
            }),
            System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Makes sure a freshly bound grid is visible with a minimum height of at least 220: a
        /// MinHeight of 150 becomes 220, while one of 300 stays 300. It then lays the grid out,
        /// resets its scroll position and, for a non-empty list, queues a scroll to the first row.
        /// </summary>
        private static void ForzarRenderDataGrid(DataGrid grid, int cantidad)
        {
            grid.Visibility = Visibility.Visible;
            grid.MinHeight = Math.Max(grid.MinHeight, 220);
            grid.UpdateLayout();
            ResetDataGridViewport(grid);

            if (cantidad > 0)
            {
                // ContextIdle is a lower priority than Loaded, so this runs after the viewport
                // reset queued above. Items is checked again because the grid may have been
                // reloaded or emptied in between.
                _ = grid.Dispatcher.BeginInvoke(new Action(() =>
                {
                    grid.UpdateLayout();
                    if (grid.Items.Count > 0)
                    {
                        grid.ScrollIntoView(grid.Items[0]);
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree: each child is tested before its own descendants
        /// are searched, and the first match wins. A null parent, or a tree with no match, yields
        /// null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    return typedChild;
                }

                var nested = FindVisualChild<T>(child);

                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Value sent to the service as the status filter: the selected item's Tag when it holds
        /// text, otherwise its Content text. It returns Todas when no ComboBoxItem is selected or
        /// when Content is null.
        /// </summary>
        private string ObtenerFiltroEstado()
        {
            if (CmbFiltroEstado.SelectedItem is ComboBoxItem item)
            {
                var filtro = item.Tag?.ToString();

                if (!string.IsNullOrWhiteSpace(filtro))
                {
                    return filtro;
                }

                return item.Content?.ToString() ?? "Todas";
            }

            return "Todas";
        }

        /// <summary>
        /// Name shown to the user in notices. It uses Content only, so the value sent to the
        /// service and the name displayed can differ when an item has a Tag.
        /// </summary>
        private string ObtenerNombreFiltroEstado()
        {
            if (CmbFiltroEstado.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? "Todas";
            }

            return "Todas";
        }

        /// <summary>
        /// The as cast yields null when no row is selected; every document action checks for that
        /// before calling the service.
        /// </summary>
        private FacturaElectronicaModel? ObtenerSeleccionada()
        {
            return DgFacturas.SelectedItem as FacturaElectronicaModel;
        }

        private FacturaVentaSelectorModel? ObtenerVentaSeleccionada()
        {
            return DgVentas.SelectedItem as FacturaVentaSelectorModel;
        }

        /// <summary>
        /// Shows one sale. It fills the id and number boxes that BtnPreparar_Click reads, writes a
        /// one-line summary, recomputes the prepare and assign buttons, and loads the sale lines
        /// into the detail grid.
        /// </summary>
        private void ActualizarResumenVenta(FacturaVentaSelectorModel? venta)
        {
            if (venta == null)
            {
                TxtResumenVenta.Text = "Seleccione una factura para ver el resumen.";
                TxtAvisoFiscal.Text = "Seleccione una venta. Si no tiene NCF/e-NCF, puede asignarle una secuencia fiscal disponible antes de prepararla.";
                DgDetalleVenta.ItemsSource = null;
                ActualizarEstadoBotonPreparar(null);
                return;
            }

            TxtVentaId.Text = venta.VentaId.ToString();
            TxtENCF.Text = venta.NumeroComprobante;
            // Only the summary shows the Sin NCF text; TxtENCF receives the stored value as it is.
            var comprobante = string.IsNullOrWhiteSpace(venta.NumeroComprobante) ? "Sin NCF/e-NCF" : venta.NumeroComprobante;

            TxtResumenVenta.Text =
                $"Factura/Venta #{venta.VentaId} | Cliente: {venta.Cliente} | RNC/Cédula: {venta.RncCliente} | " +
                $"Tipo: {venta.TipoVenta} | NCF/e-NCF: {comprobante} | Total: {venta.Total:N2} | Estado fiscal: {venta.EstadoFiscal}";

            // Runs before the detail lines load, so the notice and the button states are already
            // set even if loading the lines fails.
            ActualizarEstadoBotonPreparar(venta);

            DgDetalleVenta.ItemsSource = _facturaService.ObtenerDetalleVentaParaFacturacion(venta.VentaId);
            ResetDataGridViewport(DgDetalleVenta);
        }

        /// <summary>
        /// Decides which of the two sale actions is allowed. Prepare needs a sale that has a number
        /// and is neither annulled nor already prepared. Assign needs a sale with no number that is
        /// neither annulled nor prepared, plus a selected sequence with an id. For example, an
        /// active, unprepared sale without a number and with a sequence chosen enables only Asignar
        /// NCF.
        /// </summary>
        private void ActualizarEstadoBotonPreparar(FacturaVentaSelectorModel? venta)
        {
            var tieneVenta = venta != null;
            var tieneComprobante = venta != null && !string.IsNullOrWhiteSpace(venta.NumeroComprobante);
            // Annulment is detected by matching the text Anulada, ignoring case.
            var estaAnulada = tieneVenta && string.Equals(venta!.EstadoVenta, "Anulada", StringComparison.OrdinalIgnoreCase);
            var yaPreparada = tieneVenta && venta!.FacturaElectronicaId.HasValue;
            var secuenciaSeleccionada = ObtenerSecuenciaAsignacionSeleccionada();
            var tieneSecuenciaDisponible = secuenciaSeleccionada?.ComprobanteId != null;

            var puedePreparar = tieneVenta && tieneComprobante && !estaAnulada && !yaPreparada;
            var puedeAsignar = tieneVenta && !tieneComprobante && !estaAnulada && !yaPreparada && tieneSecuenciaDisponible;

            // Disabled buttons are also dimmed to an opacity of 0.45.
            BtnPrepararSeleccionada.IsEnabled = puedePreparar;
            BtnPrepararSeleccionada.Opacity = puedePreparar ? 1.0 : 0.45;

            BtnAsignarNcf.IsEnabled = puedeAsignar;
            BtnAsignarNcf.Opacity = puedeAsignar ? 1.0 : 0.45;

            // Messages follow a fixed order of checks: no sale, no number, annulled, already
            // prepared, ready. A sale that lacks a number and is also annulled therefore gets the
            // missing-number text while assigning stays disabled.
            if (!tieneVenta)
            {
                BtnPrepararSeleccionada.ToolTip = "Seleccione una factura creada en Caja.";
                BtnAsignarNcf.ToolTip = "Seleccione una venta sin NCF/e-NCF y una secuencia fiscal disponible.";

                TxtAvisoFiscal.Foreground = Brushes.LightSkyBlue;
                TxtAvisoFiscal.Text = "Seleccione una venta. Si no tiene NCF/e-NCF, puede asignarle una secuencia fiscal disponible antes de prepararla.";
                return;
            }

            if (!tieneComprobante)
            {
                BtnPrepararSeleccionada.ToolTip = "Esta venta no tiene NCF/e-NCF.";
                BtnAsignarNcf.ToolTip = tieneSecuenciaDisponible
                    ? "Asignar el siguiente NCF/e-NCF disponible a esta venta."
                    : "No hay secuencias fiscales disponibles. Cree o active una secuencia NCF.";

                TxtAvisoFiscal.Foreground = Brushes.Orange;
                TxtAvisoFiscal.Text = tieneSecuenciaDisponible
                    ? "La venta seleccionada no tiene comprobante fiscal. Puede asignarle el siguiente NCF/e-NCF disponible y luego prepararla."
                    : "La venta seleccionada no tiene comprobante fiscal y no hay secuencias disponibles. Cree una secuencia activa antes de asignar NCF.";
                return;
            }

            if (estaAnulada)
            {
                BtnPrepararSeleccionada.ToolTip = "Las ventas anuladas no se preparan como documento fiscal.";
                BtnAsignarNcf.ToolTip = "Las ventas anuladas no pueden recibir NCF/e-NCF.";

                TxtAvisoFiscal.Foreground = Brushes.Orange;
                TxtAvisoFiscal.Text = "La venta seleccionada está anulada. No puede prepararse como documento fiscal.";
                return;
            }

            if (yaPreparada)
            {
                BtnPrepararSeleccionada.ToolTip = "Esta venta ya tiene documento fiscal preparado.";
                BtnAsignarNcf.ToolTip = "Esta venta ya fue preparada.";

                TxtAvisoFiscal.Foreground = Brushes.LightGreen;
                TxtAvisoFiscal.Text =
                    "Esta venta ya fue preparada. Seleccione el documento en la tabla inferior para imprimir, guardar PDF o revisar su estado.";
                return;
            }

            BtnPrepararSeleccionada.ToolTip = "Preparar esta venta como documento fiscal.";
            BtnAsignarNcf.ToolTip = "Esta venta ya tiene NCF/e-NCF.";

            TxtAvisoFiscal.Foreground = Brushes.LightGreen;
            TxtAvisoFiscal.Text = "La venta seleccionada tiene NCF/e-NCF y está lista para prepararse como documento fiscal.";
        }

        /// <summary>
        /// All seven document buttons share one rule: they are enabled and fully opaque only while
        /// a prepared document is selected. With a selection, the info line shows the document id,
        /// the sale id, the number and the model's visual state fields.
        /// </summary>
        private void ActualizarEstadoBotonesDocumento(FacturaElectronicaModel? factura)
        {
            var habilitado = factura != null;

            BtnGenerarXml.IsEnabled = habilitado;
            BtnValidarXml.IsEnabled = habilitado;
            BtnFirmarXml.IsEnabled = habilitado;
            BtnImprimirDocumento.IsEnabled = habilitado;
            BtnGuardarPdfDocumento.IsEnabled = habilitado;
            BtnMarcarEntregado.IsEnabled = habilitado;
            BtnHistorialDGII.IsEnabled = habilitado;

            BtnGenerarXml.Opacity = BtnGenerarXml.IsEnabled ? 1 : 0.45;
            BtnValidarXml.Opacity = BtnValidarXml.IsEnabled ? 1 : 0.45;
            BtnFirmarXml.Opacity = BtnFirmarXml.IsEnabled ? 1 : 0.45;
            BtnImprimirDocumento.Opacity = BtnImprimirDocumento.IsEnabled ? 1 : 0.45;
            BtnGuardarPdfDocumento.Opacity = BtnGuardarPdfDocumento.IsEnabled ? 1 : 0.45;
            BtnMarcarEntregado.Opacity = BtnMarcarEntregado.IsEnabled ? 1 : 0.45;
            BtnHistorialDGII.Opacity = BtnHistorialDGII.IsEnabled ? 1 : 0.45;

            if (!habilitado)
            {
                TxtDocumentoFiscalSeleccionado.Text = "Seleccione un documento fiscal preparado para continuar.";
                return;
            }

            TxtDocumentoFiscalSeleccionado.Text =
                $"Documento #{factura!.FacturaElectronicaId} | Venta #{factura.VentaId} | {factura.ENCF} | " +
                $"Estado: {factura.EstadoEnvioVisual} | Archivo: {factura.XmlVisual} | Firma/sello: {factura.FirmaVisual} | Entrega: {factura.DgiiVisual}";
        }

        /// <summary>
        /// Reloads both grids when the user changes the status filter, applying the current search
        /// text to the documents grid as well.
        /// </summary>
        private void CmbFiltroEstado_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_pantallaInicializada)
            {
                return;
            }

            CargarVentas();
            CargarFacturas(TxtBuscar.Text.Trim());
        }

        /// <summary>
        /// Re-evaluates the buttons, because assigning a number depends on a sequence being
        /// selected.
        /// </summary>
        private void CmbSecuenciaAsignacion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarEstadoBotonPreparar(ObtenerVentaSeleccionada());
        }

        /// <summary>
        /// Reserves the next number of the selected sequence for the selected sale, after the user
        /// confirms. Its checks cover the selected sale, the selected sequence and an existing
        /// number. Annulment and prior preparation are left to the service and its failure text.
        /// </summary>
        private void BtnAsignarNcf_Click(object sender, RoutedEventArgs e)
        {
            var venta = ObtenerVentaSeleccionada();
            var secuencia = ObtenerSecuenciaAsignacionSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show("Seleccione una factura", "Seleccione una venta creada en Caja antes de asignar un NCF/e-NCF.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            if (secuencia?.ComprobanteId == null)
            {
                SelnoliaMessageBox.Show("Secuencia requerida", "Seleccione una secuencia fiscal activa y con disponibilidad. Si no aparece ninguna, cree una en Secuencias NCF.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            if (!string.IsNullOrWhiteSpace(venta.NumeroComprobante))
            {
                SelnoliaMessageBox.Show("La venta ya tiene NCF/e-NCF", $"La venta #{venta.VentaId} ya tiene asignado el comprobante {venta.NumeroComprobante}.", SelnoliaMessageType.Info, Window.GetWindow(this));
                return;
            }

            // Nothing is reserved unless this call returns true.
            var confirmar = SelnoliaConfirmBox.Confirm(
                "Asignar NCF/e-NCF",
                $"Se asignará el siguiente comprobante disponible de la secuencia:\n\n{secuencia.NombreVisual}\n\n" +
                $"Venta: #{venta.VentaId}\nCliente: {venta.Cliente}\nTotal: {venta.Total:N2}\n\n" +
                "Esta operación reservará el número fiscal para esta venta.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            if (!confirmar)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                // The earlier check guarantees that ComprobanteId has a value at this point.
                var encfAsignado = _fiscalSequenceService.AsignarSiguienteNCFAventa(venta.VentaId, secuencia.ComprobanteId.Value);

                // Sequences reload first because the reservation may change what is available. The
                // sales and documents grids then reload, and the sale is reselected so its new
                // number shows in the summary and the prepare button can become enabled.
                CargarSecuenciasDisponibles();
                CargarVentas();
                CargarFacturas();
                SeleccionarVentaEnGrid(venta.VentaId);

                SelnoliaMessageBox.Show(
                    "NCF/e-NCF asignado",
                    $"La venta #{venta.VentaId} recibió el comprobante fiscal {encfAsignado}. Ahora puede preparar la factura seleccionada.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible asignar el NCF/e-NCF.",
            "Verifique que la venta no esté anulada, que no tenga comprobante y que la secuencia fiscal tenga disponibilidad.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Selects the sale with the given id among the rows currently bound, scrolls to it and
        /// refreshes the summary. It returns false when the sale is not listed, and leaves the
        /// selection untouched in that case.
        /// </summary>
        private bool SeleccionarVentaEnGrid(long ventaId)
        {
            foreach (var item in DgVentas.Items)
            {
                if (item is FacturaVentaSelectorModel venta && venta.VentaId == ventaId)
                {
                    DgVentas.SelectedItem = venta;
                    DgVentas.ScrollIntoView(venta);
                    ActualizarResumenVenta(venta);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup for the documents grid: it matches the document id and refreshes the
        /// document buttons.
        /// </summary>
        private bool SeleccionarDocumentoEnGrid(long facturaElectronicaId)
        {
            foreach (var item in DgFacturas.Items)
            {
                if (item is FacturaElectronicaModel factura && factura.FacturaElectronicaId == facturaElectronicaId)
                {
                    DgFacturas.SelectedItem = factura;
                    DgFacturas.ScrollIntoView(factura);
                    ActualizarEstadoBotonesDocumento(factura);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Variant that matches by sale id and selects the first document found for that sale. It
        /// does nothing when no document for that sale is listed.
        /// </summary>
        private void SeleccionarDocumentoPorVentaEnGrid(long ventaId)
        {
            foreach (var item in DgFacturas.Items)
            {
                if (item is FacturaElectronicaModel factura && factura.VentaId == ventaId)
                {
                    DgFacturas.SelectedItem = factura;
                    DgFacturas.ScrollIntoView(factura);
                    ActualizarEstadoBotonesDocumento(factura);
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps the document buttons and the info line in step with the lower grid's selection,
        /// including the null selection while the grid is being reloaded.
        /// </summary>
        private void DgFacturas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarEstadoBotonesDocumento(ObtenerSeleccionada());
        }

        /// <summary>
        /// Batch preparation: after the user confirms, the service call returns how many documents
        /// it prepared. A count of zero produces an info message instead of a success message. The
        /// grids reload whether or not anything was prepared.
        /// </summary>
        private void BtnPrepararLote_Click(object sender, RoutedEventArgs e)
        {
            var confirmar = SelnoliaConfirmBox.Confirm(
                "Preparar lote NCF",
                "Se crearán documentos fiscales internos para todas las ventas no anuladas que ya tienen NCF/e-NCF y todavía no están preparadas. No se hará conexión directa con DGII.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            if (!confirmar)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                var cantidad = _facturaService.PrepararFacturasPendientesDesdeVentasConNCF();

                CargarVentas();
                CargarFacturas();

                SelnoliaMessageBox.Show(
                    "Preparación fiscal completada",
                    cantidad == 0
                        ? "No había ventas con NCF/e-NCF pendientes de preparar."
                        : $"Se prepararon {cantidad} documento(s) fiscal(es) internos.",
                    cantidad == 0 ? SelnoliaMessageType.Info : SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible preparar el lote fiscal.",
            "Revise duplicados de NCF/e-NCF, ventas anuladas o registros fiscales ya preparados.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// The search applies TxtBuscar to both grids: CargarVentas reads the box itself, and
        /// CargarFacturas receives the text as its argument.
        /// </summary>
        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            CargarVentas();
            CargarFacturas(TxtBuscar.Text.Trim());
        }

        /// <summary>
        /// Clears the search and resets the status filter to its first item. Changing the index
        /// raises CmbFiltroEstado_SelectionChanged, which already reloads both grids. The loads
        /// below still run, which covers the case where the filter was already on the first item.
        /// </summary>
        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            TxtBuscar.Text = "";

            if (CmbFiltroEstado.SelectedIndex != 0)
            {
                CmbFiltroEstado.SelectedIndex = 0;
            }

            CargarVentas();
            CargarFacturas();
        }

        /// <summary>
        /// Runs inside Ejecutar because it loads the sale lines from the service. When the sale
        /// already has a document, that document is selected in the lower grid so both grids point
        /// at the same sale.
        /// </summary>
        private void DgVentas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var venta = ObtenerVentaSeleccionada();
                ActualizarResumenVenta(venta);

                if (venta != null && venta.FacturaElectronicaId.HasValue)
                {
                    SeleccionarDocumentoEnGrid(venta.FacturaElectronicaId.Value);
                }
            },
            "Centro fiscal documental",
            "No fue posible cargar el detalle de la factura seleccionada.",
            "Seleccione otra factura o verifique que la venta tenga detalles registrados.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// A double-click reaches the preparation path whatever the prepare button's enabled state,
        /// which is why PrepararDesdeSeleccion repeats the checks.
        /// </summary>
        private void DgVentas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PrepararDesdeSeleccion();
        }

        private void BtnPrepararDesdeSeleccion_Click(object sender, RoutedEventArgs e)
        {
            PrepararDesdeSeleccion();
        }

        /// <summary>
        /// Prepares the selected sale. The checks run in order: selected, has a number, not yet
        /// prepared, not annulled. Each failed check shows a message and stops before any service
        /// call. On success the grids reload, the sale is reselected, and the document id returned
        /// by the service is selected below.
        /// </summary>
        private void PrepararDesdeSeleccion()
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione una factura",
                    "Seleccione una factura creada en Caja antes de preparar el documento fiscal.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            if (string.IsNullOrWhiteSpace(venta.NumeroComprobante))
            {
                SelnoliaMessageBox.Show(
                    "Factura sin comprobante fiscal",
                    "La venta seleccionada no tiene NCF/e-NCF. Use el botón Asignar NCF para reservar el siguiente comprobante fiscal disponible y luego prepare la factura.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            if (venta.FacturaElectronicaId.HasValue)
            {
                SelnoliaMessageBox.Show(
                    "Factura ya preparada",
                    "Esta venta ya tiene un documento fiscal preparado. Seleccione el documento en la tabla inferior para imprimir, guardar PDF o revisar su estado.",
                    SelnoliaMessageType.Info,
                    Window.GetWindow(this));
                return;
            }

            if (string.Equals(venta.EstadoVenta, "Anulada", StringComparison.OrdinalIgnoreCase))
            {
                SelnoliaMessageBox.Show(
                    "Venta anulada",
                    "Las ventas anuladas no pueden prepararse como documento fiscal.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                var facturaElectronicaId = _facturaService.PrepararFacturaDesdeVenta(venta.VentaId);

                CargarVentas();
                CargarFacturas();
                SeleccionarVentaEnGrid(venta.VentaId);
                // The explicit document selection comes after reselecting the sale, so the
                // returned id is selected even if the reloaded sale row does not carry it.
                SeleccionarDocumentoEnGrid(facturaElectronicaId);

                SelnoliaMessageBox.Show(
                    "Factura preparada",
                    $"La venta #{venta.VentaId} quedó lista en el Centro fiscal documental. Documento interno: {facturaElectronicaId}.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible preparar la factura seleccionada.",
            "Revise que el comprobante no esté repetido y que la venta siga activa.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Opens the sale detail page for the selected sale. When the page is not hosted by a
        /// navigation service, GetNavigationService returns null and nothing happens.
        /// </summary>
        private void BtnVerVenta_Click(object sender, RoutedEventArgs e)
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione una factura",
                    "Seleccione una factura creada en Caja para ver su detalle completo.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            NavigationService navigationService = NavigationService.GetNavigationService(this);

            navigationService?.Navigate(new VentaDetallePage(venta.VentaId));
        }

        /// <summary>
        /// Manual path: links a sale id typed into or filled in TxtVentaId with the number in
        /// TxtENCF. The id must parse as a long and the number must not be blank; on a failed
        /// check, focus returns to the box at fault. The last three service arguments are passed
        /// empty, and both boxes are cleared only after the call succeeds.
        /// </summary>
        private void BtnPreparar_Click(object sender, RoutedEventArgs e)
        {
            if (!long.TryParse(TxtVentaId.Text.Trim(), out long ventaId))
            {
                SelnoliaMessageBox.Show(
                    "Venta requerida",
                    "Ingrese o seleccione el número de una venta cobrada.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                TxtVentaId.Focus();
                return;
            }

            var encf = TxtENCF.Text.Trim();

            if (string.IsNullOrWhiteSpace(encf))
            {
                SelnoliaMessageBox.Show(
                    "e-NCF requerido",
                    "Ingrese el NCF/e-NCF que se asignará a esta venta antes de preparar el documento fiscal.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                TxtENCF.Focus();
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _facturaService.CrearFacturaElectronica(ventaId, encf, "", "", "");

                TxtVentaId.Clear();
                TxtENCF.Clear();

                CargarVentas();
                CargarFacturas();

                SelnoliaMessageBox.Show(
                    "Documento preparado",
                    "La venta quedó vinculada al e-NCF correctamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible preparar el documento fiscal.",
            "Verifique que la venta exista, que tenga comprobante fiscal y que el e-NCF no esté repetido.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Generates the preparation file for the selected document, then reloads both grids and
        /// reselects the document so its file state refreshes.
        /// </summary>
        private void BtnGenerarXml_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            if (factura == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione documento fiscal",
                    "Seleccione un documento fiscal preparado en la tabla inferior.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _facturaService.GenerarXml(factura.FacturaElectronicaId);

                CargarVentas();
                CargarFacturas();
                SeleccionarDocumentoEnGrid(factura.FacturaElectronicaId);

                SelnoliaMessageBox.Show(
                    "Archivo fiscal generado",
                    "El archivo de preparación fiscal fue generado correctamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible generar el archivo fiscal.",
            "Revise la venta y los datos de empresa/cliente.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Shows the validation result as a summary. Entries are counted as errors or warnings by
        /// their own flags, so an entry with neither flag counts in neither total. The title and
        /// icon reflect the worst level found: any error, else any warning, else success.
        /// </summary>
        private void BtnValidarXml_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            if (factura == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione documento fiscal",
                    "Seleccione un documento fiscal preparado en la tabla inferior.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                var validaciones = _facturaService.ValidarXmlPreparacion(factura.FacturaElectronicaId);
                var errores = validaciones.Count(x => x.EsError);
                var advertencias = validaciones.Count(x => x.EsAdvertencia);

                // Only the first eight entries are listed; with 11 entries, a last line says that
                // 3 more exist.
                var detalle = string.Join(Environment.NewLine,
                    validaciones.Take(8).Select(v => $"• {v.Nivel} - {v.Campo}: {v.Mensaje}"));

                if (validaciones.Count > 8)
                {
                    detalle += $"{Environment.NewLine}• ... {validaciones.Count - 8} validación(es) adicional(es).";
                }

                SelnoliaMessageBox.Show(
                    errores > 0 ? "Validación con errores" : advertencias > 0 ? "Validación con advertencias" : "Validación correcta",
                    $"Resultado: {errores} error(es), {advertencias} advertencia(s).{Environment.NewLine}{Environment.NewLine}{detalle}",
                    errores > 0 ? SelnoliaMessageType.Error : advertencias > 0 ? SelnoliaMessageType.Warning : SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible validar los datos fiscales.",
            "Revise que la factura exista, que la venta tenga detalles y que los datos fiscales estén completos.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Records the physical signature and stamp once the user confirms that the document was
        /// printed, signed and stamped. Only the documents grid is reloaded, and the document is
        /// then reselected.
        /// </summary>
        private void BtnFirmarXml_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            if (factura == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione documento fiscal",
                    "Seleccione un documento fiscal preparado en la tabla inferior.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            var confirmar = SelnoliaConfirmBox.Confirm(
                "Firmado y sellado físico",
                $"Confirme que el documento {factura.ENCF} fue impreso, firmado y sellado físicamente antes de marcarlo en SELNOLIA.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            if (!confirmar)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _facturaService.RegistrarFirmaSelloFisico(factura.FacturaElectronicaId, "Documento impreso, firmado y sellado físicamente. Sin envío directo DGII.");

                CargarFacturas();
                SeleccionarDocumentoEnGrid(factura.FacturaElectronicaId);

                SelnoliaMessageBox.Show(
                    "Documento actualizado",
                    "El documento quedó marcado como firmado y sellado físicamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible registrar la firma/sello físico.",
            "Revise la conexión SQL y vuelva a intentarlo.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Opens the fiscal sequences page through the page's own NavigationService property; when
        /// that property is null, no navigation happens.
        /// </summary>
        private void BtnSecuencias_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new ComprobantesFiscalesPage());
        }

        /// <summary>
        /// Modal configuration window owned by this page's window; nothing is reloaded after it
        /// closes.
        /// </summary>
        private void BtnConfigurarDgii_Click(object sender, RoutedEventArgs e)
        {
            DgiiConfigurationWindow window = new()
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Prints the A4 invoice for the document's sale, then records the document as printed for
        /// physical delivery. Both steps run in that order inside one Ejecutar, so a print failure
        /// skips the record.
        /// </summary>
        private void BtnImprimirDocumento_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            if (factura == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione documento fiscal",
                    "Seleccione un documento fiscal preparado en la tabla inferior.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _receiptPrintService.ImprimirFacturaA4(factura.VentaId, Window.GetWindow(this));
                _facturaService.MarcarDocumentoFiscalFisico(
                    factura.FacturaElectronicaId,
                    "Impreso para entrega física",
                    "Documento fiscal impreso en A4 para firma, sello y entrega física.");

                CargarFacturas();
                SeleccionarDocumentoEnGrid(factura.FacturaElectronicaId);

                SelnoliaMessageBox.Show(
                    "Documento impreso",
                    "El documento fiscal fue enviado a la impresora y quedó registrado como impreso para entrega física.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible imprimir el documento fiscal.",
            "Verifique la impresora o intente guardar el documento como PDF.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Asks for a target file first, and cancelling leaves everything unchanged. The suggested
        /// name joins the document number with the current time to the minute, so two saves within
        /// the same minute propose the same name. The export runs before the record, so a failed
        /// export skips the record.
        /// </summary>
        private void BtnGuardarPdfDocumento_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            if (factura == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione documento fiscal",
                    "Seleccione un documento fiscal preparado en la tabla inferior.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SaveFileDialog dialog = new()
            {
                Filter = "PDF A4 (*.pdf)|*.pdf",
                FileName = $"DocumentoFiscal_{factura.ENCF}_{DateTime.Now:yyyyMMddHHmm}.pdf"
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _receiptPrintService.ExportarFacturaA4Pdf(factura.VentaId, dialog.FileName);
                _facturaService.RegistrarPdfDocumentoFiscal(
                    factura.FacturaElectronicaId,
                    dialog.FileName,
                    $"Documento fiscal guardado como PDF: {dialog.FileName}");

                CargarFacturas();
                SeleccionarDocumentoEnGrid(factura.FacturaElectronicaId);

                SelnoliaMessageBox.Show(
                    "PDF generado",
                    "El documento fiscal fue guardado correctamente como PDF.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible guardar el PDF fiscal.",
            "Verifique permisos de carpeta o seleccione otra ubicación.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Records the delivery after the user confirms. Like the signature step, it reloads only
        /// the documents grid and then reselects the document.
        /// </summary>
        private void BtnMarcarEntregado_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            if (factura == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione documento fiscal",
                    "Seleccione un documento fiscal preparado en la tabla inferior.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            var confirmar = SelnoliaConfirmBox.Confirm(
                "Marcar entregado",
                $"Confirme que el documento {factura.ENCF} fue entregado o llevado físicamente.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            if (!confirmar)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _facturaService.MarcarDocumentoFiscalEntregado(
                    factura.FacturaElectronicaId,
                    "Documento entregado/llevado físicamente. Sin conexión directa DGII.");

                CargarFacturas();
                SeleccionarDocumentoEnGrid(factura.FacturaElectronicaId);

                SelnoliaMessageBox.Show(
                    "Entrega registrada",
                    "SELNOLIA registró la entrega física del documento fiscal.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            },
            "Centro fiscal documental",
            "No fue posible registrar la entrega física.",
            "Revise la conexión SQL y vuelva a intentarlo.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Opens the transmission history modally, passing the selected document id, or null when
        /// no document is selected.
        /// </summary>
        private void BtnHistorialDGII_Click(object sender, RoutedEventArgs e)
        {
            var factura = ObtenerSeleccionada();

            DgiiTransmissionHistoryWindow window = new(factura?.FacturaElectronicaId)
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }
    }
}
