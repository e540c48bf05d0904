/*
 * Builds a counter pre-sale. The clerk resolves a product by scan, Enter or a search dialog, sets
 * quantity and price, and adds lines to an in-memory list that feeds the grid and the totals.
 * Prices come from a client-specific lookup that uses the client selected at that moment. Sending
 * to the cashier checks permission, the sales configuration, that lines exist and branch
 * inventory, then hands the lines to PreventaService and resets the page. _productoActual records
 * which product the form fields were filled for, and it is cleared whenever the search text
 * changes.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class PreventaMostradorPage : Page
{
    /// <summary>
    /// Product whose name and price are on screen. Null means the price field was not filled for
    /// the current search text, so adding a line recomputes it.
    /// </summary>
    private ProductModel? _productoActual;
    private readonly ClienteService _clienteService = new();
    private readonly ProductService _productService = new();
    private readonly PreventaService _preventaService = new();
    private readonly VentaService _ventaService = new();
    private readonly PermissionService _permissionService = new(null);
    private readonly SalesWorkflowConfigurationService _configurationService = new();
    private readonly ClientePrecioCreditoService _clientePrecioCreditoService = new();
    /// <summary>
    /// Lines of the pre-sale. They live only in memory until EnviarACaja and are emptied by
    /// BtnLimpiar_Click.
    /// </summary>
    private readonly List<VentaItemModel> _items = new();

    public PreventaMostradorPage()
    {
        InitializeComponent();
        // Scanner input and the Enter key handler both end in ResolverProducto.
        Helpers.ProductScanInput.Attach(TxtProductoBusqueda, () => ResolverProducto());
        // Any edit to the search text invalidates the loaded product, so a price loaded for one
        // code is not kept for another.
        TxtProductoBusqueda.TextChanged += (_, _) =>
        {
            _productoActual = null;
            TxtProducto.Clear();
            TxtPrecio.Text = "0.00";
        };
        CargarClientes();
        ValidarDisponibilidadModulo();
        RefrescarGrid();
    }

    /// <summary>
    /// Only changes the status text and disables nothing; BtnEnviarCaja checks the setting again
    /// before sending. Any exception while reading the configuration is reported as pending SQL
    /// updates.
    /// </summary>
    private void ValidarDisponibilidadModulo()
    {
        try
        {
            var configuracion = _configurationService.Obtener();
            if (!configuracion.PermitePreventaMostrador)
            {
                TxtEstadoPreventa.Text = "Estado: preventa apagada. Actívela en Configuración > Ventas / Caja.";
                TxtEstadoPreventa.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }
        catch
        {
            TxtEstadoPreventa.Text = "Estado: aplique actualizaciones SQL antes de usar preventa.";
            TxtEstadoPreventa.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }

    /// <summary>
    /// Inactive clients are filtered out here, so they cannot be picked for pricing or for the
    /// pre-sale.
    /// </summary>
    private void CargarClientes()
    {
        CmbCliente.ItemsSource = _clienteService.ObtenerClientes()
            .Where(x => x.Activo)
            .ToList();
    }

    /// <summary>
    /// Tries the invariant culture first and then the current one. Text that neither accepts gives
    /// 0, which the quantity check rejects. Example: "2.5" returns 2.5 from the invariant attempt,
    /// and "abc" returns 0.
    /// </summary>
    private static decimal LeerDecimal(string valor)
    {
        if (decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        if (decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var actual))
            return actual;
        return 0m;
    }

    private void RefrescarGrid()
    {
        // The list is the same instance every time, so ItemsSource is set to null before
        // reassigning it; this forces the grid to rebind and show added or removed lines.
        DgItems.ItemsSource = null;
        DgItems.ItemsSource = _items;
        CalcularTotales();
    }

    private void CalcularTotales()
    {
        // Subtotal is quantity times price summed over the lines, for example 2 × 100 plus 1 × 50
        // gives 250. The total sums each line's TotalLinea as the model computes it.
        var subtotal = _items.Sum(x => x.Cantidad * x.Precio);
        var total = _items.Sum(x => x.TotalLinea);
        TxtSubtotal.Text = subtotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        TxtTotal.Text = total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void BtnBuscarProducto_Click(object sender, RoutedEventArgs e)
    {
        Services.SafeActionService.Ejecutar(
            () =>
            {
                // The current search text seeds the dialog. Nothing changes if the dialog is
                // cancelled or returns no product.
                var window = new BuscarProductoWindow(TxtProductoBusqueda.Text.Trim())
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };

                if (window.ShowDialog() == true && window.ProductoSeleccionado != null)
                    CargarProductoEnFormulario(window.ProductoSeleccionado);
            },
            "Preventa",
            "No fue posible buscar el producto.",
            "Verifique que existan productos activos.",
            System.Windows.Window.GetWindow(this));
    }

    private void TxtProductoBusqueda_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;

        ResolverProducto();
        e.Handled = true;
    }

    private void ResolverProducto()
    {
        // Cleared first, so a failed lookup leaves no product loaded. In that case focus goes back
        // to the search box for the next scan.
        _productoActual = null;
        Services.SafeActionService.Ejecutar(
            () =>
            {
                var producto = Services.ProductSelectionService.Select(_productService, System.Windows.Window.GetWindow(this), TxtProductoBusqueda.Text.Trim());
                if (producto == null)
                {
                    Helpers.ProductScanInput.Focus(TxtProductoBusqueda);
                    SelnoliaMessageBox.Show(
                        "Producto no encontrado",
                        "No existe un producto activo con ese código, código de barra, ID o nombre.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    return;
                }

                CargarProductoEnFormulario(producto);
            },
            "Preventa",
            "No fue posible cargar el producto.",
            "Verifique que el producto exista y esté activo.",
            System.Windows.Window.GetWindow(this));
    }

    private void CargarProductoEnFormulario(ProductModel producto)
    {
        // Writing the code into the search box fires the TextChanged reset. That is why it must
        // come before _productoActual and the other fields are set; in the reverse order the
        // handler would wipe them.
        TxtProductoBusqueda.Text = Services.ProductSelectionService.CodeOf(producto);
        _productoActual = producto;
        TxtProducto.Text = producto.Nombre;
        TxtDisponible.Text = producto.Existencia.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        // The price depends on the client selected at this moment, through ObtenerPrecioProducto.
        TxtPrecio.Text = ObtenerPrecioProducto(producto).ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        TxtCantidad.Text = "1";
        TxtCantidad.Focus();
    }

    private int? ObtenerClienteSeleccionadoId()
    {
        // SelectedValue is converted directly, so the combo's value must be convertible to int.
        // With no selection, null is passed to the price lookup.
        return CmbCliente.SelectedValue == null ? null : Convert.ToInt32(CmbCliente.SelectedValue);
    }

    private decimal ObtenerPrecioProducto(ProductModel producto)
    {
        return _clientePrecioCreditoService.ObtenerPrecioParaCliente(
            producto.ProductoId,
            ObtenerClienteSeleccionadoId(),
            producto.PrecioVenta);
    }

    private void BtnAgregar_Click(object sender, RoutedEventArgs e)
    {
        Services.SafeActionService.Ejecutar(
            () =>
            {
                // The product is looked up again from the text instead of relying on
                // _productoActual. This way, typing a code and clicking Add without pressing Enter
                // still works.
                var producto = _productService.BuscarParaVenta(TxtProductoBusqueda.Text.Trim());
                if (producto == null || !producto.Activo)
                {
                    SelnoliaMessageBox.Show(
                        "Producto requerido",
                        "Seleccione o escriba un producto activo antes de agregar.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    return;
                }

                // When the resolved product is not the one loaded, the price field is replaced
                // with this product's client price before it is read.
                if (_productoActual?.ProductoId != producto.ProductoId)
                    TxtPrecio.Text = ObtenerPrecioProducto(producto).ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

                var cantidad = LeerDecimal(TxtCantidad.Text);
                var precio = LeerDecimal(TxtPrecio.Text);

                if (cantidad <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Cantidad inválida",
                        "La cantidad debe ser mayor que cero.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    TxtCantidad.Focus();
                    return;
                }

                if (precio < 0)
                {
                    SelnoliaMessageBox.Show(
                        "Precio inválido",
                        "El precio no puede ser negativo.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    TxtPrecio.Focus();
                    return;
                }

                // Tax is computed for the added quantity from the ITBIS percentage. For example, 2
                // units at 100 with ITBIS 18 give 2 × 100 × 0.18 = 36.
                var impuesto = cantidad * precio * (producto.ITBIS / 100m);
                // Lines merge only when both product and price match; the same product at another
                // price becomes a separate line. Merging adds quantity and tax, so adding 3 to a
                // line of 2 gives 5.
                var existente = _items.FirstOrDefault(x => x.ProductoId == producto.ProductoId && x.Precio == precio);
                if (existente != null)
                {
                    existente.Cantidad += cantidad;
                    existente.Impuesto += impuesto;
                }
                else
                {
                    _items.Add(new VentaItemModel
                    {
                        ProductoId = producto.ProductoId,
                        Producto = producto.Nombre,
                        Cantidad = cantidad,
                        Precio = precio,
                        Descuento = 0,
                        Impuesto = impuesto
                    });
                }

                RefrescarGrid();
                LimpiarLinea();
            },
            "Preventa",
            "No fue posible agregar el producto.",
            "Verifique producto, cantidad y precio.",
            System.Windows.Window.GetWindow(this));
    }

    private void BtnEliminarLinea_Click(object sender, RoutedEventArgs e)
    {
        Services.SafeActionService.Ejecutar(
            () =>
            {
                if (DgItems.SelectedItem is not VentaItemModel item)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione producto",
                        "Debe seleccionar una línea para eliminar.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    return;
                }

                // Removes the whole line, whatever its quantity.
                _items.Remove(item);
                RefrescarGrid();
            },
            "Preventa",
            "No fue posible eliminar la línea.",
            "Seleccione una línea válida.",
            System.Windows.Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        _items.Clear();
        RefrescarGrid();
        LimpiarLinea();
        CmbCliente.SelectedIndex = -1;
        TxtClienteManual.Clear();
        TxtEstadoPreventa.Text = "Estado: listo para preparar preventa.";
        TxtEstadoPreventa.Foreground = System.Windows.Media.Brushes.LightSlateGray;
    }

    private void BtnEnviarCaja_Click(object sender, RoutedEventArgs e)
    {
        // Checked before the configuration, line and inventory checks, so a user without this
        // right gets no further detail.
        if (!_permissionService.TienePermiso(SessionService.UsuarioId, "Preventa", "EnviarCaja", "Crear"))
        {
            SelnoliaMessageBox.Show(
                "Acceso denegado",
                "Su usuario no tiene permiso para enviar preventas a caja.",
                SelnoliaMessageType.Warning,
                System.Windows.Window.GetWindow(this));
            return;
        }

        Services.SafeActionService.Ejecutar(
            () =>
            {
                // The setting is read again at send time, because the warning shown on load does
                // not block the page.
                var configuracion = _configurationService.Obtener();
                if (!configuracion.PermitePreventaMostrador)
                {
                    SelnoliaMessageBox.Show(
                        "Preventa apagada",
                        "Active la preventa de mostrador en Configuración > Ventas / Caja.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    return;
                }

                if (_items.Count == 0)
                {
                    SelnoliaMessageBox.Show(
                        "Sin productos",
                        "Debe agregar al menos un producto antes de enviar a caja.",
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    return;
                }

                // A session branch of zero or less falls back to branch 1, for both the inventory
                // check and the saved pre-sale.
                var sucursalId = SessionService.SucursalId > 0 ? SessionService.SucursalId : 1;
                // Each returned entry is shown on its own line, and any entry at all blocks the
                // send.
                var faltantes = _ventaService.ObtenerFaltantesInventario(sucursalId, _items);
                if (faltantes.Count > 0)
                {
                    SelnoliaMessageBox.Show(
                        "Inventario insuficiente",
                        string.Join(Environment.NewLine, faltantes),
                        SelnoliaMessageType.Warning,
                        System.Windows.Window.GetWindow(this));
                    return;
                }

                var clienteId = CmbCliente.SelectedValue == null ? null : (int?)Convert.ToInt32(CmbCliente.SelectedValue);
                // The name comes from the selected client, or from the manual text only when no
                // client is selected. A selected client without a name gives an empty string.
                var clienteNombre = clienteId.HasValue
                    ? (CmbCliente.SelectedItem as ClienteModel)?.Nombre ?? ""
                    : TxtClienteManual.Text.Trim();

                var id = _preventaService.EnviarACaja(
                    clienteId,
                    clienteNombre,
                    SessionService.UsuarioId,
                    sucursalId,
                    _items);

                SelnoliaMessageBox.Show(
                    "Preventa enviada",
                    $"La preventa #{id} fue enviada a caja correctamente.",
                    SelnoliaMessageType.Success,
                    System.Windows.Window.GetWindow(this));

                // Reuses the clear handler to reset lines, client and status. The next lines then
                // overwrite the status it set, so these steps must stay in this order.
                BtnLimpiar_Click(sender, e);
                TxtEstadoPreventa.Text = $"Estado: preventa #{id} enviada a caja.";
                TxtEstadoPreventa.Foreground = System.Windows.Media.Brushes.LimeGreen;
            },
            "Preventa",
            "No fue posible enviar la preventa a caja.",
            "Verifique productos, inventario, permisos y que las actualizaciones SQL estén aplicadas.",
            System.Windows.Window.GetWindow(this));
    }

    /// <summary>
    /// Resets only the entry line, not the list or the client, and puts focus back on the search
    /// box for the next scan.
    /// </summary>
    private void LimpiarLinea()
    {
        _productoActual = null;
        TxtProductoBusqueda.Clear();
        TxtProducto.Clear();
        TxtDisponible.Text = "0.00";
        TxtCantidad.Text = "1";
        TxtPrecio.Text = "0.00";
        TxtProductoBusqueda.Focus();
    }
}
