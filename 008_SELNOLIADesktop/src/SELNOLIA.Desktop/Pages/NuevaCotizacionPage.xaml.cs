/*
 * Builds a quotation in a WPF page. The user scans, types or searches a product code, the form
 * fills in the name and a client-specific price, and each added line goes into an in-memory list
 * that feeds the grid and the running totals. The code box, the selected client and the price box
 * are state shared by several handlers, so a client chosen before loading a product affects the
 * price shown. Saving passes the list, client, user, branch, expiry date and notes to the
 * quotation service, then shows the id the service reports and navigates to the quotations page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class NuevaCotizacionPage : Page
{
    private readonly CotizacionService _cotizacionService = new();
    private readonly ClienteService _clienteService = new();
    private readonly ProductService _productService = new();
    private readonly ClientePrecioCreditoService _clientePrecioCreditoService = new();
    /// <summary>
    /// Only source for the grid and totals; a line is merged only when both product and price
    /// match.
    /// </summary>
    private readonly List<VentaItemModel> _items = new();

    public NuevaCotizacionPage()
    {
        InitializeComponent();
        // Wires the code box to ResolverProducto, the same lookup that pressing Enter runs.
        ProductScanInput.Attach(TxtProductoId, ResolverProducto, true);
        // Any edit to the code blanks the name and resets the price, so a name shows only for a
        // resolved code; BtnAgregar treats an empty name as "typed but not resolved".
        TxtProductoId.TextChanged += (_, _) =>
        {
            TxtProducto.Clear();
            TxtPrecio.Text = "0.00";
        };
        CmbCliente.ItemsSource = _clienteService.ObtenerClientes("");
        // The 15-day default also serves as the fallback when saving with no date picked.
        DpVencimiento.SelectedDate = DateTime.Today.AddDays(15);
        RefrescarGrid();
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture, and yields 0 when both fail; "2.50"
    /// gives 2.50, "abc" gives 0, which the add handler then rejects as a quantity.
    /// </summary>
    private static decimal LeerDecimal(string valor)
    {
        return decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariant)
            ? invariant
            : decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var current)
                ? current
                : 0;
    }

    private void RefrescarGrid()
    {
        // Clearing the source first makes the grid re-read the same List, which raises no change
        // notifications.
        DgItems.ItemsSource = null;
        DgItems.ItemsSource = _items;
        // The subtotal is quantity times price, while the total sums each line's TotalLinea from
        // the model, so the two can differ.
        var subtotal = _items.Sum(x => x.Cantidad * x.Precio);
        var total = _items.Sum(x => x.TotalLinea);
        TxtSubtotal.Text = subtotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        TxtTotal.Text = total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void CargarProductoEnFormulario(ProductModel producto)
    {
        // Setting the code fires TextChanged, which blanks the name and price, so they must be
        // filled after this line.
        TxtProductoId.Text = ProductSelectionService.CodeOf(producto);
        TxtProducto.Text = producto.Nombre;
        TxtPrecio.Text = ObtenerPrecioProducto(producto).ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        TxtCantidad.Focus();
        TxtCantidad.SelectAll();
    }

    private int? ObtenerClienteSeleccionadoId()
        => CmbCliente.SelectedValue != null ? Convert.ToInt32(CmbCliente.SelectedValue) : null;

    private decimal ObtenerPrecioProducto(ProductModel producto)
        => _clientePrecioCreditoService.ObtenerPrecioParaCliente(producto.ProductoId, ObtenerClienteSeleccionadoId(), producto.PrecioVenta);

    private void LimpiarLinea()
    {
        TxtProductoId.Text = "";
        TxtProducto.Text = "";
        // Quantity resets to 1 so the next scan can be added directly.
        TxtCantidad.Text = "1";
        TxtPrecio.Text = "0.00";
        TxtProductoId.Focus();
    }

    private void BtnBuscarProducto_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var dialog = new BuscarProductoWindow(TxtProductoId.Text.Trim()) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true && dialog.ProductoSeleccionado != null)
                CargarProductoEnFormulario(dialog.ProductoSeleccionado);
        },
        "Cotizaciones",
        "No fue posible buscar el producto.",
        "Verifique que existan productos registrados.",
        Window.GetWindow(this));
    }

    private void BtnAgregar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var producto = _productService.BuscarParaVenta(TxtProductoId.Text.Trim());
            if (producto == null)
            {
                SelnoliaMessageBox.Show("Producto requerido", "Debe seleccionar o escribir un producto válido.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // An empty name means the code was typed without being resolved, so the price box
            // still holds 0.00 and is recomputed here for the client.
            if (string.IsNullOrWhiteSpace(TxtProducto.Text))
                TxtPrecio.Text = ObtenerPrecioProducto(producto).ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

            decimal cantidad = LeerDecimal(TxtCantidad.Text);
            decimal precio = LeerDecimal(TxtPrecio.Text);

            // A price of zero is accepted; a quantity of zero is not.
            if (cantidad <= 0 || precio < 0)
            {
                SelnoliaMessageBox.Show("Datos inválidos", "La cantidad debe ser mayor que cero y el precio no puede ser negativo.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            if (producto == null || !producto.Activo)
            {
                SelnoliaMessageBox.Show("Producto no disponible", "El producto no existe o está inactivo.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // Tax is quantity × price × ITBIS/100; 3 × 100 at 18 gives 54.
            decimal impuesto = cantidad * precio * (producto.ITBIS / 100m);
            // Adding 2 and then 3 units at 100 and 18% leaves one line of 5 units with tax 36 + 54
            // = 90; a different price starts a new line.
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
        "Cotizaciones",
        "No fue posible agregar el producto.",
        "Verifique producto, cantidad y precio.",
        Window.GetWindow(this));
    }

    private void BtnEliminarLinea_Click(object sender, RoutedEventArgs e)
    {
        // Removes the whole line whatever its quantity.
        if (DgItems.SelectedItem is VentaItemModel item)
        {
            _items.Remove(item);
            RefrescarGrid();
        }
        else SelnoliaMessageBox.Show("Seleccione producto", "Debe seleccionar una línea para eliminar.", SelnoliaMessageType.Warning, Window.GetWindow(this));
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // An empty list stops here, before the service is called.
            if (_items.Count == 0)
            {
                SelnoliaMessageBox.Show("Sin productos", "Debe agregar al menos un producto.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            var vencimiento = DpVencimiento.SelectedDate ?? DateTime.Today.AddDays(15);
            int? clienteId = CmbCliente.SelectedValue != null ? Convert.ToInt32(CmbCliente.SelectedValue) : null;
            // The combo text is sent as the client name alongside the id, which is null when
            // nothing is selected.
            string cliente = CmbCliente.Text;
            // Falls back to branch 1 when the session holds no positive branch id.
            int sucursal = SessionService.SucursalId > 0 ? SessionService.SucursalId : 1;

            _cotizacionService.GuardarCotizacion(
                clienteId,
                cliente,
                SessionService.UsuarioId,
                sucursal,
                vencimiento,
                _items,
                TxtObservaciones.Text);

            // Read from the service after the save call, so the message shows whatever
            // UltimaCotizacionId holds at that moment.
            var cotizacionId = _cotizacionService.UltimaCotizacionId;
            SelnoliaMessageBox.Show("Cotización registrada", $"La cotización #{cotizacionId} fue guardada correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            NavigationService?.Navigate(new CotizacionesPage());
        },
        "Cotizaciones",
        "No fue posible guardar la cotización.",
        "Verifique cliente, productos, importes y fecha de vencimiento.",
        Window.GetWindow(this));
    }

    private void TxtProductoId_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter resolves; marking it handled keeps the key from being processed further.
        if (e.Key != Key.Enter) return;
        ResolverProducto();
        e.Handled = true;
    }

    private void ResolverProducto()
    {
        SafeActionService.Ejecutar(() =>
        {
            // Gets the service, owner window and raw text; a null result shows the not-found
            // warning and leaves the form as is.
            var producto = ProductSelectionService.Select(_productService, Window.GetWindow(this), TxtProductoId.Text);
            if (producto != null)
            {
                CargarProductoEnFormulario(producto);
                return;
            }

            SelnoliaMessageBox.Show("Producto no encontrado", "No existe un producto activo con ese codigo. Puede buscar por nombre y seleccionar el articulo.", SelnoliaMessageType.Warning, Window.GetWindow(this));
        },
        "Cotizaciones",
        "No fue posible cargar el producto.",
        "Verifique el ID del producto.",
        Window.GetWindow(this));
    }

    /// <summary>
    /// Leaves without saving; the unsaved lines go with this page instance.
    /// </summary>
    private void BtnRegresar_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new CotizacionesPage());
}
