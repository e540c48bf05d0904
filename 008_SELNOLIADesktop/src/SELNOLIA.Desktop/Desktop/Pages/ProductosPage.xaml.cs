/*
 * A WPF page for maintaining the product catalogue: listing and searching products, creating and
 * editing them, switching them active or inactive, receiving stock, attaching an image and
 * printing barcode labels. Choosing a row in the grid copies that product into the form and
 * records its id, and Limpiar puts the form back into new-product mode with a freshly generated
 * internal code. Most button handlers run their work through SafeActionService.Ejecutar, passing a
 * title, an error message, a hint and the owner window. The image choice is held in two fields
 * until save time, when PrepararImagenParaGuardar turns it into the stored path. Saving or editing
 * also posts a stock entry whenever the entry quantity is above zero.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ProductosPage : Page
    {
        private readonly ProductService _productService = new ProductService();
        private readonly InventoryService _inventoryService = new InventoryService();
        private readonly ProductImageService _productImageService = new ProductImageService();
        private readonly RegionalProfileService _regionalProfileService = new RegionalProfileService();
        private readonly LocalizationService _localizationService = new LocalizationService();
        /// <summary>
        /// Zero means no product is selected and the form describes a new product; edit, activate,
        /// deactivate and stock receipt all refuse to run unless this is above zero.
        /// </summary>
        private int _productoIdSeleccionado = 0;
        /// <summary>
        /// Full path of a file picked in the dialog that has not yet been stored through
        /// ProductImageService; empty when nothing is pending.
        /// </summary>
        private string _imagenSeleccionadaPendiente = "";
        /// <summary>
        /// Set when the user removes the image; at save time it wins over both a pending file and
        /// the path shown in TxtImagenRuta.
        /// </summary>
        private bool _quitarImagen = false;

        public ProductosPage()
        {
            InitializeComponent();

            _localizationService.ApplyTo(this);

            // A scan or Enter in the search box runs the same search as the button, and a scan in
            // the barcode box moves focus on to the name field.
            ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()), false);
            ProductScanInput.Attach(TxtCodigoBarra, () => TxtNombre.Focus(), true);
            TxtCodigoBarra.ToolTip = _localizationService.T("Ui.BarcodeHelp");
            // The tax label and default percentage come from the current regional profile; Limpiar
            // later writes the same default into TxtITBIS again.
            AplicarPerfilRegional();

            CargarProductos();
            // Limpiar runs after the list is loaded so the grid starts with no selection and the
            // form in new-product mode.
            Limpiar();
        }

        private void AplicarPerfilRegional()
        {
            var perfil = _regionalProfileService.ObtenerPerfilActual();
            LblITBIS.Text = perfil.TaxName + " %";
            TxtITBIS.Text = perfil.DefaultTaxPercent.ToString("0.##", CultureInfo.CurrentCulture);
        }

        private void CargarProductos(string filtro = "")
        {
            DgProductos.ItemsSource = _productService.ObtenerProductos(filtro);
        }

        /// <summary>
        /// Tries the invariant culture first and falls back to the current culture only if that
        /// fails, so "15.75" is always read as 15.75. Text that neither culture can parse,
        /// including an empty box, yields 0, so blank cost, price, tax or minimum fields are saved
        /// as zero rather than rejected.
        /// </summary>
        private decimal LeerDecimal(string valor)
        {
            if (decimal.TryParse(valor, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var resultado))
            {
                return resultado;
            }

            if (decimal.TryParse(valor, NumberStyles.Any,
                CultureInfo.CurrentCulture, out resultado))
            {
                return resultado;
            }

            return 0;
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // The search text is trimmed; an empty box behaves like a refresh.
                    CargarProductos(TxtBuscar.Text.Trim());
                },
                "Productos",
                "No fue posible realizar la búsqueda de productos.",
                "Verifique el criterio de búsqueda e intente nuevamente.",
                Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    TxtBuscar.Text = "";
                    CargarProductos();
                },
                "Productos",
                "No fue posible actualizar la lista de productos.",
                "Intente nuevamente en unos segundos.",
                Window.GetWindow(this));
        }

        /// <summary>
        /// Always creates a new product: _productoIdSeleccionado is never read here, so if a
        /// product is still selected, its unchanged code makes the duplicate check below stop the
        /// save.
        /// </summary>
        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // Runs before validation so that a blank code box is filled with a generated
                    // code before the duplicate check uses it.
                    AsegurarCodigoInterno();

                    if (string.IsNullOrWhiteSpace(TxtNombre.Text))
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Common.RequiredFields"),
                            _localizationService.T("Ui.ProductNameRequired"),
                            Window.GetWindow(this));
                        return;
                    }

                    // Passes 0 where the edit handler passes the product's own id, so the code is
                    // compared against every existing product.
                    if (_productService.ExisteCodigo(TxtCodigo.Text.Trim(), 0))
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.DuplicateCode"),
                            _localizationService.Format("Ui.DuplicateCodeMessage", TxtCodigo.Text.Trim()),
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));
                        return;
                    }

                    // Same check for the barcode.
                    if (_productService.ExisteCodigoBarra(TxtCodigoBarra.Text.Trim(), 0))
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.DuplicateBarcode"),
                            _localizationService.Format("Ui.DuplicateBarcodeMessage", TxtCodigoBarra.Text.Trim()),
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));
                        return;
                    }

                    var producto = new ProductModel
                    {
                        Codigo = TxtCodigo.Text.Trim(),
                        CodigoBarra = TxtCodigoBarra.Text.Trim(),
                        Nombre = TxtNombre.Text.Trim(),
                        Descripcion = TxtDescripcion.Text.Trim(),
                        ImagenRuta = PrepararImagenParaGuardar(0, TxtCodigo.Text.Trim()),
                        Costo = LeerDecimal(TxtCosto.Text),
                        PrecioVenta = LeerDecimal(TxtPrecioVenta.Text),
                        ITBIS = LeerDecimal(TxtITBIS.Text),
                        ExistenciaMinima = LeerDecimal(TxtMinimo.Text),
                        ManejaLote = ChkManejaLote.IsChecked == true,
                        ManejaVencimiento = ChkManejaVencimiento.IsChecked == true
                    };

                    // The id returned here is what the optional stock entry is posted against.
                    var productoId = _productService.CrearProducto(producto);

                    // Posts stock only when the entry quantity is above zero, using the cost box
                    // as the unit cost.
                    RegistrarEntradaSiIndicada(productoId, producto.Nombre);

                    // The form is cleared before the list is reloaded, which drops the selection
                    // and the pending image state.
                    Limpiar();
                    CargarProductos();

                    SelnoliaMessageBox.Show(
                        _localizationService.T("Ui.ProductCreated"),
                        _localizationService.T("Ui.ProductCreatedMessage"),
                        Window.GetWindow(this));
                },
                "Productos",
                "No fue posible guardar el producto.",
                "Verifique que el código no exista y que los valores sean correctos.",
                Window.GetWindow(this));
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // The id comes from the last grid selection; Limpiar sets it back to 0.
                    if (_productoIdSeleccionado <= 0)
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.SelectProduct"),
                            _localizationService.T("Ui.ProductForEdit"),
                            Window.GetWindow(this));
                        return;
                    }

                    var producto = new ProductModel
                    {
                        ProductoId = _productoIdSeleccionado,
                        Codigo = TxtCodigo.Text.Trim(),
                        CodigoBarra = TxtCodigoBarra.Text.Trim(),
                        Nombre = TxtNombre.Text.Trim(),
                        Descripcion = TxtDescripcion.Text.Trim(),
                        ImagenRuta = PrepararImagenParaGuardar(_productoIdSeleccionado, TxtCodigo.Text.Trim()),
                        Costo = LeerDecimal(TxtCosto.Text),
                        PrecioVenta = LeerDecimal(TxtPrecioVenta.Text),
                        ITBIS = LeerDecimal(TxtITBIS.Text),
                        ExistenciaMinima = LeerDecimal(TxtMinimo.Text),
                        ManejaLote = ChkManejaLote.IsChecked == true,
                        ManejaVencimiento = ChkManejaVencimiento.IsChecked == true
                    };

                    // Passing the product's own id keeps its current code from counting as a
                    // duplicate of itself.
                    if (_productService.ExisteCodigo(producto.Codigo, producto.ProductoId))
                    {
                        SelnoliaMessageBox.Show(
                            "Código duplicado",
                            $"Otro producto ya utiliza el código {producto.Codigo}.",
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));
                        return;
                    }

                    if (_productService.ExisteCodigoBarra(producto.CodigoBarra, producto.ProductoId))
                    {
                        SelnoliaMessageBox.Show(
                            "Código de barra duplicado",
                            $"Otro producto ya utiliza el código de barra {producto.CodigoBarra}.",
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));
                        return;
                    }

                    _productService.ActualizarProducto(producto);

                    // Because the entry quantity is reset to 0 on every selection, an ordinary
                    // edit posts no stock unless the user typed a quantity.
                    RegistrarEntradaSiIndicada(producto.ProductoId, producto.Nombre);

                    Limpiar();
                    CargarProductos();

                    SelnoliaMessageBox.Show(
                        _localizationService.T("Ui.ProductUpdated"),
                        _localizationService.T("Ui.ProductUpdatedMessage"),
                        Window.GetWindow(this));
                },
                "Productos",
                "No fue posible actualizar el producto.",
                "Seleccione un producto válido y verifique los datos ingresados.",
                Window.GetWindow(this));
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    if (_productoIdSeleccionado <= 0)
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.SelectProduct"),
                            _localizationService.T("Ui.ProductForActivate"),
                            Window.GetWindow(this));
                        return;
                    }

                    // After the reload the grid selection may be lost, but the selection handler
                    // ignores a null item, so the id and the form stay as they were.
                    _productService.CambiarEstado(_productoIdSeleccionado, true);
                    CargarProductos();
                },
                "Productos",
                "No fue posible activar el producto.",
                "Seleccione un producto válido e intente nuevamente.",
                Window.GetWindow(this));
        }

        private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    if (_productoIdSeleccionado <= 0)
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.SelectProduct"),
                            _localizationService.T("Ui.ProductForDeactivate"),
                            Window.GetWindow(this));
                        return;
                    }

                    _productService.CambiarEstado(_productoIdSeleccionado, false);
                    CargarProductos();
                },
                "Productos",
                "No fue posible desactivar el producto.",
                "Seleccione un producto válido e intente nuevamente.",
                Window.GetWindow(this));
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            Limpiar();
        }

        private void BtnGenerarCodigo_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // A product that is being edited and already has a code keeps it. A new
                    // product, or one whose code box is blank, gets a fresh code.
                    if (_productoIdSeleccionado > 0 && !string.IsNullOrWhiteSpace(TxtCodigo.Text))
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.FixedInternalCode"),
                            _localizationService.T("Ui.KeepInternalCode"),
                            SelnoliaMessageType.Info,
                            Window.GetWindow(this));
                        return;
                    }

                    TxtCodigo.Text = _productService.GenerarCodigoInternoUnico();
                },
                "Productos",
                "No fue posible generar el código interno.",
                "Intente nuevamente.",
                Window.GetWindow(this));
        }

        private void BtnFichaComercial_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    // Reads the grid's current item rather than _productoIdSeleccionado, so it
                    // needs a row that is still highlighted.
                    var producto = DgProductos.SelectedItem as ProductModel;
                    if (producto == null || producto.ProductoId <= 0)
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.SelectProduct"),
                            _localizationService.T("Ui.ProductForSheet"),
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));
                        return;
                    }

                    // NavigationService is null when the page is not hosted in a navigation
                    // container, and then nothing happens.
                    NavigationService?.Navigate(new ProductoFichaPage(producto.ProductoId));
                },
                "Productos",
                "No fue posible abrir la ficha comercial del producto.",
                "Seleccione un producto válido e intente nuevamente.",
                Window.GetWindow(this));
        }

        private void BtnRegistrarEntrada_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(
                () =>
                {
                    if (_productoIdSeleccionado <= 0)
                    {
                        SelnoliaMessageBox.Show(
                            _localizationService.T("Ui.SelectProduct"),
                            _localizationService.T("Ui.ProductForReceipt"),
                            SelnoliaMessageType.Warning,
                            Window.GetWindow(this));
                        return;
                    }

                    // With exigirCantidad true, a quantity of zero or less throws instead of being
                    // skipped, which ends the action before the reload and the success message.
                    RegistrarEntradaSiIndicada(_productoIdSeleccionado, TxtNombre.Text.Trim(), exigirCantidad: true);

                    // Reloads with the current search text so the filtered view is kept.
                    CargarProductos(TxtBuscar.Text.Trim());

                    SelnoliaMessageBox.Show(
                        _localizationService.T("Ui.StockReceived"),
                        _localizationService.T("Ui.ProductReceiptMessage"),
                        Window.GetWindow(this));
                },
                "Productos",
                "No fue posible registrar la entrada del producto.",
                "Verifique que la cantidad sea mayor que cero y que el producto esté seleccionado.",
                Window.GetWindow(this));
        }

        private void BtnImprimirEtiqueta_Click(object sender, RoutedEventArgs e)
        {
            var producto = DgProductos.SelectedItem as ProductModel;
            if (producto == null)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione un producto",
                    "Seleccione el producto cuya etiqueta desea imprimir.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            // The printed code falls back in this order: the barcode, then the internal code, then
            // one generated from the product id.
            var codigo = !string.IsNullOrWhiteSpace(producto.CodigoBarra)
                ? producto.CodigoBarra
                : (!string.IsNullOrWhiteSpace(producto.Codigo)
                    ? producto.Codigo
                    : new BarcodeService().GenerarCodigoBarraProducto(producto.ProductoId));

            int cantidad = 1;
            // int.TryParse sets cantidad to 0 on failure, hence the reset to 1; a missing box also
            // leaves the default of 1.
            if (TxtCantidadEtiquetas != null && !int.TryParse(TxtCantidadEtiquetas.Text.Trim(), out cantidad))
                cantidad = 1;
            // Keeps between 1 and 200 labels: "500" prints 200, while "0" and "-3" print 1.
            cantidad = Math.Clamp(cantidad, 1, 200);

            new BarcodePrinterService().ImprimirEtiquetaProducto(
                producto.Nombre,
                codigo,
                producto.PrecioVenta,
                cantidad);
        }

        private void DgProductos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after a reload or Limpiar, returns without touching the
            // form or the selected id.
            if (DgProductos.SelectedItem is not ProductModel producto)
            {
                return;
            }

            _productoIdSeleccionado = producto.ProductoId;
            TxtCodigo.Text = producto.Codigo;
            TxtCodigoBarra.Text = producto.CodigoBarra;
            TxtNombre.Text = producto.Nombre;
            TxtDescripcion.Text = producto.Descripcion;
            TxtImagenRuta.Text = producto.ImagenRuta;
            // Drops any image picked or removed for the previously selected product so that choice
            // is not applied to this one.
            _imagenSeleccionadaPendiente = "";
            _quitarImagen = false;
            MostrarImagenProducto(producto.ImagenRuta);
            // Numbers are written with the invariant culture, so LeerDecimal's invariant attempt
            // reads them straight back when the product is saved.
            TxtCosto.Text = producto.Costo.ToString("0.00", CultureInfo.InvariantCulture);
            TxtPrecioVenta.Text = producto.PrecioVenta.ToString("0.00", CultureInfo.InvariantCulture);
            // Resets the entry quantity so that editing this product does not post the stock typed
            // for another.
            TxtEntradaCantidad.Text = "0";
            TxtMinimo.Text = producto.ExistenciaMinima.ToString("0.##", CultureInfo.InvariantCulture);
            TxtITBIS.Text = producto.ITBIS.ToString("0.00", CultureInfo.InvariantCulture);
            ChkManejaLote.IsChecked = producto.ManejaLote;
            ChkManejaVencimiento.IsChecked = producto.ManejaVencimiento;
        }

        private void Limpiar()
        {
            _productoIdSeleccionado = 0;
            _imagenSeleccionadaPendiente = "";
            _quitarImagen = false;
            // Each clear asks the service for a new internal code, so a new product starts with
            // one already filled in.
            TxtCodigo.Text = _productService.GenerarCodigoInternoUnico();
            TxtCodigoBarra.Text = "";
            TxtNombre.Text = "";
            TxtDescripcion.Text = "";
            TxtImagenRuta.Text = "";
            MostrarImagenProducto("");
            TxtCosto.Text = "";
            TxtPrecioVenta.Text = "";
            TxtEntradaCantidad.Text = "0";
            TxtMinimo.Text = "0";
            TxtITBIS.Text = _regionalProfileService.ObtenerPerfilActual()
                .DefaultTaxPercent.ToString("0.##", CultureInfo.CurrentCulture);
            ChkManejaLote.IsChecked = false;
            ChkManejaVencimiento.IsChecked = false;
            if (TxtCantidadEtiquetas != null) TxtCantidadEtiquetas.Text = "1";
            // Clearing the selection raises SelectionChanged with a null item, which that handler
            // ignores.
            DgProductos.SelectedItem = null;
            // Focus goes to the barcode box so a new product can be scanned straight away.
            ProductScanInput.Focus(TxtCodigoBarra, false);
        }

        private void AsegurarCodigoInterno()
        {
            // Only a blank code is replaced; a typed code is kept as it is.
            if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
            {
                TxtCodigo.Text = _productService.GenerarCodigoInternoUnico();
            }
        }

        /// <summary>
        /// Posts a quick stock entry to the product's main inventory from the entry quantity and
        /// cost boxes. For example, quantity "5" and cost "12.50" post 5 units at 12.50 with the
        /// reason "Entrada desde Productos: " followed by the name.
        /// </summary>
        private void RegistrarEntradaSiIndicada(
            int productoId,
            string productoNombre,
            bool exigirCantidad = false)
        {
            decimal cantidad = LeerDecimal(TxtEntradaCantidad.Text);
            if (cantidad <= 0)
            {
                // Save and edit treat a zero quantity as "no entry"; only the explicit receipt
                // button demands a positive amount.
                if (exigirCantidad)
                {
                    throw new InvalidOperationException(
                        "La cantidad de entrada debe ser mayor que cero.");
                }

                return;
            }

            decimal costo = LeerDecimal(TxtCosto.Text);
            // A blank or unreadable cost is read as 0 and accepted; only a negative cost stops the
            // entry.
            if (costo < 0)
            {
                throw new InvalidOperationException(
                    "El costo de entrada no puede ser negativo.");
            }

            int inventarioId = _productService.ObtenerInventarioPrincipalId(productoId);
            string motivo = "Entrada desde Productos: " + productoNombre;

            // The entry is recorded against the user id held by SessionService.
            _inventoryService.RegistrarEntradaRapida(
                inventarioId,
                cantidad,
                costo,
                motivo,
                SessionService.UsuarioId,
                null,
                null);

            // Resets after a successful post so a later save of the same form does not post the
            // stock a second time.
            TxtEntradaCantidad.Text = "0";
        }

        private void BtnSeleccionarImagen_Click(object sender, RoutedEventArgs e)
        {
            var dialogo = new Microsoft.Win32.OpenFileDialog
            {
                Title = _localizationService.T("Ui.SelectProductImage"),
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
            };

            // A cancelled dialog leaves the current image state untouched.
            if (dialogo.ShowDialog() != true)
            {
                return;
            }

            // The file is only remembered here; it is stored through ProductImageService when the
            // product is saved.
            _imagenSeleccionadaPendiente = dialogo.FileName;
            _quitarImagen = false;
            TxtImagenRuta.Text = dialogo.FileName;
            MostrarImagenProducto(dialogo.FileName);
        }

        private void BtnQuitarImagen_Click(object sender, RoutedEventArgs e)
        {
            _imagenSeleccionadaPendiente = "";
            // Only the form changes now; the product keeps its image until it is saved, when the
            // empty path is written.
            _quitarImagen = true;
            TxtImagenRuta.Text = "";
            MostrarImagenProducto("");
        }

        /// <summary>
        /// Decides which path is saved, in this order: a removal gives "", a pending pick is stored
        /// through the service and the path it returns is used, and otherwise the text in
        /// TxtImagenRuta is kept. For example, a selected product with no new pick keeps its
        /// existing path.
        /// </summary>
        private string PrepararImagenParaGuardar(int productoId, string codigo)
        {
            if (_quitarImagen)
            {
                return "";
            }

            if (!string.IsNullOrWhiteSpace(_imagenSeleccionadaPendiente))
            {
                return _productImageService.SaveProductImage(
                    _imagenSeleccionadaPendiente,
                    productoId,
                    codigo);
            }

            return TxtImagenRuta.Text.Trim();
        }

        private void MostrarImagenProducto(string ruta)
        {
            // An empty path, or one whose file no longer exists, shows the placeholder instead of
            // an image.
            if (string.IsNullOrWhiteSpace(ruta) || !System.IO.File.Exists(ruta))
            {
                ImgProductoPreview.Source = null;
                TxtImagenPlaceholder.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit and does not keep the file open, so
                // the source can later be replaced or deleted.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // UriKind.Absolute requires a full path; a relative path throws here and ends in
                // the placeholder branch.
                bitmap.UriSource = new Uri(ruta, UriKind.Absolute);
                bitmap.EndInit();
                // Freezing makes the bitmap read-only.
                bitmap.Freeze();

                ImgProductoPreview.Source = bitmap;
                TxtImagenPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Any failure to decode the file, such as an unsupported format, also falls back
                // to the placeholder.
                ImgProductoPreview.Source = null;
                TxtImagenPlaceholder.Visibility = Visibility.Visible;
            }
        }
    }
}
