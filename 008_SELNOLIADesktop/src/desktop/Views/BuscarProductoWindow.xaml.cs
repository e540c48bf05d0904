/*
 * Dialog for choosing a product. It opens with the caller's filter and lists only active products.
 * A search first tries an exact sale lookup, and a hit closes the dialog immediately; otherwise
 * the grid is reloaded with the matches. Callers read ProductoSeleccionado after the dialog
 * returns true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class BuscarProductoWindow : Window
    {
        private readonly ProductService _productService = new ProductService();

        /// <summary>
        /// Set only on the paths that end with DialogResult true. It stays null after a cancel.
        /// </summary>
        public ProductModel? ProductoSeleccionado { get; private set; }

        public BuscarProductoWindow(string filtro = "")
        {
            InitializeComponent();
            new LocalizationService().ApplyTo(this);
            TxtBuscar.Text = filtro;
            CargarProductos(filtro);
            // Hooks the search box so that ProductScanInput's callback runs the same search as the
            // Buscar button.
            ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()));
        }

        private void CargarProductos(string filtro = "")
        {

            // Inactive products are removed in memory after the service query returns.
            DgProductos.ItemsSource = _productService.ObtenerProductos(filtro)
                .Where(p => p.Activo)
                .ToList();

            // Clears the selection, so Enter or Seleccionar does nothing until the user picks a
            // row.
            DgProductos.SelectedItem = null;
        }

        private void SeleccionarProducto()
        {
            // With no row selected this is a no-op and the dialog stays open.
            if (DgProductos.SelectedItem is not ProductModel producto)
            {
                return;
            }

            ProductoSeleccionado = producto;
            DialogResult = true;
            Close();
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var filtro = TxtBuscar.Text.Trim();
                // An exact match skips the grid entirely. Setting DialogResult on a modal window
                // closes it, which is why this path has no Close call.
                var productoExacto = _productService.BuscarParaVenta(filtro);

                if (productoExacto != null)
                {
                    ProductoSeleccionado = productoExacto;
                    DialogResult = true;
                    return;
                }

                CargarProductos(filtro);
                // Returns focus to the search box so the next code can be typed or scanned right
                // away.
                ProductScanInput.Focus(TxtBuscar);
            }, "Productos", "No fue posible buscar el producto.", "Revise el codigo y los productos registrados.", this);
        }

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            SeleccionarProducto();
        }

        private void DgProductos_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled stops the DataGrid from moving to the next row before
                // the current one is chosen.
                e.Handled = true;
                SeleccionarProducto();
            }
        }

        private void DgProductos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SeleccionarProducto();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
