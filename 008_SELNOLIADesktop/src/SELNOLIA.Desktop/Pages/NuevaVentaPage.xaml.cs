/*
 * Builds a sale as an in-memory list of lines and then saves it. A product reaches the line fields
 * from the search dialog or from an ID typed and confirmed with Enter. The Agregar button checks
 * the ID, quantity, price and that the product is active, then adds the line or merges it into a
 * matching one. Every change to the list goes through RefrescarGrid, which rebinds the grid and
 * recomputes the totals. Saving asks VentaService for inventory shortfalls, registers the sale
 * only if there are none, and then clears the page and leaves it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class NuevaVentaPage : Page
    {
        readonly VentaService _ventaService = new VentaService();
        readonly ClienteService _clienteService = new ClienteService();
        readonly ProductService _productService = new ProductService();
        /// <summary>
        /// Single source for both the grid and the totals; whatever changes it must call
        /// RefrescarGrid afterwards.
        /// </summary>
        readonly List<VentaItemModel> _items = new List<VentaItemModel>();

        public NuevaVentaPage()
        {
            InitializeComponent();
            // Passes an empty filter string to the client lookup.
            CargarClientes();
            RefrescarGrid();
        }

        void CargarClientes()
        {
            CmbCliente.ItemsSource =
                _clienteService.ObtenerClientes("");
        }

        /// <summary>
        /// Tries the invariant culture first and then the current culture, so "1.5" parses as 1.5
        /// either way. Text that neither accepts yields 0, which the quantity check rejects but the
        /// price check lets through as a free item.
        /// </summary>
        decimal LeerDecimal(string valor)
        {
            if (decimal.TryParse(
                valor,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var d))
                return d;

            if (decimal.TryParse(
                valor,
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out d))
                return d;

            return 0;
        }

        void RefrescarGrid()
        {
            // Clearing ItemsSource before assigning the same List again makes the grid rebuild its
            // rows, since a plain List raises no change notifications.
            DgItems.ItemsSource = null;
            DgItems.ItemsSource = _items;
            CalcularTotales();
        }

        /// <summary>
        /// The subtotal is quantity times price over all lines, while the total sums each line's
        /// TotalLinea, so the two can differ. Both use two decimals with a dot separator.
        /// </summary>
        void CalcularTotales()
        {
            decimal sub = _items.Sum(x =>
                x.Cantidad * x.Precio);

            decimal tot = _items.Sum(x =>
                x.TotalLinea);

            TxtSubtotal.Text =
                sub.ToString("0.00", CultureInfo.InvariantCulture);

            TxtTotal.Text =
                tot.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private void BtnBuscarProducto_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var win = new BuscarProductoWindow
                {
                    Owner = Window.GetWindow(this)
                };

                // Cancelling the dialog, or closing it with no product chosen, leaves the form
                // unchanged.
                if (win.ShowDialog() == true &&
                    win.ProductoSeleccionado != null)
                {
                    CargarProductoEnFormulario(
                        win.ProductoSeleccionado);
                }
            },
            "Ventas",
            "No fue posible buscar el producto.",
            "Verifique que existan productos registrados.",
            Window.GetWindow(this));
        }

        private void BtnAgregar_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Reads the ID from the text box, not from the dialog, so an ID typed without
                // pressing Enter is accepted too.
                if (!int.TryParse(
                    TxtProductoId.Text.Trim(),
                    out int productoId))
                {
                    SelnoliaMessageBox.Show(
                        "Producto requerido",
                        "Debe seleccionar o escribir un producto válido.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    TxtProductoId.Focus();
                    return;
                }

                decimal cantidad =
                    LeerDecimal(TxtCantidad.Text);

                decimal precio =
                    LeerDecimal(TxtPrecio.Text);

                // Zero or unparsable quantities stop here; a price of zero is allowed below.
                if (cantidad <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Cantidad inválida",
                        "La cantidad debe ser mayor que cero.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    TxtCantidad.Focus();
                    return;
                }

                if (precio < 0)
                {
                    SelnoliaMessageBox.Show(
                        "Precio inválido",
                        "El precio no puede ser negativo.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    TxtPrecio.Focus();
                    return;
                }

                // The product is fetched only after the field checks pass, and inactive products
                // are rejected even if the Enter lookup loaded them.
                var producto =
                    _productService.ObtenerProductoPorId(productoId);

                if (producto == null ||
                    !producto.Activo)
                {
                    SelnoliaMessageBox.Show(
                        "Producto no disponible",
                        "El producto no existe o está inactivo.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    return;
                }

                // Tax is quantity × price × ITBIS percent; for example 2 × 100.00 at 18 gives
                // 36.00. The discount is always set to 0.
                decimal impuesto = cantidad * precio *
                    (producto.ITBIS / 100m);

                // Lines merge only when both the product and the unit price match. Adding 1 and
                // then 2 at the same price gives one line of 3 with both taxes summed, while a
                // different price opens a separate line.
                var existente =
                    _items.FirstOrDefault(x =>
                        x.ProductoId == producto.ProductoId &&
                        x.Precio == precio);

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

                // The fields are cleared only after a successful add; any validation return above
                // keeps the user's input.
                RefrescarGrid();
                LimpiarLinea();
            },
            "Ventas",
            "No fue posible agregar el producto.",
            "Verifique producto, cantidad y precio.",
            Window.GetWindow(this));
        }

        private void BtnEliminarLinea_Click(
            object sender,
            RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                if (DgItems.SelectedItem
                    is not VentaItemModel row)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione producto",
                        "Debe seleccionar una línea para eliminar.",
                        Window.GetWindow(this));

                    return;
                }

                // Removes by reference, so the exact row object bound in the grid leaves the list.
                _items.Remove(row);
                RefrescarGrid();
            },
            "Ventas",
            "No fue posible eliminar la línea.",
            "Seleccione una línea válida.",
            Window.GetWindow(this));
        }

        private void BtnGuardarVenta_Click(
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

                // With no client selected the sale is passed on with a null client ID.
                int? clienteId = null;

                if (CmbCliente.SelectedValue != null)
                {
                    clienteId = Convert.ToInt32(
                        CmbCliente.SelectedValue);
                }

                int usuarioId =
                    SessionService.UsuarioId;

                // A branch ID of 0 or less in the session falls back to branch 1.
                int sucursalId =
                    SessionService.SucursalId > 0
                        ? SessionService.SucursalId
                        : 1;

                /*
                ============================================
                VALIDAR INVENTARIO
                ============================================
                */

                var faltantes =
                    _ventaService.ObtenerFaltantesInventario(
                        sucursalId,
                        _items);

                // Any shortfall aborts the save, and the service's messages are shown one per
                // line.
                if (faltantes.Count > 0)
                {
                    SelnoliaMessageBox.Show(
                        "Inventario insuficiente",
                        string.Join(
                            Environment.NewLine,
                            faltantes),
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    return;
                }

                /*
                ============================================
                GUARDAR VENTA
                ============================================
                */

                _ventaService.RegistrarVentaDesdeCaja(
                    clienteId,
                    usuarioId,
                    sucursalId,
                    _items,
                    "Contado",
                    "Efectivo",
                    new CajaService().ObtenerCajaAbierta(usuarioId, sucursalId)?.CajaId ?? 0);

                // The sale above is registered as "Contado"/"Efectivo", with cash box 0 when
                // ObtenerCajaAbierta returns null. The new ID is read from UltimaVentaId on the
                // same service instance, so this read must follow the registration call.
                long ventaId =
                    _ventaService.UltimaVentaId;

                SelnoliaMessageBox.Show(
                    "Venta registrada",
                    $"La venta #{ventaId} fue guardada correctamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));

                // The list and client selection are reset before leaving, so the page is empty if
                // navigation does not happen.
                _items.Clear();
                RefrescarGrid();

                CmbCliente.SelectedIndex = -1;

                // NavigationService is null when the page is not hosted in a navigation container,
                // in which case the emptied page stays on screen.
                NavigationService?.Navigate(
                    new VentasPage());
            },
            "Ventas",
            "No fue posible guardar la venta.",
            "Verifique cliente, productos e inventario disponible.",
            Window.GetWindow(this));
        }

        private void TxtProductoId_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Only Enter triggers a lookup; other keys pass through unhandled.
            if (e.Key != Key.Enter)
                return;

            SafeActionService.Ejecutar(() =>
            {
                if (!int.TryParse(
                    TxtProductoId.Text.Trim(),
                    out int productoId))
                {
                    // A non-numeric ID is ignored with no message.
                    return;
                }

                var producto =
                    _productService.ObtenerProductoPorId(productoId);

                // This lookup does not check Activo, so an inactive product can be loaded here and
                // is only refused when added.
                if (producto == null)
                {
                    SelnoliaMessageBox.Show(
                        "Producto no encontrado",
                        "No existe un producto con ese ID.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));

                    return;
                }

                CargarProductoEnFormulario(producto);
            },
            "Ventas",
            "No fue posible cargar el producto.",
            "Verifique que el producto exista y esté activo.",
            Window.GetWindow(this));

            // Set whatever the lookup's outcome, so Enter never travels further up the visual
            // tree.
            e.Handled = true;
        }

        /// <summary>
        /// Formats the price with the invariant culture so that the first parse in LeerDecimal
        /// reads it back. It resets the quantity to 1 and moves focus there for quick entry.
        /// </summary>
        void CargarProductoEnFormulario(
            ProductModel producto)
        {
            TxtProductoId.Text =
                producto.ProductoId.ToString();

            TxtProducto.Text =
                producto.Nombre;

            TxtPrecio.Text =
                producto.PrecioVenta.ToString(
                    "0.00",
                    CultureInfo.InvariantCulture);

            TxtCantidad.Text = "1";

            TxtCantidad.Focus();
        }

        /// <summary>
        /// Returns the line fields to their defaults and puts focus back on the ID for the next
        /// product.
        /// </summary>
        void LimpiarLinea()
        {
            TxtProductoId.Text = "";
            TxtProducto.Text = "";
            TxtCantidad.Text = "1";
            TxtPrecio.Text = "0.00";

            TxtProductoId.Focus();
        }
    }
}
