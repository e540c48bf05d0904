/*
 * Builds a purchase from a supplier as an in-memory list of line items, then saves it through
 * CompraService. A product is loaded by scanned or typed code or through a search dialog, which
 * fills its name and cost and proposes a lot number. Agregar and Actualizar check quantity, cost
 * and lot rules before writing a line. Each change to the list goes through RefrescarGrid, so the
 * grid and the subtotal, tax and total boxes stay in step. Saving needs at least one line and a
 * supplier, then clears the list and returns to ComprasPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Pages;
namespace SELNOLIA.Desktop.Pages;

public partial class NuevaCompraPage : Page
{
    private readonly CompraService _compraService = new();
    private readonly ProveedorService _proveedorService = new();
    /// <summary>
    /// Lines of the purchase being built. The grid is bound to this list directly, so it only shows
    /// changes after RefrescarGrid rebinds it.
    /// </summary>
    private readonly List<CompraItemModel> _items = new();
    private readonly ProductService _productService = new();

    private void BtnNuevoProveedor_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                NavigationService?.Navigate(new ProveedoresPage());
            },
            "Compras",
            "No fue posible abrir Proveedores.",
            "Abra el módulo Proveedores desde el menú principal.",
            Window.GetWindow(this));
    }
    public NuevaCompraPage()
    {
        InitializeComponent();
        // Enter in the product box runs CargarProductoPorId inside the Ejecutar wrapper, which
        // reports failures under the Compras title.
        ProductScanInput.Attach(
            TxtProductoId,
            () => SafeActionService.Ejecutar(
                () => CargarProductoPorId(),
                "Compras",
                "No fue posible buscar el producto.",
                "Revise el codigo o el nombre.",
                Window.GetWindow(this)),
            initialFocus: true);
        // Any edit to the product code invalidates the loaded product, so its name, cost, lot and
        // expiry are cleared. Code that fills in a product must set TxtProductoId first, as
        // CargarProductoPorId and the search handler do, or the values it writes would be wiped.
        TxtProductoId.TextChanged += (_, _) =>
        {
            TxtProducto.Clear();
            TxtCosto.Text = "0.00";
            TxtNumeroLote.Clear();
            DpFechaVencimiento.SelectedDate = null;
        };

        CargarProveedores();
        RefrescarGrid();
    }
    private void CargarProveedores()
    {
        // An empty filter is passed, which loads the full supplier list into the combo.
        CmbProveedor.ItemsSource =
            _proveedorService.ObtenerProveedores("");
    }
    /// <summary>
    /// Tries the invariant culture first, then the user's culture, so "12.5" parses either way.
    /// Text that neither accepts returns 0: the quantity check rejects that because it is not
    /// greater than zero, but a cost of 0 passes.
    /// </summary>
    private decimal LeerDecimal(string valor)
    {
        if (decimal.TryParse(valor,
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out decimal cantidad))
            return cantidad;
        if (decimal.TryParse(valor,
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.CurrentCulture,
            out cantidad))
            return cantidad;
        return 0;
    }
    private void RefrescarGrid()
    {
        // Clearing ItemsSource before assigning the same list again makes the grid re-read it,
        // because a plain List raises no change notifications.
        DgItems.ItemsSource = null;
        DgItems.ItemsSource = _items;
        CalcularTotalesVisuales();
    }
    private void BtnAgregar_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // The typed code is resolved again here instead of trusting the fields loaded earlier,
            // so a code typed without pressing Enter still works.
            var producto = _productService.BuscarParaVenta(TxtProductoId.Text.Trim());
            if (producto == null)
            {
                SelnoliaMessageBox.Show("Producto requerido", "Debe seleccionar o escribir un producto válido.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                TxtProductoId.Focus();
                return;
            }

            // An empty name means the product was never loaded into the fields, so the catalogue
            // cost replaces whatever the cost box holds.
            if (string.IsNullOrWhiteSpace(TxtProducto.Text))
            {
                TxtCosto.Text = producto.Costo.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            decimal cantidad = LeerDecimal(TxtCantidad.Text);
            decimal costo = LeerDecimal(TxtCosto.Text);

            if (cantidad <= 0)
            {
                SelnoliaMessageBox.Show("Cantidad inválida", "La cantidad debe ser mayor que cero.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                TxtCantidad.Focus();
                return;
            }

            if (costo < 0)
            {
                SelnoliaMessageBox.Show("Costo inválido", "El costo no puede ser negativo.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                TxtCosto.Focus();
                return;
            }

            // Only the Activo part can trigger here, because a null product has already returned
            // above.
            if (producto == null || !producto.Activo)
            {
                SelnoliaMessageBox.Show("Producto no disponible", "El producto no existe o está inactivo.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // Checks the lot number and expiry date against the product's lot and expiry flags
            // before the line is built. It is called as a statement, so a rejection can only
            // arrive as an exception.
            InventoryLotRules.ValidateReceipt(
                producto.ManejaLote,
                producto.ManejaVencimiento,
                TxtNumeroLote.Text,
                DpFechaVencimiento.SelectedDate,
                DateTime.Today);

            // ITBIS is a percentage rate: 2 units at cost 100 with ITBIS 18 give 2 × 100 × 0.18 =
            // 36 of tax on the line.
            decimal itbis = cantidad * costo * (producto.ITBIS / 100m);

            var item = new CompraItemModel
            {
                ProductoId = producto.ProductoId,
                Producto = producto.Nombre,
                Cantidad = cantidad,
                Costo = costo,
                Impuesto = itbis,
                ManejaLote = producto.ManejaLote,
                ManejaVencimiento = producto.ManejaVencimiento,
                NumeroLote = TxtNumeroLote.Text.Trim(),
                FechaVencimiento = DpFechaVencimiento.SelectedDate
            };

            // Adding the same product twice creates two separate lines; nothing merges them.
            _items.Add(item);
            RefrescarGrid();

            // Clearing the code fires TextChanged, which sets the cost to 0.00 before the line
            // below empties it again.
            TxtProductoId.Text = "";
            TxtProducto.Text = "";
            TxtCantidad.Text = "";
            TxtCosto.Text = "";
            TxtNumeroLote.Text = "";
            DpFechaVencimiento.SelectedDate = null;
            // Focus returns to the code box without selecting its text, ready for the next scan.
            ProductScanInput.Focus(TxtProductoId, false);
        },
        "Compras",
        "No fue posible agregar el producto.",
        "Verifique los datos ingresados.",
        Window.GetWindow(this));
    }

    private void BtnGuardarCompra_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
        if (_items.Count == 0)
        {
            SelnoliaMessageBox.Show(
                "Sin productos",
                "Debe agregar al menos un producto.",
                Window.GetWindow(this));

            return;
        }

        if (CmbProveedor.SelectedValue == null)
        {
            SelnoliaMessageBox.Show(
                "Proveedor requerido",
                "Debe seleccionar un proveedor.",
                Window.GetWindow(this));

            return;
        }

        // SelectedValue is converted with Convert.ToInt32, which throws for a non-numeric value.
        int proveedorId = Convert.ToInt32(CmbProveedor.SelectedValue);
        
        int sucursalId;

        // When the session has no branch (0 or less), the branch typed in TxtSucursalId is used
        // instead; a non-numeric entry makes Convert.ToInt32 throw inside the Ejecutar wrapper.
        if (SessionService.SucursalId <= 0)
            sucursalId = Convert.ToInt32(TxtSucursalId.Text);
        else
            sucursalId = SessionService.SucursalId;
        int usuarioId = SessionService.UsuarioId;
        // When no ComboBoxItem is selected, the purchase type defaults to Contado and the payment
        // method to Efectivo.
        string tipoCompra = (CmbTipoCompra.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Contado";

        string metodoPago = (CmbMetodoPago.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Efectivo";

        // Only a credit purchase gets a due date, set 30 days from today. The comparison ignores
        // case but needs the accented spelling.
        DateTime? fechaVencimiento =
            tipoCompra.Equals(
                "Crédito",
                StringComparison.OrdinalIgnoreCase)

                ? DateTime.Today.AddDays(30)

                : null;
        _compraService.GuardarCompra(
            proveedorId,
            usuarioId,
            sucursalId,
            _items,
            tipoCompra,
            metodoPago,
            fechaVencimiento);

        SelnoliaMessageBox.Show(
            "Compra registrada",
            tipoCompra.Equals("Crédito", StringComparison.OrdinalIgnoreCase)
                ? "La compra fue guardada y enviada a cuentas por pagar."
                : "La compra fue guardada correctamente.",
            Window.GetWindow(this));

        // The list is cleared only after GuardarCompra returns, so a failed save keeps the lines
        // for another try.
        _items.Clear();
        RefrescarGrid();
        NavigationService?.Navigate(new ComprasPage());
        },
        "Compras",
        "No fue posible guardar la compra.",
        "Verifique proveedor, sucursal y productos.",
        Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Resets the whole form. The type and payment combos go back to their first entries, not
        // to having nothing selected.
        _items.Clear();

        RefrescarGrid();

        TxtProductoId.Text = "";
        TxtProducto.Text = "";
        TxtCantidad.Text = "";
        TxtCosto.Text = "";
        TxtNumeroLote.Text = "";
        DpFechaVencimiento.SelectedDate = null;

        CmbProveedor.SelectedIndex = -1;
        CmbTipoCompra.SelectedIndex = 0;
        CmbMetodoPago.SelectedIndex = 0;
    }

    private void BtnRegresar_Click(
        object sender,
        RoutedEventArgs e)
    {
        NavigationService?.Navigate(new ComprasPage());
    }

    private void CargarProductoPorId()
    {
        // Resolves the code box text through ProductSelectionService, then writes that product's
        // code back into the box before filling the other fields. That write fires TextChanged and
        // clears those fields, so it has to come first.
        var producto = ProductSelectionService.Select(
            _productService,
            Window.GetWindow(this),
            TxtProductoId.Text);

        if (producto == null)
        {
            SelnoliaMessageBox.Show(
                "Producto no encontrado",
                "No existe un producto con ese ID.",
                Window.GetWindow(this));

            return;
        }

        TxtProductoId.Text = ProductSelectionService.CodeOf(producto);
        TxtProducto.Text = producto.Nombre;

        TxtCosto.Text =
            producto.Costo.ToString(
                "0.00",
                System.Globalization.CultureInfo.InvariantCulture);

        // Al comprar mercancía, el sistema propone un lote nuevo.
        TxtNumeroLote.Text = InventoryLotRules.RequiresLot(producto.ManejaLote, producto.ManejaVencimiento)
            ? new LoteService().GenerarNumeroLote()
            : "";

        // El vencimiento solo se habilita cuando el producto lo maneja.
        DpFechaVencimiento.IsEnabled = producto.ManejaVencimiento;

        // The cursor moves to quantity with its text selected, so the next keystrokes replace it.
        TxtCantidad.Focus();
        TxtCantidad.SelectAll();
    }

    private void TxtProductoId_KeyDown(
        object sender,
        System.Windows.Input.KeyEventArgs e)
    {
        // El escáner HID envía Enter al final del código.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    CargarProductoPorId();
                },
                "Compras",
                "No fue posible cargar el producto.",
                "Verifique que el ID del producto exista.",
                Window.GetWindow(this));

            // Set after the lookup runs, whether it succeeded or not, so that Enter goes no
            // further.
            e.Handled = true;
        }
    }

    private void BtnEliminarLinea_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (DgItems.SelectedItem is not CompraItemModel item)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione producto",
                    "Debe seleccionar una línea.",
                    Window.GetWindow(this));

                return;
            }

            // The selected row is removed from _items by reference, so only that exact line object
            // goes.
            _items.Remove(item);

            RefrescarGrid();
        },
        "Compras",
        "No fue posible eliminar la línea.",
        "Seleccione una línea válida.",
        Window.GetWindow(this));
    }

    private void BtnActualizarLinea_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Rewrites the selected line from the edit boxes. Product and name stay unchanged; the
        // product is fetched again only for its current ITBIS and lot flags. Failed checks are
        // thrown instead of shown, which leaves the message to the Ejecutar wrapper.
        SafeActionService.Ejecutar(() =>
        {
            if (DgItems.SelectedItem is not CompraItemModel item)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione línea",
                    "Debe seleccionar una línea para actualizar.",
                    Window.GetWindow(this));

                return;
            }

            decimal cantidad = LeerDecimal(TxtCantidad.Text);
            decimal costo = LeerDecimal(TxtCosto.Text);

            if (cantidad <= 0 || costo < 0)
            {
                throw new ArgumentException("Cantidad o costo inválido.");
            }

            var producto = _productService.ObtenerProductoPorId(item.ProductoId);
            if (producto == null)
            {
                throw new InvalidOperationException("El producto ya no existe.");
            }

            InventoryLotRules.ValidateReceipt(
                producto.ManejaLote,
                producto.ManejaVencimiento,
                TxtNumeroLote.Text,
                DpFechaVencimiento.SelectedDate,
                DateTime.Today);

            // The line object is changed in place. The grid shows the new values only because
            // RefrescarGrid rebinds it below.
            item.Cantidad = cantidad;
            item.Costo = costo;
            item.Impuesto = cantidad * costo * (producto.ITBIS / 100m);
            item.NumeroLote = TxtNumeroLote.Text.Trim();
            item.FechaVencimiento = DpFechaVencimiento.SelectedDate;

            RefrescarGrid();
        },
        "Compras",
        "No fue posible actualizar la línea.",
        "Verifique cantidad y costo.",
        Window.GetWindow(this));
    }
    private void DgItems_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Loads the selected line into the edit boxes so Actualizar can change it. TxtProductoId
        // is set first because its TextChanged handler clears cost, lot and expiry, which the
        // following lines then fill again.
        if (DgItems.SelectedItem is not CompraItemModel item)
            return;
        var producto = _productService.ObtenerProductoPorId(item.ProductoId);
        TxtProductoId.Text = producto?.Codigo ?? "";
        TxtProducto.Text = item.Producto;

        // "0.##" drops trailing zeros, so 3 shows as "3" and 2.5 as "2.5"; quantities with more
        // decimals are rounded in the box.
        TxtCantidad.Text =
            item.Cantidad.ToString(
                "0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        TxtCosto.Text =
            item.Costo.ToString(
                "0.00",
                System.Globalization.CultureInfo.InvariantCulture);
        TxtNumeroLote.Text = item.NumeroLote;
        DpFechaVencimiento.SelectedDate = item.FechaVencimiento;
    }
    private void BtnBuscarProducto_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var buscar = new BuscarProductoWindow(
                TxtProductoId.Text.Trim())
            {
                Owner = Window.GetWindow(this)
            };
            
            // Any result other than an explicit true, such as closing the dialog, leaves the
            // fields untouched.
            if (buscar.ShowDialog() != true)
                return;
            
            var producto = buscar.ProductoSeleccionado;

            // Fills the fields the same way as CargarProductoPorId, with the code written first,
            // except that the quantity text is not selected.
            TxtProductoId.Text = ProductSelectionService.CodeOf(producto);
            TxtProducto.Text = producto.Nombre;
            TxtCosto.Text = producto.Costo.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            TxtNumeroLote.Text = InventoryLotRules.RequiresLot(producto.ManejaLote, producto.ManejaVencimiento)
            ? new LoteService().GenerarNumeroLote()
            : "";
            DpFechaVencimiento.IsEnabled = producto.ManejaVencimiento;

            TxtCantidad.Focus();
        },
        "Compras",
        "No fue posible buscar productos.",
        "Verifique que existan productos registrados.",
        Window.GetWindow(this));
    }
    private void CalcularTotalesVisuales()
    {
        // The subtotal is quantity × cost without tax, and the total adds the stored line taxes:
        // lines of 2 × 100 at ITBIS 18 and 1 × 50 at ITBIS 0 give 250, 36 and 286.
        decimal subtotal =
            _items.Sum(x => x.Cantidad * x.Costo);

        decimal itbis =
            _items.Sum(x => x.Impuesto);

        decimal total =
            subtotal + itbis;

        TxtSubtotal.Text =
            subtotal.ToString(
                "0.00",
                System.Globalization.CultureInfo.InvariantCulture);

        TxtImpuesto.Text =
            itbis.ToString(
                "0.00",
                System.Globalization.CultureInfo.InvariantCulture);

        TxtTotal.Text =
            total.ToString(
                "0.00",
                System.Globalization.CultureInfo.InvariantCulture);
    }
}
