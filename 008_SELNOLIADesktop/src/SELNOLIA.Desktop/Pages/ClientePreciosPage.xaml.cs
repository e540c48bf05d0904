/*
 * Manages special prices for one client, whose id and name are fixed when the page is built. The
 * grid lists that client's products from ClientePrecioCreditoService, filtered by the text in
 * TxtBuscar. Picking a row stores it in _seleccionado and fills the product, base-price and
 * client-price fields. Guardar parses the client price and saves it for the selected product, and
 * Quitar removes it. Both reload the grid with the current search text so the filter survives the
 * change. Enter in the search box and the scan helper attached in the constructor both run the
 * same search as the Buscar button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class ClientePreciosPage : Page
{
    private readonly ClientePrecioCreditoService _service = new();
    private readonly int _clienteId;
    private readonly string _clienteNombre;
    /// <summary>
    /// Grid item currently being edited. Null means no product is chosen, which Guardar and Quitar
    /// check first. Only its ProductoId is sent to the service.
    /// </summary>
    private ClientePrecioModel? _seleccionado;

    public ClientePreciosPage(int clienteId, string clienteNombre)
    {
        InitializeComponent();
        // Hooks TxtBuscar to the scan helper with a callback that runs the Buscar button's
        // handler.
        Helpers.ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()), true);


        _clienteId = clienteId;
        _clienteNombre = clienteNombre;

        // The title is set once, since the client can't change for the life of this page.
        TxtTitulo.Text = "Precios especiales - " + _clienteNombre;

        CargarPrecios();
    }

    private void CargarPrecios(string filtro = "")
    {
        // Each reload asks the service for this page's client only, with the given filter.
        DgPrecios.ItemsSource = _service.ObtenerPreciosCliente(_clienteId, filtro);
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and returns 0 if both fail. For
    /// example, "12.50" is parsed as 12.50 by the invariant attempt, and the current culture is
    /// never tried.
    /// </summary>
    private static decimal LeerDecimal(string valor)
    {
        if (decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariante))
        {
            return invariante;
        }

        if (decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var actual))
        {
            return actual;
        }

        return 0;
    }

    private void DgPrecios_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgPrecios.SelectedItem is not ClientePrecioModel producto)
        {
            return;
        }

        _seleccionado = producto;
        TxtProducto.Text = producto.Producto;
        // N2 formats with two decimals and the current culture's separators. For example, 1234.5
        // becomes "1,234.50" under en-US.
        TxtPrecioBase.Text = producto.PrecioBase.ToString("N2");
        TxtPrecioCliente.Text = producto.PrecioCliente.ToString("N2");
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            CargarPrecios(TxtBuscar.Text.Trim());
        },
        "Precios de cliente",
        "No fue posible buscar productos.",
        "Verifique el criterio de búsqueda.",
        Window.GetWindow(this));
    }

    private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marks Enter as handled so it isn't processed further. It then reuses the button handler;
        // KeyEventArgs is a RoutedEventArgs, so it can be passed straight through.
        e.Handled = true;
        BtnBuscar_Click(sender, e);
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Clears the search text so the box matches the unfiltered list shown.
            TxtBuscar.Text = "";
            CargarPrecios();
        },
        "Precios de cliente",
        "No fue posible refrescar precios.",
        "Intente nuevamente.",
        Window.GetWindow(this));
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_seleccionado == null)
            {
                SelnoliaMessageBox.Show("Seleccione producto", "Debe seleccionar un producto para asignar precio especial.", Window.GetWindow(this));
                return;
            }

            var precio = LeerDecimal(TxtPrecioCliente.Text);

            // Only negative values are refused here, so zero is accepted.
            if (precio < 0)
            {
                SelnoliaMessageBox.Show("Precio inválido", "El precio especial no puede ser negativo.", Window.GetWindow(this));
                return;
            }

            // Saves for this page's client and the selected product's id. _seleccionado stays set
            // afterward, so the same product can be priced again without reselecting it.
            _service.GuardarPrecioCliente(_clienteId, _seleccionado.ProductoId, precio);

            // Reloads with the current search text rather than an empty filter, so the user's
            // filtered view is kept.
            CargarPrecios(TxtBuscar.Text.Trim());
            SelnoliaMessageBox.Show("Precio guardado", "El precio especial del cliente fue guardado correctamente.", Window.GetWindow(this));
        },
        "Precios de cliente",
        "No fue posible guardar el precio especial.",
        "Verifique el cliente, producto y precio.",
        Window.GetWindow(this));
    }

    private void BtnQuitar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_seleccionado == null)
            {
                SelnoliaMessageBox.Show("Seleccione producto", "Debe seleccionar un producto para quitar su precio especial.", Window.GetWindow(this));
                return;
            }

            _service.QuitarPrecioCliente(_clienteId, _seleccionado.ProductoId);

            CargarPrecios(TxtBuscar.Text.Trim());
            // Runs after the reload so the form and _seleccionado end empty, because the removed
            // price no longer applies to the fields shown.
            LimpiarSeleccion();
        },
        "Precios de cliente",
        "No fue posible quitar el precio especial.",
        "Seleccione un producto válido.",
        Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        LimpiarSeleccion();
    }

    /// <summary>
    /// Returns the form to its no-selection state. The product box shows a prompt instead of being
    /// emptied.
    /// </summary>
    private void LimpiarSeleccion()
    {
        _seleccionado = null;
        DgPrecios.SelectedItem = null;
        TxtProducto.Text = "Seleccione un producto de la lista.";
        TxtPrecioBase.Text = "";
        TxtPrecioCliente.Text = "";
    }

    private void BtnRegresar_Click(object sender, RoutedEventArgs e)
    {
        // Goes back to a new ClientesPage. If there is no NavigationService, nothing happens.
        NavigationService?.Navigate(new ClientesPage());
    }
}
