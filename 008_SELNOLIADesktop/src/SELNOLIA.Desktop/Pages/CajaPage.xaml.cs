/*
 * Runs the point-of-sale cash register screen: it opens and closes a register session, builds a
 * cart of product lines and charges the cart as a cash or credit sale. Products come in through
 * the search box (typed or scanned), the catalog dialog, a loaded pre-sale or a quotation passed
 * to the second constructor. Each line's tax and total are computed once, when the line is added,
 * and CalcularTotales only sums them. The fields _cajaActual, _preventaEnCobroId,
 * _cotizacionEnCobroId and _cobrando carry state between handlers: most actions stop when no
 * register is open, and charging links the sale to whichever pre-sale or quotation was loaded.
 * After a charge or a cancel, LimpiarVenta resets the cart and those links and releases a pending
 * pre-sale, and most actions send focus back to the search box so scanning can continue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class CajaPage : Page
{
    /// <summary>
    /// Every service is constructed with the page, not injected, so each new CajaPage instance
    /// works with its own set of service objects.
    /// </summary>
    private readonly CajaService _cajaService = new();
    private readonly ProductService _productService = new();
    private readonly VentaService _ventaService = new();
    private readonly InventoryService _inventoryService = new();
    private readonly ConfiguracionInicialService _configService = new();
    private readonly ClienteService _clienteService = new();
    private readonly ReceiptPrintService _receiptPrintService = new();
    private readonly FiscalSequenceService _fiscalSequenceService = new();
    private readonly PreventaService _preventaService = new();
    private readonly SalesWorkflowConfigurationService _salesWorkflowConfigurationService = new();
    private readonly PermissionService _permissionService = new();
    private readonly ClientePrecioCreditoService _clientePrecioCreditoService = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    private readonly LocalizationService _localizationService = new();

    /// <summary>
    /// Cart lines bound to DgDetalle. Every figure in the totals panel is summed from these lines,
    /// so each add or remove here is followed by a call to CalcularTotales.
    /// </summary>
    private readonly ObservableCollection<CajaItemModel> _items = new();
    /// <summary>
    /// Open register session for the current user and branch, or null when none is open. CargarCaja
    /// refreshes it, and adding products, loading pre-sales, charging, closing and returns all
    /// check it first.
    /// </summary>
    private CajaModel? _cajaActual;
    /// <summary>
    /// Id of the pre-sale currently loaded into the cart. When it is set, charging validates the
    /// pre-sale before saving and completes it afterward, and LimpiarVenta releases it if the cart
    /// is cleared without a charge.
    /// </summary>
    private long? _preventaEnCobroId;
    /// <summary>
    /// Seller id copied from the loaded pre-sale; it is set and cleared together with
    /// _preventaEnCobroId.
    /// </summary>
    private int? _preventaVendedorUsuarioId;
    /// <summary>
    /// Set for the whole duration of a charge so that another F1, Enter or click returns at once
    /// instead of starting a second charge; it also blocks opening returns.
    /// </summary>
    private bool _cobrando;
    /// <summary>
    /// Quotation id set by the quotation constructor and passed to RegistrarVentaDesdeCaja. Loading
    /// a pre-sale or clearing the sale resets it, so a sale links at most one source.
    /// </summary>
    private long? _cotizacionEnCobroId;

    public CajaPage()
    {
        InitializeComponent();
        // Hooks scanner input on the search box so that a completed scan takes the same path as
        // pressing the add button.
        SELNOLIA.Desktop.Helpers.ProductScanInput.Attach(TxtBuscarProducto, () => BtnAgregarProducto_Click(this, new RoutedEventArgs()), true);
        AplicarIdioma();

        // Binding the observable collection lets the grid follow every add, remove and clear
        // without a manual refresh.
        DgDetalle.ItemsSource = _items;
        TxtCajero.Text = $"{_localizationService.T("Cash.Cashier")}: {SessionService.NombreCompleto}";
        // The date is formatted once at construction and is not refreshed while the page stays
        // open.
        TxtFecha.Text = $"{_localizationService.T("Cash.Date")}: {DateTime.Now:dd/MM/yyyy hh:mm tt}";

        Loaded += CajaPage_Loaded;
        Unloaded += CajaPage_Unloaded;
        // handledEventsToo: true lets this handler see clicks from every button, even when the
        // button's own handler has already marked the event handled, so focus can return to the
        // search box after any button.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(CajaButton_Click), handledEventsToo: true);

        // Order matters: the sale type combo gets its items and selection first, and CargarCaja
        // runs before the pre-sales list. CargarCaja throws through ObtenerUsuarioId when there is
        // no user session, so the page cannot be built without one. CalcularTotales then shows
        // zeros for the empty cart.
        InicializarTipoVenta();
        CargarClientes();
        CargarComprobantes();
        CargarCaja();
        CargarPreventasPendientes();
        CalcularTotales();
        LimpiarProductoActual();
    }

    /// <summary>
    /// Chaining to the default constructor means the register, customers, receipts and totals are
    /// already set up before the quotation lines are copied in. A quotation with no lines throws,
    /// so no page is created for it.
    /// </summary>
    public CajaPage(long cotizacionId) : this()
    {
        var cotizacionService = new CotizacionService();
        var cotizacion = cotizacionService.ObtenerParaCaja(cotizacionId);
        var detalle = cotizacionService.ObtenerDetalle(cotizacionId);

        if (detalle.Count == 0)
            throw new InvalidOperationException("La cotizacion no tiene productos.");

        CmbCliente.SelectedValue = cotizacion.ClienteId;

        // Quotation lines are copied as stored, with their own tax and line total, without a stock
        // check or a recalculation; stock is checked for the whole cart later, when
        // ObtenerFaltantesInventario runs during the charge.
        foreach (var linea in detalle)
        {
            _items.Add(new CajaItemModel
            {
                ProductoId = linea.ProductoId,
                Codigo = linea.CodigoProducto,
                Descripcion = linea.Producto,
                Cantidad = linea.Cantidad,
                Precio = linea.Precio,
                Descuento = linea.Descuento,
                Impuesto = linea.Impuesto,
                TotalLinea = linea.TotalLinea
            });
        }

        // Kept so that RegistrarVentaDesdeCaja links the resulting sale to this quotation; the
        // lines above are added first, then totals are recalculated.
        _cotizacionEnCobroId = cotizacionId;
        CalcularTotales();
    }

    /// <summary>
    /// Fills every fixed label, header and button text from localization keys. It runs only from
    /// the constructor, so a language change shows up on a newly created page.
    /// </summary>
    private void AplicarIdioma()
    {
        TxtTituloCaja.Text = _localizationService.T("Cash.Title");
        TxtSubtituloCaja.Text = _localizationService.T("Cash.Subtitle");
        TxtAtajosCaja.Text = _localizationService.T("Cash.Shortcuts");
        TxtEscanearCodigo.Text = _localizationService.T("Cash.ScanBarcode");
        TxtBuscarProducto.ToolTip = _localizationService.T("Cash.SearchTooltip");
        TxtCantidadLabel.Text = _localizationService.T("Cash.Quantity");
        TxtPrecioLabel.Text = _localizationService.T("Cash.Price");
        TxtDescuentoLabel.Text = _localizationService.T("Cash.Discount");
        BtnAgregarProducto.Content = _localizationService.T("Common.Search");
        TxtClienteLabel.Text = _localizationService.T("Cash.Customer");
        TxtTipoVentaLabel.Text = _localizationService.T("Cash.SaleType");
        ItemTipoContado.Content = _localizationService.T("Cash.CashSale");
        ItemTipoCredito.Content = _localizationService.T("Cash.CreditSale");
        TxtComprobanteFiscalLabel.Text = _localizationService.T("Cash.FiscalReceipt");
        TxtInicialLabel.Text = _localizationService.T("Ui.OpeningFloat");
        TxtContadoLabel.Text = _localizationService.T("Ui.ClosingCash");
        TxtMontoContado.ToolTip = _localizationService.T("Ui.CountAllCash");
        BtnAbrirCaja.Content = _localizationService.T("Cash.OpenButton");
        BtnCerrarCaja.Content = _localizationService.T("Cash.CloseButton");
        BtnHistorialCaja.Content = _localizationService.T("Cash.History");
        TxtPreventasPendientes.Text = _localizationService.T("Cash.PendingPresales");
        ColPreventaCliente.Header = _localizationService.T("Cash.Customer");
        ColPreventaTotal.Header = _localizationService.T("Cash.Total");
        BtnCargarPreventa.Content = _localizationService.T("Cash.Load");
        BtnRefrescarPreventas.Content = _localizationService.T("Common.Refresh");
        ColCodigo.Header = _localizationService.T("Cash.Code");
        ColProducto.Header = _localizationService.T("Cash.Product");
        ColCantidad.Header = _localizationService.T("Ui.QtyShort");
        ColPrecio.Header = _localizationService.T("Cash.Price");
        ColDescuento.Header = _localizationService.T("Ui.DiscountShort");
        TxtProductoActualTitulo.Text = _localizationService.T("Cash.CurrentProduct");
        TxtProductoActualPlaceholder.Text = _localizationService.T("Cash.NoImage");
        TxtTotalesVentaTitulo.Text = _localizationService.T("Cash.SaleTotals");
        TxtTotalTitulo.Text = _localizationService.T("Cash.Total");
        TxtPagoLabel.Text = _localizationService.T("Cash.Payment");
        TxtRecibidoLabel.Text = _localizationService.T("Cash.Received");
        // The F1 and F2 prefixes match the keys handled in CajaPage_PreviewKeyDown.
        BtnCobrar.Content = $"F1 {_localizationService.T("Cash.Charge")}";
        BtnLimpiar.Content = _localizationService.T("Cash.Cancel");
        BtnBuscarCaja.Content = $"F2 {_localizationService.T("Common.Search")}";
        BtnDescuentoCaja.Content = _localizationService.T("Cash.Discount");
        BtnClienteCaja.Content = _localizationService.T("Cash.Customer");
        BtnImprimirCaja.Content = _localizationService.T("Cash.Print");
        // The payment combo is localized by the service; CodigoMetodoPago reads each item's Tag,
        // not its displayed text, so translations do not change the method code.
        _localizationService.ApplyTo(CmbMetodoPago);
    }

    /// <summary>
    /// Maps the selected payment item's Tag to the method code sent with the sale. Only three tag
    /// values are accepted; no selection, a missing Tag or any other value throws, which stops
    /// BtnCobrar_Click before anything is saved.
    /// </summary>
    private static string CodigoMetodoPago(ComboBoxItem? item) =>
        (item?.Tag as string) switch
        {
            "Efectivo" => "Efectivo",
            "Tarjeta" => "Tarjeta",
            "Transferencia" => "Transferencia",
            _ => throw new InvalidOperationException("Seleccione un metodo de pago valido.")
        };

    /// <summary>
    /// Adds the two sale types only when the combo has no items, and selects the first entry when
    /// nothing is selected. Position matters: ObtenerTipoVentaSeleccionado treats index 1 as
    /// credit, so the accented display text is never compared.
    /// </summary>
    private void InicializarTipoVenta()
    {
        if (CmbTipoVenta.Items.Count == 0)
        {
            CmbTipoVenta.Items.Add(new ComboBoxItem { Content = "Contado" });
            CmbTipoVenta.Items.Add(new ComboBoxItem { Content = "Crédito" });
        }

        if (CmbTipoVenta.SelectedIndex < 0)
            CmbTipoVenta.SelectedIndex = 0;
    }

    /// <summary>
    /// Can fire while the XAML loads, before the other named controls are assigned, which is why
    /// each control is null-checked. A credit sale disables the received amount and resets it to
    /// zero because no cash is taken at the counter; the text change also triggers CalcularTotales,
    /// so the change shown drops to zero.
    /// </summary>
    private void CmbTipoVenta_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var esCredito = ObtenerTipoVentaSeleccionado().Equals("Credito", StringComparison.OrdinalIgnoreCase);

        if (CmbCliente != null)
            CmbCliente.IsEnabled = true;

        if (TxtMontoRecibido != null)
            TxtMontoRecibido.IsEnabled = !esCredito;

        if (esCredito && TxtMontoRecibido != null)
            TxtMontoRecibido.Text = "0.00";
    }

    /// <summary>
    /// Reloads fiscal receipt options each time the drop-down opens, so sequences set up elsewhere
    /// appear without reopening the page, and keeps the current choice when it still exists.
    /// </summary>
    private void CmbComprobante_DropDownOpened(object? sender, EventArgs e)
    {
        CargarComprobantes(preservarSeleccion: true);
    }

    /// <summary>
    /// Decided by index only: 1 gives "Credito", and any other index, including -1 when nothing is
    /// selected, gives "Contado".
    /// </summary>
    private string ObtenerTipoVentaSeleccionado()
    {
        return CmbTipoVenta.SelectedIndex == 1 ? "Credito" : "Contado";
    }

    /// <summary>
    /// Subscribes to window activation so the search box regains focus when the user switches back
    /// to this window; CajaPage_Unloaded removes the same handler, so each load adds exactly one
    /// subscription.
    /// </summary>
    private void CajaPage_Loaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window != null)
            window.Activated += Window_Activated;

        EnfocarBusqueda();
    }

    private void CajaPage_Unloaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window != null)
            window.Activated -= Window_Activated;
    }

    private void Window_Activated(object? sender, EventArgs e)
    {
        EnfocarBusqueda();
    }

    /// <summary>
    /// Lenient parse used for cart inputs and the received amount: it tries the invariant culture,
    /// then the current culture, and returns 0 when both fail. Callers treat 0 as "use the
    /// default", so "abc" as a quantity becomes 1 and as a price becomes the product's price.
    /// </summary>
    private decimal LeerDecimal(string valor)
    {
        if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            return result;

        if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
            return result;

        return 0;
    }

    /// <summary>
    /// Strict parse for register amounts: invariant culture, only digits, one decimal point and
    /// surrounding spaces. "1,000" throws because thousands separators are not allowed, and
    /// "100.505" throws because rounding to two decimals changes it; "100.5" is accepted as 100.5.
    /// </summary>
    private static decimal LeerImporteCaja(string text)
    {
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var amount) || amount < 0 || decimal.Round(amount, 2) != amount)
            throw new ArgumentException("Indique un importe valido, sin separadores de miles y con hasta dos decimales.");
        return amount;
    }

    /// <summary>
    /// Every register and sale operation needs a logged-in user; without one this throws instead of
    /// sending an id of zero to the services.
    /// </summary>
    private int ObtenerUsuarioId()
    {
        if (SessionService.UsuarioId <= 0)
            throw new InvalidOperationException("No hay una sesión de usuario activa para operar caja.");

        return SessionService.UsuarioId;
    }

    private int ObtenerSucursalId()
    {
        // Uses the session branch when it is positive and otherwise falls back to the configured
        // main branch, so register lookups and stock checks always receive a branch id.
        return SessionService.SucursalId > 0 ? SessionService.SucursalId : _configService.ObtenerSucursalPrincipalId();
    }

    private void BtnNuevoCliente_Click(object sender, RoutedEventArgs e)
    {
        // When the page is not hosted in a navigation container, GetNavigationService returns null
        // and the ?. makes the click do nothing.
        SafeActionService.Ejecutar(() => System.Windows.Navigation.NavigationService.GetNavigationService(this)?.Navigate(new ClientesPage()), "Caja", "No fue posible abrir Clientes.", "Abra el módulo Clientes desde el menú principal.", Window.GetWindow(this));
    }

    private void CargarClientes()
    {
        try
        {
            // Display and value paths make CmbCliente.SelectedValue return ClienteId, which
            // ObtenerClienteSeleccionadoId converts to an int.
            CmbCliente.DisplayMemberPath = "Nombre";
            CmbCliente.SelectedValuePath = "ClienteId";
            // An empty filter asks for all customers, and only active ones are kept. On failure
            // the error is logged and the combo keeps its previous contents, so selling can go on
            // without a customer list.
            CmbCliente.ItemsSource = _clienteService
                .ObtenerClientes("")
                .Where(x => x.Activo)
                .ToList();
        }
        catch (Exception ex)
        {
            new SystemLogService().Error("Caja", "No fue posible cargar clientes en caja.", ex);
        }
    }

    private void CargarComprobantes(bool preservarSeleccion = false)
    {
        try
        {
            var combo = CmbComprobante;
            if (combo == null)
                return;

            // Captured before ItemsSource is replaced, because replacing the source drops the
            // selection. The placeholder option has a null id, so it leaves nothing to preserve.
            var seleccionadoActual = combo.SelectedValue != null
                ? Convert.ToInt32(combo.SelectedValue)
                : (int?)null;

            var comprobantes = _fiscalSequenceService.ObtenerComprobantesParaVenta();
            // When no receipt sequence is available, one placeholder with a null id is added, so
            // the combo is never empty and the sale is saved with no fiscal receipt.
            if (comprobantes.Count == 0)
            {
                comprobantes.Add(new FiscalComprobanteOptionModel
                {
                    ComprobanteId = null,
                    TipoComprobante = _localizationService.T("Cash.NoFiscalReceipt")
                });
            }

            combo.DisplayMemberPath = "NombreVisual";
            combo.SelectedValuePath = "ComprobanteId";
            combo.ItemsSource = comprobantes;

            // The previous choice is restored only on a drop-down refresh and only when that id is
            // still offered; otherwise the first option is selected.
            if (preservarSeleccion && seleccionadoActual.HasValue && comprobantes.Any(x => x.ComprobanteId == seleccionadoActual.Value))
                combo.SelectedValue = seleccionadoActual.Value;
            else
                combo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // On any failure the combo falls back to the single no-receipt placeholder, so a
            // charge can still proceed without a fiscal receipt.
            new SystemLogService().Error("Caja", "No fue posible cargar comprobantes fiscales en caja.", ex);
            CmbComprobante.DisplayMemberPath = "NombreVisual";
            CmbComprobante.SelectedValuePath = "ComprobanteId";
            CmbComprobante.ItemsSource = new List<FiscalComprobanteOptionModel>
            {
                new()
                {
                    ComprobanteId = null,
                    TipoComprobante = _localizationService.T("Cash.NoFiscalReceipt")
                }
            };
            CmbComprobante.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Asks the service for the open session of this user and branch and sets the controls from the
    /// result. Once a session is open the opening float is read-only and the counted-cash field is
    /// enabled, and the open and close buttons are never enabled together. It runs again after
    /// opening, closing, a failed close and every sale, so the screen follows the stored state.
    /// </summary>
    private void CargarCaja()
    {
        _cajaActual = _cajaService.ObtenerCajaAbierta(ObtenerUsuarioId(), ObtenerSucursalId());

        TxtMontoInicial.IsReadOnly = _cajaActual != null;
        TxtMontoContado.IsEnabled = _cajaActual != null;
        BtnAbrirCaja.IsEnabled = _cajaActual == null;
        BtnCerrarCaja.IsEnabled = _cajaActual != null;

        if (_cajaActual != null)
            TxtMontoInicial.Text = _cajaActual.MontoInicial.ToString("0.00", CultureInfo.InvariantCulture);

        if (_cajaActual == null)
        {
            TxtCaja.Text = $"{_localizationService.T("Cash.Register")}: {_localizationService.T("Cash.NotOpen")}";
            TxtEstado.Text = $"{_localizationService.T("Cash.Status")}: {_localizationService.T("Cash.Closed")}";
            TxtEstado.Foreground = Brushes.OrangeRed;
            return;
        }

        TxtCaja.Text = $"{_localizationService.T("Cash.Register")}: #{_cajaActual.CajaId}";
        TxtEstado.Text = $"{_localizationService.T("Cash.Status")}: {_localizationService.T("Cash.Open")}";
        TxtEstado.Foreground = Brushes.LimeGreen;
    }

    private void CargarPreventasPendientes()
    {
        try
        {
            // The pre-sale panel appears only when the sales workflow allows counter pre-sales and
            // the user holds the permission. Otherwise the grid source is also cleared, so a row
            // loaded earlier cannot still be picked. Errors are logged and the panel keeps its
            // previous state.
            var config = _salesWorkflowConfigurationService.Obtener();
            bool puedeCobrarPreventas = _permissionService.TienePermiso(SessionService.UsuarioId, "Caja", "CobrarPreventa", "Administrar");
            if (!config.PermitePreventaMostrador || !puedeCobrarPreventas)
            {
                BrdPreventasPendientes.Visibility = Visibility.Collapsed;
                DgPreventasPendientes.ItemsSource = null;
                return;
            }

            BrdPreventasPendientes.Visibility = Visibility.Visible;
            DgPreventasPendientes.ItemsSource = _preventaService.ObtenerPendientesCaja(ObtenerSucursalId());
        }
        catch (Exception ex)
        {
            new SystemLogService().Error("Caja", "No fue posible cargar preventas pendientes.", ex);
        }
    }

    private void BtnRefrescarPreventas_Click(object sender, RoutedEventArgs e)
    {
        CargarPreventasPendientes();
    }

    private void DgPreventasPendientes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        CargarPreventaSeleccionada();
    }

    private void BtnCargarPreventa_Click(object sender, RoutedEventArgs e)
    {
        CargarPreventaSeleccionada();
    }

    /// <summary>
    /// Loads the selected pending pre-sale into the cart. It needs a PreventaCajaModel row and an
    /// open register, and asks before replacing a non-empty cart. The lines come from
    /// ObtenerParaCobro, and the customer is taken from the pre-sale or cleared. The pending list
    /// is then reloaded.
    /// </summary>
    private void CargarPreventaSeleccionada()
    {
        var seleccion = DgPreventasPendientes.SelectedItem;
        if (seleccion is not PreventaCajaModel preventa)
        {
            SelnoliaMessageBox.Show("Seleccione preventa", "Debe seleccionar una preventa enviada a caja.", owner: Window.GetWindow(this));
            return;
        }

        SafeActionService.Ejecutar(() =>
        {
            if (_cajaActual == null)
            {
                SelnoliaMessageBox.Show("Caja no abierta", "Debe abrir caja antes de cargar una preventa.", owner: Window.GetWindow(this));
                return;
            }

            if (_items.Count > 0)
            {
                var continuar = SelnoliaConfirmBox.Confirm(
                    "Reemplazar venta actual",
                    "La caja tiene productos en pantalla. Si carga esta preventa se limpiará el carrito actual.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                if (!continuar) return;
            }

            var cargada = _preventaService.ObtenerParaCobro(preventa.PreventaId);
            // The cart is cleared only after ObtenerParaCobro has returned, so a failed load
            // leaves the current cart untouched.
            _items.Clear();

            foreach (var item in cargada.Items)
            {
                // The product lookup supplies only the display code; when the product is not found
                // the code is empty, and price, tax and total still come from the pre-sale line.
                var producto = _productService.ObtenerProductoPorId(item.ProductoId);
                _items.Add(new CajaItemModel
                {
                    ProductoId = item.ProductoId,
                    Codigo = producto?.Codigo ?? "",
                    Descripcion = item.Producto,
                    Cantidad = item.Cantidad,
                    Precio = item.Precio,
                    Descuento = item.Descuento,
                    Impuesto = item.Impuesto,
                    TotalLinea = item.TotalLinea
                });
            }

            _preventaEnCobroId = cargada.PreventaId;
            // The quotation link is dropped so the sale is tied only to this pre-sale.
            _cotizacionEnCobroId = null;
            _preventaVendedorUsuarioId = cargada.VendedorUsuarioId;
            if (cargada.ClienteId.HasValue)
                CmbCliente.SelectedValue = cargada.ClienteId.Value;
            else
                CmbCliente.SelectedIndex = -1;

            CalcularTotales();
            CargarPreventasPendientes();
            TxtProductoActualAlerta.Text = $"Preventa #{cargada.PreventaId} cargada. Revise datos y cobre normalmente.";
            TxtProductoActualAlerta.Foreground = Brushes.LightSkyBlue;
            EnfocarBusqueda();
        }, "Caja", "No fue posible cargar la preventa.", "Verifique que la preventa siga pendiente y que caja esté abierta.", Window.GetWindow(this));
    }

    private void BtnAbrirCaja_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes first, so a session opened elsewhere for the same user and branch is detected
        // instead of opening a second one.
        CargarCaja();

        if (_cajaActual != null)
        {
            SelnoliaMessageBox.Show("Caja ya abierta", "Ya hay una caja abierta para este usuario y sucursal.", SelnoliaMessageType.Info, Window.GetWindow(this));
            EnfocarBusqueda();
            return;
        }

        SafeActionService.Ejecutar(() =>
        {
            var amount = LeerImporteCaja(TxtMontoInicial.Text);
            // The object is discarded; if its constructor throws for this amount, AbrirCaja is
            // never reached.
            _ = new CashHandover(amount, amount);
            _cajaService.AbrirCaja(ObtenerUsuarioId(), ObtenerSucursalId(), amount);
            CargarCaja();
            SelnoliaMessageBox.Show("Caja abierta", "La caja fue abierta correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
        }, "Caja", "No fue posible abrir la caja.", "Verifique empresa, sucursal y usuario.", Window.GetWindow(this));
    }

    /// <summary>
    /// Closing reads the counted cash strictly, gets the system reconciliation from GenerarArqueo
    /// and shows it with the float split from CashHandover. The float-shortage line appears only
    /// when that amount is positive, and the dialog is a warning whenever the difference is not
    /// zero. Nothing is closed until the user confirms.
    /// </summary>
    private void BtnCerrarCaja_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_cajaActual == null)
            {
                SelnoliaMessageBox.Show("Caja no abierta", "No existe una caja abierta para cerrar.", owner: Window.GetWindow(this));
                return;
            }

            var contado = LeerImporteCaja(TxtMontoContado.Text);
            var handover = new CashHandover(_cajaActual.MontoInicial, contado);
            var arqueo = _cajaService.GenerarArqueo(_cajaActual.CajaId, contado);
            var confirmacion = SelnoliaConfirmBox.Confirm(
                "Cierre de caja",
                $"Sistema: {FormatoMoneda(arqueo.MontoSistema)}\n" +
                $"Contado: {FormatoMoneda(arqueo.MontoContado)}\n" +
                $"Diferencia: {FormatoMoneda(arqueo.Diferencia)} ({arqueo.Estado})\n\n" +
                $"Fondo que permanece: {FormatoMoneda(handover.Retained)}\n" +
                $"Efectivo a entregar: {FormatoMoneda(handover.ToDeliver)}\n" +
                (handover.FloatShortage > 0 ? $"Fondo sin completar: {FormatoMoneda(handover.FloatShortage)}\n" : "") +
                "SELNOLIA registrará el sobrante o faltante en movimientos de caja y cerrará la caja.",
                arqueo.Diferencia == 0 ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning,
                Window.GetWindow(this));

            if (!confirmacion)
                return;

            // The id is saved before CerrarCaja and CargarCaja run, because CargarCaja sets
            // _cajaActual to null once the session is closed, and the receipt must still print for
            // the closed session.
            long closedCashId = _cajaActual.CajaId;
            // A false result means the session was no longer open, so the screen is refreshed and
            // the user is told, with nothing printed.
            if (!_cajaService.CerrarCaja(closedCashId, contado))
            {
                CargarCaja();
                SelnoliaMessageBox.Show("Cierre no realizado", "La caja ya no esta abierta. Actualice su informacion.", owner: Window.GetWindow(this));
                return;
            }
            CargarCaja();
            TxtMontoContado.Text = "0";
            SelnoliaMessageBox.Show("Caja cerrada", "La caja fue cerrada correctamente. El comprobante muestra el arqueo confirmado.", SelnoliaMessageType.Success, Window.GetWindow(this));
            var seImprime = SelnoliaConfirmBox.Confirm("Comprobante", "Imprimir comprobante de cierre de caja?", SelnoliaMessageType.Info, Window.GetWindow(this));
            // Printing runs in its own SafeActionService call, so a printer failure is reported as
            // a print problem and not as a failed close that someone might repeat.
            if (seImprime)
                SafeActionService.Ejecutar(() => new CajaCierreReportService().ImprimirComprobante(closedCashId), "Caja", "La caja esta cerrada, pero no se pudo imprimir el comprobante.", "Puede reimprimirlo desde el detalle de caja; no repita el cierre.", Window.GetWindow(this));
        }, "Caja", "No fue posible cerrar la caja.", "Verifique el estado de caja.", Window.GetWindow(this));
    }

    /// <summary>
    /// Used only to pick the wording of the not-found message. Text counts as a scan when it starts
    /// with one of the two prefixes, or when it is all letters and digits and at least six
    /// characters long: "ABC123" counts, "12345" and "coca cola" do not.
    /// </summary>
    private static bool EsEntradaDeScanner(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return false;

        var limpio = valor.Trim();

        if (limpio.StartsWith("TRI-PROD-", StringComparison.OrdinalIgnoreCase)
            || limpio.StartsWith("TRI-LOTE-", StringComparison.OrdinalIgnoreCase))
            return true;

        return limpio.All(char.IsLetterOrDigit) && limpio.Length >= 6;
    }

    private void BtnAgregarProducto_Click(object sender, RoutedEventArgs e)
    {
        AgregarProductoSeleccionado(null);
    }

    private void BtnCatalogoProductos_Click(object sender, RoutedEventArgs e)
    {
        // Opens the product search dialog seeded with the current search text, adds the chosen
        // product, and refocuses the search box whether or not anything was chosen.
        SafeActionService.Ejecutar(() =>
        {
            var window = new BuscarProductoWindow(TxtBuscarProducto.Text.Trim())
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true && window.ProductoSeleccionado != null)
                AgregarProductoSeleccionado(window.ProductoSeleccionado);

            EnfocarBusqueda();
        }, "Productos", "No fue posible abrir los productos.", "Intente nuevamente.", Window.GetWindow(this));
    }

    /// <summary>
    /// With no product passed in, the search text is resolved through ProductSelectionService; with
    /// a product passed in, it is reloaded by id to get current data. An inactive product is
    /// treated the same as one not found. The line is then checked against stock and priced, and
    /// only after a successful add are the inputs reset.
    /// </summary>
    private void AgregarProductoSeleccionado(ProductModel? productoSeleccionado)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_cajaActual == null)
            {
                SelnoliaMessageBox.Show("Caja no abierta", "Debe abrir caja antes de vender.", owner: Window.GetWindow(this));
                return;
            }

            var buscado = TxtBuscarProducto.Text.Trim();

            if (productoSeleccionado == null && string.IsNullOrWhiteSpace(buscado))
            {
                SelnoliaMessageBox.Show("Producto requerido", "Ingrese código o nombre del producto.", owner: Window.GetWindow(this));
                return;
            }

            var producto = productoSeleccionado == null
                ? ProductSelectionService.Select(_productService, Window.GetWindow(this), buscado)
                : _productService.ObtenerProductoPorId(productoSeleccionado.ProductoId);

            if (producto != null && !producto.Activo)
                producto = null;

            var entradaScanner = EsEntradaDeScanner(buscado);

            if (producto == null)
            {
                EnfocarBusqueda(seleccionarTodo: true);
                SelnoliaMessageBox.Show(
                    "Producto no encontrado",
                    entradaScanner
                        ? "El código escaneado no pertenece a un producto activo. Verifique el sticker o registre el producto."
                        : "No existe producto activo con ese código o nombre.",
                    owner: Window.GetWindow(this));
                return;
            }

            // A quantity that is unparsable or not positive becomes 1, a price that is not
            // positive is replaced by the customer price, and the discount is used as read.
            var cantidad = LeerDecimal(TxtCantidad.Text);
            var precio = LeerDecimal(TxtPrecio.Text);
            var descuento = LeerDecimal(TxtDescuento.Text);

            if (cantidad <= 0)
                cantidad = 1;

            if (precio <= 0)
                precio = ObtenerPrecioProducto(producto);

            var sucursalId = ObtenerSucursalId();
            var disponible = _inventoryService.ObtenerDisponibilidadVenta(producto.ProductoId, sucursalId).DisponibleParaVenta;

            // The product panel is updated before the stock check, so the user sees stock and
            // alerts even when the add is refused.
            MostrarProductoActual(producto, disponible);

            // Sums this product across every line already in the cart, so repeated scans cannot
            // exceed stock: with 5 available, 3 in the cart and 3 requested, 6 is needed and the
            // add is refused.
            var cantidadYaAgregada = _items
                .Where(x => x.ProductoId == producto.ProductoId)
                .Sum(x => x.Cantidad);

            var cantidadTotalNecesaria = cantidadYaAgregada + cantidad;

            if (disponible < cantidadTotalNecesaria)
            {
                SelnoliaMessageBox.Show(
                    "Producto sin existencia disponible",
                    $"No hay existencia disponible para vender '{producto.Nombre}'.{Environment.NewLine}{Environment.NewLine}" +
                    $"Disponible actual: {disponible:0.##}{Environment.NewLine}" +
                    $"Cantidad solicitada: {cantidad:0.##}{Environment.NewLine}" +
                    $"Cantidad ya agregada al carrito: {cantidadYaAgregada:0.##}{Environment.NewLine}{Environment.NewLine}" +
                    $"Acción recomendada: registre una compra o una entrada rápida de inventario antes de continuar.{Environment.NewLine}" +
                    $"Si el producto maneja lotes o vencimiento, confirme que tenga lotes vigentes disponibles.{Environment.NewLine}{Environment.NewLine}" +
                    $"Nota: el stock mínimo solo sirve para alertas; no representa existencia disponible.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                EnfocarBusqueda(seleccionarTodo: true);
                return;
            }

            // ITBIS is a percentage on the discounted amount, rounded to two decimals. For
            // quantity 2, price 100, discount 20 and ITBIS 18: subtotal 200, taxable base 180, tax
            // 32.40, line total 212.40.
            var subtotalBruto = cantidad * precio;
            var baseImponible = Math.Max(0, subtotalBruto - descuento);
            var impuesto = Math.Round(baseImponible * (producto.ITBIS / 100m), 2);
            var totalLinea = subtotalBruto - descuento + impuesto;

            // Each add creates a new line, even for a product already in the cart; lines are never
            // merged.
            _items.Add(new CajaItemModel
            {
                ProductoId = producto.ProductoId,
                Codigo = producto.Codigo,
                Descripcion = producto.Nombre,
                Cantidad = cantidad,
                Precio = precio,
                Descuento = descuento,
                Impuesto = impuesto,
                TotalLinea = totalLinea
            });

            TxtBuscarProducto.Text = "";
            TxtCantidad.Text = "1";
            TxtPrecio.Text = "0.00";
            TxtDescuento.Text = "0.00";

            CalcularTotales();

            // A sound failure is ignored so it can never undo or block a line that has already
            // been added.
            try
            {
                SystemSounds.Beep.Play();
            }
            catch
            {
            }

            EnfocarBusqueda();
        }, "Caja", "No fue posible agregar el producto.", "Verifique producto, cantidad y precio.", Window.GetWindow(this));
    }

    private void BtnCobrar_Click(object sender, RoutedEventArgs e)
    {
        // Checked before entering SafeActionService so that re-entry from F1, Enter or a click
        // returns at once. The flag and buttons are restored in the finally block on every path,
        // early returns included.
        if (_cobrando) return;

        SafeActionService.Ejecutar(() =>
        {
            _cobrando = true;
            SetCobroHabilitado(false);
            try
            {
                // Checks run in order before anything is saved: open register, non-empty cart,
                // valid payment method, customer for credit, customer for a fiscal-credit receipt,
                // credit limit, enough cash, stock, and a pre-sale still ready. Any failure leaves
                // the cart as it is.
                if (_cajaActual == null)
                {
                    SelnoliaMessageBox.Show("Caja no abierta", "Debe abrir caja antes de cobrar.", owner: Window.GetWindow(this));
                    return;
                }

                if (_items.Count == 0)
                {
                    SelnoliaMessageBox.Show("Sin productos", "Debe agregar productos antes de cobrar.", owner: Window.GetWindow(this));
                    return;
                }

                // The total is the sum of the line totals stored when each line was added, not a
                // fresh recalculation.
                decimal total = _items.Sum(x => x.TotalLinea);
                decimal recibido = LeerDecimal(TxtMontoRecibido.Text);
                string metodo = CodigoMetodoPago(CmbMetodoPago.SelectedItem as ComboBoxItem);

                var clienteId = ObtenerClienteSeleccionadoId();

                var tipoVenta = ObtenerTipoVentaSeleccionado();
                // Both spellings are accepted, although ObtenerTipoVentaSeleccionado only returns
                // the unaccented one.
                var esCredito = tipoVenta.Equals("Credito", StringComparison.OrdinalIgnoreCase)
                    || tipoVenta.Equals("Crédito", StringComparison.OrdinalIgnoreCase);
                var esContado = !esCredito;

                if (esCredito && clienteId == null)
                {
                    SelnoliaMessageBox.Show("Cliente requerido",
                        "Las ventas a crédito requieren seleccionar un cliente para generar la cuenta por cobrar.",
                        SelnoliaMessageType.Warning, Window.GetWindow(this));
                    CmbCliente.Focus();
                    return;
                }

                var comprobanteSeleccionado = CmbComprobante.SelectedItem as FiscalComprobanteOptionModel;
                // A fiscal-credit receipt is recognized by its type text containing that phrase;
                // the no-receipt placeholder never matches.
                if (comprobanteSeleccionado != null &&
                    comprobanteSeleccionado.TipoComprobante.Contains("Crédito fiscal", StringComparison.OrdinalIgnoreCase) &&
                    clienteId == null)
                {
                    SelnoliaMessageBox.Show(
                        "Cliente requerido",
                        "El comprobante de crédito fiscal requiere seleccionar un cliente para que la factura quede correctamente identificada.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    CmbCliente.Focus();
                    return;
                }

                if (esCredito && clienteId != null)
                {
                    try
                    {
                        // Only an InvalidOperationException is turned into a warning here; other
                        // exceptions go on to SafeActionService with the flag still reset in
                        // finally.
                        _clientePrecioCreditoService.ValidarCreditoDisponible(clienteId.Value, total);
                    }
                    catch (InvalidOperationException ex)
                    {
                        SelnoliaMessageBox.Show("Crédito no disponible", ex.Message, SelnoliaMessageType.Warning, Window.GetWindow(this));
                        CmbCliente.Focus();
                        return;
                    }
                }

                // Only a cash sale paid with "Efectivo" needs enough received: a total of 212.40
                // with 200 received is refused, while card or transfer passes with any received
                // amount.
                if (esContado && metodo == "Efectivo" && recibido < total)
                {
                    SelnoliaMessageBox.Show("Monto insuficiente", "El monto recibido es menor al total a pagar.", owner: Window.GetWindow(this));
                    return;
                }

                // The service receives quantity, price, discount and tax for each line; the stored
                // line total and display code are not sent.
                var lineas = _items.Select(x => new VentaItemModel
                {
                    ProductoId = x.ProductoId,
                    Producto = x.Descripcion,
                    Cantidad = x.Cantidad,
                    Precio = x.Precio,
                    Descuento = x.Descuento,
                    Impuesto = x.Impuesto
                }).ToList();

                // Stock is checked again for the whole cart at charge time. This covers quotation
                // and pre-sale lines that were never checked when loaded, and stock that changed
                // after a line was added.
                var faltantes = _ventaService.ObtenerFaltantesInventario(ObtenerSucursalId(), lineas);
                if (faltantes.Count > 0)
                {
                    SelnoliaMessageBox.Show(
                        "Inventario insuficiente",
                        "No se puede cobrar porque falta inventario:" + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, faltantes) + Environment.NewLine + Environment.NewLine +
                        "Registre una compra o entrada de inventario antes de continuar.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    EnfocarBusqueda();
                    return;
                }

                if (_preventaEnCobroId.HasValue)
                {
                    // Throws when the pre-sale is no longer ready, which stops the charge before
                    // any sale is saved.
                    _preventaService.ValidarPreparadaParaCobro(_preventaEnCobroId.Value);
                }

                // A credit sale gets a due date 30 days from today and a cash sale gets none;
                // choosing the placeholder receipt sends a null receipt id.
                var guardado = _ventaService.RegistrarVentaDesdeCaja(
                    clienteId,
                    ObtenerUsuarioId(),
                    ObtenerSucursalId(),
                    lineas,
                    tipoVenta,
                    metodo,
                    _cajaActual.CajaId,
                    esCredito ? DateTime.Today.AddDays(30) : null,
                    comprobanteSeleccionado?.ComprobanteId,
                    _cotizacionEnCobroId);

                // A false result means no sale was saved, so the cart is kept for another attempt.
                if (!guardado)
                    return;

                // The new sale id is read from the service after the save; the receipt and PDF
                // buttons use the same property later.
                long idVenta = _ventaService.UltimaVentaId;
                new SmartVideoPosService().RegisterPosEvent(
                    "VENTA",
                    $"Venta #{idVenta}",
                    total,
                    $"Metodo: {metodo}. Tipo: {tipoVenta}.",
                    _cajaActual.CajaId);

                if (_preventaEnCobroId.HasValue)
                {
                    // Marks the pre-sale as completed with the new sale id, so it leaves the
                    // pending list.
                    _preventaService.CompletarCobro(_preventaEnCobroId.Value, idVenta, ObtenerUsuarioId());
                }

                SelnoliaMessageBox.Show(
                    esCredito ? "Venta a crédito registrada" : "Venta cobrada",
                    esCredito
                        ? "La venta fue registrada y enviada a cuentas por cobrar."
                        : "La venta fue registrada correctamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));

                // Cleared before LimpiarVenta, which would otherwise release a pre-sale that was
                // just completed.
                _preventaEnCobroId = null;
                _preventaVendedorUsuarioId = null;
                LimpiarVenta();
                CargarPreventasPendientes();
                // El total y el método ya están guardados. La impresión no debe
                // ocultar ese éxito ni provocar otro cobro si la caja falla.
                CargarCaja();
                try
                {
                    _receiptPrintService.ImprimirVenta88Mm(idVenta, Window.GetWindow(this));
                }
                catch (Exception printEx)
                {
                    SelnoliaMessageBox.Show("Venta guardada, ticket no impreso",
                        $"La venta #{idVenta} fue registrada. Puede reimprimirla desde el historial.{Environment.NewLine}{printEx.Message}",
                        SelnoliaMessageType.Warning, Window.GetWindow(this));
                }

                EnfocarBusqueda();
            }
            finally
            {
                _cobrando = false;
                SetCobroHabilitado(true);
            }
        }, "Caja", "No fue posible cobrar la venta.", "Verifique inventario, caja abierta y datos de pago.", Window.GetWindow(this));
    }

    private int? ObtenerClienteSeleccionadoId()
    {
        // SelectedValue holds the ClienteId because of the SelectedValuePath set in
        // CargarClientes; null means no customer.
        return CmbCliente.SelectedValue != null
            ? Convert.ToInt32(CmbCliente.SelectedValue)
            : null;
    }

    /// <summary>
    /// The price depends on the customer selected at the moment of the add, so changing the
    /// customer later does not reprice lines already in the cart.
    /// </summary>
    private decimal ObtenerPrecioProducto(ProductModel producto)
    {
        return _clientePrecioCreditoService.ObtenerPrecioParaCliente(
            producto.ProductoId,
            ObtenerClienteSeleccionadoId(),
            producto.PrecioVenta);
    }

    private void SetCobroHabilitado(bool habilitado)
    {
        // Disables every button that can change or charge the cart while a charge runs.
        BtnCobrar.IsEnabled = habilitado;
        BtnLimpiar.IsEnabled = habilitado;
        BtnAgregarProducto.IsEnabled = habilitado;
        BtnCatalogoProductos.IsEnabled = habilitado;
    }

    private void BtnEliminarLinea_Click(object sender, RoutedEventArgs e)
    {
        // Also reached through F4; with no grid selection nothing happens.
        if (DgDetalle.SelectedItem is CajaItemModel linea)
        {
            _items.Remove(linea);
            CalcularTotales();
        }
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        LimpiarVenta();
    }

    private void BtnBuscarFocus_Click(object sender, RoutedEventArgs e)
    {
        EnfocarBusqueda(seleccionarTodo: true);
    }

    private void BtnRecibo_Click(object sender, RoutedEventArgs e)
    {
        // A non-positive UltimaVentaId means no sale has been recorded yet, so there is nothing to
        // reprint.
        if (_ventaService.UltimaVentaId <= 0)
        {
            SelnoliaMessageBox.Show("Sin venta reciente", "Cobre una venta o use el historial para reimprimir.", owner: Window.GetWindow(this));
            return;
        }

        SafeActionService.Ejecutar(() => _receiptPrintService.ImprimirVenta88Mm(_ventaService.UltimaVentaId, Window.GetWindow(this)), "Caja", "No fue posible imprimir el recibo.", "Verifique que la impresora de 88 mm esté instalada y disponible.", Window.GetWindow(this));
    }

    private void BtnPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_ventaService.UltimaVentaId <= 0)
        {
            SelnoliaMessageBox.Show("Sin venta reciente", "Cobre una venta o use el historial para guardar una factura en PDF.", owner: Window.GetWindow(this));
            return;
        }

        SafeActionService.Ejecutar(() =>
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"Factura_SELNOLIA_{_ventaService.UltimaVentaId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            _receiptPrintService.ExportarFacturaPdf(_ventaService.UltimaVentaId, saveDialog.FileName);
            SelnoliaMessageBox.Show("PDF generado", "La factura de la última venta fue guardada correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
        }, "Caja", "No fue posible guardar el PDF de la venta.", "Verifique permisos de escritura o cierre el archivo si está abierto.", Window.GetWindow(this));
    }

    private void BtnHistorial_Click(object sender, RoutedEventArgs e)
    {
        // Uses the page's own NavigationService; without a host it is null and nothing happens.
        NavigationService?.Navigate(new CajaHistorialPage());
    }

    private void TxtBuscarProducto_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnAgregarProducto_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter moves from quantity to price and from price to discount; Enter in discount adds the
    /// product, so a line can be entered without the mouse.
    /// </summary>
    private void TxtCantidad_KeyDown(object sender, KeyEventArgs e)
    {
        MoverConEnter(e, TxtPrecio);
    }

    private void TxtPrecio_KeyDown(object sender, KeyEventArgs e)
    {
        MoverConEnter(e, TxtDescuento);
    }

    private void TxtDescuento_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnAgregarProducto_Click(sender, e);
            e.Handled = true;
        }
    }

    private void TxtMontoRecibido_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the received amount starts the charge, which the _cobrando guard protects.
        if (e.Key == Key.Enter)
        {
            BtnCobrar_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// PreviewKeyDown is used so the shortcuts work whichever control has focus, before that
    /// control handles the key. F6 goes through the full close flow, confirmation included.
    /// </summary>
    private void CajaPage_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            BtnCobrar_Click(sender, e);
            e.Handled = true;
        }

        if (e.Key == Key.F2)
        {
            BtnBuscarFocus_Click(sender, e);
            e.Handled = true;
        }

        if (e.Key == Key.F4)
        {
            BtnEliminarLinea_Click(sender, e);
            e.Handled = true;
        }

        if (e.Key == Key.F6)
        {
            BtnCerrarCaja_Click(sender, e);
            e.Handled = true;
        }
    }

    private static void MoverConEnter(KeyEventArgs e, Control destino)
    {
        if (e.Key != Key.Enter)
            return;

        // Both logical and keyboard focus are set, and a text box's content is selected so the
        // next typing replaces the value.
        destino.Focus();
        Keyboard.Focus(destino);

        if (destino is TextBox textBox)
            textBox.SelectAll();

        e.Handled = true;
    }

    private void TxtMontoRecibido_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Recalculates on each keystroke so the change amount follows what is typed.
        CalcularTotales();
    }

    private void CalcularTotales()
    {
        // TextChanged and SelectionChanged can fire during InitializeComponent, before these
        // fields are assigned, so the method returns until every one exists.
        if (TxtSubtotal == null || TxtDescuentoTotal == null || TxtItbis == null || TxtTotal == null || TxtCambio == null || TxtMontoRecibido == null || TxtCantidadLineas == null)
            return;

        decimal subtotal = _items.Sum(x => x.Cantidad * x.Precio);
        decimal descuento = _items.Sum(x => x.Descuento);
        decimal impuesto = _items.Sum(x => x.Impuesto);
        decimal total = _items.Sum(x => x.TotalLinea);
        decimal recibido = LeerDecimal(TxtMontoRecibido.Text);
        // Change is never shown negative: with a total of 212.40, receiving 250 shows 37.60, and
        // receiving 200 shows 0.
        decimal cambio = recibido - total;

        if (cambio < 0)
            cambio = 0;

        var perfilRegional = _regionalProfileService.ObtenerPerfilActual();
        TxtSubtotal.Text = $"{_localizationService.T("Cash.Subtotal")}: {RegionalProfileService.FormatearMoneda(subtotal, perfilRegional)}";
        TxtDescuentoTotal.Text = $"{_localizationService.T("Cash.Discount").ToUpper(CultureInfo.CurrentCulture)}: {RegionalProfileService.FormatearMoneda(descuento, perfilRegional)}";
        // The tax label comes from the regional profile, not from a fixed string.
        TxtItbis.Text = $"{perfilRegional.TaxName}: {RegionalProfileService.FormatearMoneda(impuesto, perfilRegional)}";
        TxtTotal.Text = $"{_localizationService.T("Cash.TotalToPay")}: {RegionalProfileService.FormatearMoneda(total, perfilRegional)}";
        TxtCambio.Text = $"{_localizationService.T("Cash.Change")}: {RegionalProfileService.FormatearMoneda(cambio, perfilRegional)}";
        TxtCantidadLineas.Text = _localizationService.Format("Cash.ProductsCount", _items.Count);
    }

    private void LimpiarVenta()
    {
        // The pre-sale id is kept before the fields are cleared so it can be released after the
        // screen is reset.
        var preventaAnterior = _preventaEnCobroId;

        _items.Clear();
        _cotizacionEnCobroId = null;
        _preventaEnCobroId = null;
        _preventaVendedorUsuarioId = null;

        TxtBuscarProducto.Text = "";
        TxtCantidad.Text = "1";
        TxtPrecio.Text = "0.00";
        TxtDescuento.Text = "0.00";
        TxtMontoRecibido.Text = "0.00";

        CalcularTotales();
        LimpiarProductoActual();
        if (preventaAnterior.HasValue)
        {
            try
            {
                // Release errors are swallowed so clearing always finishes; the reload below then
                // shows the released pre-sale again when the service returned it to pending.
                _preventaService.LiberarCobro(preventaAnterior.Value, ObtenerUsuarioId());
            }
            catch
            {
            }
        }
        CargarPreventasPendientes();
        EnfocarBusqueda();
    }

    /// <summary>
    /// Fills the current-product panel and picks one of three alerts: out of stock when nothing is
    /// available, low stock when a minimum is set and availability is at or below it (minimum 5,
    /// available 3), and available otherwise. The price shown is the customer price, which can
    /// differ from the price typed into the line.
    /// </summary>
    private void MostrarProductoActual(ProductModel producto, decimal disponible)
    {
        TxtProductoActualNombre.Text = producto.Nombre;
        TxtProductoActualCodigo.Text = $"{_localizationService.T("Cash.Code")}: {producto.Codigo}";
        TxtProductoActualStock.Text = $"Stock: {disponible:0.##}";
        TxtProductoActualPrecio.Text = FormatoMoneda(ObtenerPrecioProducto(producto));
        MostrarImagenActual(producto.ImagenRuta);

        if (disponible <= 0)
        {
            PintarAlertaProducto(_localizationService.T("Cash.ProductOut"), Color.FromRgb(127, 29, 29), Color.FromRgb(248, 113, 113), Color.FromRgb(254, 202, 202));
            return;
        }

        if (producto.ExistenciaMinima > 0 && disponible <= producto.ExistenciaMinima)
        {
            PintarAlertaProducto($"{_localizationService.Format("Cash.LowStock", producto.ExistenciaMinima.ToString("0.##", CultureInfo.CurrentCulture))}", Color.FromRgb(120, 53, 15), Color.FromRgb(251, 191, 36), Color.FromRgb(254, 243, 199));
            return;
        }

        PintarAlertaProducto(_localizationService.T("Cash.AvailableProduct"), Color.FromRgb(20, 83, 45), Color.FromRgb(34, 197, 94), Color.FromRgb(220, 252, 231));
    }

    private void LimpiarProductoActual()
    {
        // The null guard covers calls before InitializeComponent has assigned the panel controls.
        if (TxtProductoActualNombre == null)
            return;

        TxtProductoActualNombre.Text = _localizationService.T("Cash.NoProductSelected");
        TxtProductoActualCodigo.Text = $"{_localizationService.T("Cash.Code")}: -";
        TxtProductoActualStock.Text = "Stock: -";
        TxtProductoActualPrecio.Text = FormatoMoneda(0);
        ImgProductoActual.Source = null;
        TxtProductoActualPlaceholder.Visibility = Visibility.Visible;
        PintarAlertaProducto(_localizationService.T("Cash.ReadyToScan"), Color.FromRgb(30, 41, 59), Color.FromRgb(51, 65, 85), Color.FromRgb(203, 213, 225));
    }

    private string FormatoMoneda(decimal valor)
    {
        return _regionalProfileService.FormatearMoneda(valor);
    }

    private void MostrarImagenActual(string ruta)
    {
        // The path is resolved first; a missing or empty path shows the placeholder without trying
        // to load anything.
        var rutaResuelta = ResolverRutaImagen(ruta);

        if (string.IsNullOrWhiteSpace(rutaResuelta) || !File.Exists(rutaResuelta))
        {
            ImgProductoActual.Source = null;
            TxtProductoActualPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad caching reads the whole file during EndInit, so the file is not kept open.
            // Decoding at height 220 limits memory, and Freeze makes the bitmap read-only. Any
            // load error falls back to the placeholder.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.DecodePixelHeight = 220;
            bitmap.UriSource = new Uri(rutaResuelta, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();

            ImgProductoActual.Source = bitmap;
            TxtProductoActualPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            ImgProductoActual.Source = null;
            TxtProductoActualPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private static string ResolverRutaImagen(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            return "";

        // Surrounding spaces and quotes are removed, which handles paths pasted with quotes.
        var valor = ruta.Trim().Trim('"');

        if (Path.IsPathRooted(valor))
            return valor;

        // A relative path is tried against the application folder, its Assets and Images
        // subfolders, and the current directory, and the first existing file wins. If none exists
        // the cleaned value is returned, and the caller's File.Exists check then decides.
        var posibles = new[]
        {
            Path.Combine(AppContext.BaseDirectory, valor),
            Path.Combine(AppContext.BaseDirectory, "Assets", valor),
            Path.Combine(AppContext.BaseDirectory, "Images", valor),
            Path.Combine(Environment.CurrentDirectory, valor)
        };

        return posibles.FirstOrDefault(File.Exists) ?? valor;
    }

    private void PintarAlertaProducto(string texto, Color fondo, Color borde, Color textoColor)
    {
        // New brushes are created on every call from the three colors passed in.
        TxtProductoActualAlerta.Text = texto;
        TxtProductoActualAlerta.Foreground = new SolidColorBrush(textoColor);
        BrdProductoActualAlerta.Background = new SolidColorBrush(fondo);
        BrdProductoActualAlerta.BorderBrush = new SolidColorBrush(borde);
    }

    /// <summary>
    /// Deferred to ContextIdle so the clicked button's own handler and any focus changes finish
    /// first. Focus is not taken while the user is in an edit field, so clicking a button does not
    /// pull the cursor out of the received amount or a combo.
    /// </summary>
    private void CajaButton_Click(object sender, RoutedEventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        if (IsLoaded && !EsCampoDeEdicion(Keyboard.FocusedElement)) EnfocarBusqueda();
    }, System.Windows.Threading.DispatcherPriority.ContextIdle);

    /// <summary>
    /// Climbs visual parents, falling back to logical parents, so focus inside a ComboBox's
    /// drop-down or a text box template still counts as being inside that field.
    /// </summary>
    private static bool EsCampoDeEdicion(IInputElement element)
    {
        if (element is TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox) return true;
        if (element is not DependencyObject current) return false;

        while (current != null)
        {
            if (current is System.Windows.Controls.ComboBox or TextBox or System.Windows.Controls.PasswordBox) return true;
            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    private void EnfocarBusqueda(bool seleccionarTodo = false)
    {
        // Deferred at Input priority so the focus change runs after the current event has been
        // handled. The page is focused before the text box, and the caret goes to the end unless
        // full selection is requested.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsLoaded) return;
            Focus();
            TxtBuscarProducto.Focus();
            Keyboard.Focus(TxtBuscarProducto);

            if (seleccionarTodo)
                TxtBuscarProducto.SelectAll();
            else
                TxtBuscarProducto.CaretIndex = TxtBuscarProducto.Text.Length;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }


    private void BtnDevoluciones_Click(object sender, RoutedEventArgs e)
    {
        // Returns are refused while a charge is running, while the cart has lines, or when no
        // register is open.
        if (_cobrando)
        {
            SelnoliaMessageBox.Show(_localizationService.T("Ui.PaymentInProgress"), _localizationService.T("Ui.FinishPaymentBeforeReturns"), SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        if (_items.Count > 0)
        {
            SelnoliaMessageBox.Show(_localizationService.T("Ui.SaleInProgress"), _localizationService.T("Ui.ResolveSaleBeforeReturns"), SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        if (_cajaActual == null)
        {
            SelnoliaMessageBox.Show(_localizationService.T("Ui.RegisterNotOpen"), _localizationService.T("Ui.OpenBeforeReturns"), SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        SafeActionService.Ejecutar(() =>
        {
            // The callbacks read _cajaActual.CajaId when they are invoked, not when the window is
            // created, so they use whatever session the field holds at that moment.
            new ReturnCasesWindow(
                true,
                (id, evidence) => new ReturnWorkflowService().ConfirmFromCaja(id, _cajaActual.CajaId, evidence))
            {
                Owner = Window.GetWindow(this),
                Compensate = (id, reason, evidence) => new ReturnWorkflowService().CompensateFromCaja(id, _cajaActual.CajaId, reason, evidence),
                OpenExchange = (id, owner) => new ExchangeWindow(
                    id,
                    _cajaActual.CajaId,
                    (quote, evidence) => _ventaService.RegistrarCambioDesdeCaja(quote, evidence))
                { Owner = owner }.ShowDialog()
            }.ShowDialog();

            TxtBuscarProducto.Focus();
        }, "Caja", "No fue posible abrir devoluciones.", "Verifique su caja y permisos.", Window.GetWindow(this));
    }

    /// <summary>
    /// Private cart line bound to the grid. TotalLinea is stored when the line is created and is
    /// never recalculated from the other fields, so editing a field later would not change the
    /// totals.
    /// </summary>
    private class CajaItemModel
    {
        public int ProductoId { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal TotalLinea { get; set; }
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
    }
}
