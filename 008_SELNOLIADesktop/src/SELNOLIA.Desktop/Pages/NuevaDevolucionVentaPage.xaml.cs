/*
 * Builds the page for returning items from a sale. Its flow matches the purchase-return page: load
 * the returnable lines, pick quantities per line, validate, confirm, then register through
 * DevolucionService. It adds grid event handlers that recompute the total when cells are edited
 * directly. Before validating, it commits any edit still in progress in the grid. After a
 * successful registration it offers to print an 88 mm return ticket, then navigates to VentasPage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class NuevaDevolucionVentaPage : Page
{
    private readonly DevolucionService _devolucionService = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    /// <summary>
    /// Shared by the grid, the total and registration. Edits made in the grid land directly in
    /// these model objects.
    /// </summary>
    private readonly ObservableCollection<DevolucionDetalleModel> _lineas = new();
    private readonly long _ventaId;
    private readonly int _sucursalId;

    public NuevaDevolucionVentaPage(long ventaId, int sucursalId)
    {
        InitializeComponent();
        _ventaId = ventaId;
        _sucursalId = sucursalId;
        TxtTitulo.Text = $"Devolución de venta #{ventaId}";
        CargarLineas();
    }

    /// <summary>
    /// Refills the collection without duplicating lines and selects the first row if there is one.
    /// The explicit panel refresh handles a sale with no returnable lines.
    /// </summary>
    private void CargarLineas()
    {
        _lineas.Clear();
        foreach (var linea in _devolucionService.ObtenerLineasDisponiblesVenta(_ventaId)) _lineas.Add(linea);
        DgLineas.ItemsSource = _lineas;

        if (_lineas.Count > 0)
            DgLineas.SelectedIndex = 0;

        ActualizarProductoSeleccionado();
        CalcularTotal();
    }

    /// <summary>
    /// Sums TotalLinea over every line; an empty list yields 0.
    /// </summary>
    private void CalcularTotal()
    {
        var total = _lineas.Sum(x => x.TotalLinea);
        TxtTotal.Text = _regionalProfileService.FormatearMoneda(total);
    }

    private DevolucionDetalleModel? ObtenerLineaSeleccionada()
    {
        return DgLineas.SelectedItem as DevolucionDetalleModel;
    }

    private void ActualizarProductoSeleccionado()
    {
        var linea = ObtenerLineaSeleccionada();
        if (linea == null)
        {
            TxtProductoSeleccionado.Text = "Seleccione un producto de la tabla";
            TxtDisponibleSeleccionado.Text = "0.00";
            TxtCantidadDevolver.Text = "0.00";
            return;
        }

        TxtProductoSeleccionado.Text = linea.Producto;
        // Formatted in invariant culture, the same format TryReadDecimal tries first.
        TxtDisponibleSeleccionado.Text = linea.CantidadDisponible.ToString("0.##", CultureInfo.InvariantCulture);
        TxtCantidadDevolver.Text = linea.CantidadDevuelta.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries invariant culture, then the current culture, then invariant with commas stripped. For
    /// example, "7" parses immediately to 7, while text that matches none of these returns false.
    /// </summary>
    private static bool TryReadDecimal(string value, out decimal amount)
    {
        value = value.Trim();

        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            return true;

        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount))
            return true;

        return decimal.TryParse(value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>
    /// Rejects zero or negative quantities and anything above CantidadDisponible. With 2.5
    /// available, 3 fails and 2.5 passes. Either failure refocuses and selects the quantity box.
    /// </summary>
    private bool ValidarCantidadParaLinea(DevolucionDetalleModel linea, decimal cantidad)
    {
        if (cantidad <= 0)
        {
            SelnoliaMessageBox.Show(
                "Cantidad requerida",
                "Ingrese una cantidad mayor que cero para el producto seleccionado.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
            TxtCantidadDevolver.Focus();
            TxtCantidadDevolver.SelectAll();
            return false;
        }

        if (cantidad > linea.CantidadDisponible)
        {
            SelnoliaMessageBox.Show(
                "Cantidad excedida",
                $"Solo hay {linea.CantidadDisponible:0.##} disponible para devolver de este producto.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
            TxtCantidadDevolver.Focus();
            TxtCantidadDevolver.SelectAll();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the quantity before refreshing, so the redrawn row, the panel and the total all reflect
    /// it.
    /// </summary>
    private void AplicarCantidad(DevolucionDetalleModel linea, decimal cantidad)
    {
        linea.CantidadDevuelta = cantidad;
        DgLineas.Items.Refresh();
        ActualizarProductoSeleccionado();
        CalcularTotal();
    }

    private void DgLineas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ActualizarProductoSeleccionado();
    }

    /// <summary>
    /// Keeps the total in step when the user moves between cells after editing in the grid.
    /// </summary>
    private void DgLineas_CurrentCellChanged(object? sender, EventArgs e)
    {
        CalcularTotal();
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the model, so the total is recalculated
    /// later through the dispatcher, after the value has been written.
    /// </summary>
    private void DgLineas_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(CalcularTotal);
    }

    /// <summary>
    /// Follows the order selection, parse, validate, apply. The line is changed only if every step
    /// passes.
    /// </summary>
    private void BtnAplicarCantidad_Click(object sender, RoutedEventArgs e)
    {
        var linea = ObtenerLineaSeleccionada();
        if (linea == null)
        {
            SelnoliaMessageBox.Show("Producto requerido", "Seleccione primero el producto que desea devolver.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        if (!TryReadDecimal(TxtCantidadDevolver.Text, out var cantidad))
        {
            SelnoliaMessageBox.Show("Cantidad inválida", "Ingrese una cantidad válida para devolver.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            TxtCantidadDevolver.Focus();
            TxtCantidadDevolver.SelectAll();
            return;
        }

        if (!ValidarCantidadParaLinea(linea, cantidad))
            return;

        AplicarCantidad(linea, cantidad);
    }

    /// <summary>
    /// Uses the full available quantity, so no range check is needed beyond the guard against
    /// nothing being available.
    /// </summary>
    private void BtnDevolverTodo_Click(object sender, RoutedEventArgs e)
    {
        var linea = ObtenerLineaSeleccionada();
        if (linea == null)
        {
            SelnoliaMessageBox.Show("Producto requerido", "Seleccione primero el producto que desea devolver.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        if (linea.CantidadDisponible <= 0)
        {
            SelnoliaMessageBox.Show("Sin cantidad disponible", "Este producto ya no tiene cantidad disponible para devolución.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        AplicarCantidad(linea, linea.CantidadDisponible);
    }

    private void BtnRegistrar_Click(object sender, RoutedEventArgs e)
    {
        // Commits the pending cell edit, then the row, so values typed into the grid are in the
        // models before the total and the checks read them.
        DgLineas.CommitEdit(DataGridEditingUnit.Cell, true);
        DgLineas.CommitEdit(DataGridEditingUnit.Row, true);
        CalcularTotal();

        if (string.IsNullOrWhiteSpace(TxtMotivo.Text))
        {
            SelnoliaMessageBox.Show("Motivo requerido", "Debe escribir el motivo de la devolución antes de registrarla.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            TxtMotivo.Focus();
            return;
        }

        // At least one line must have a positive quantity. The loop below then rejects negative
        // values and values above the available amount on any line.
        if (!_lineas.Any(x => x.CantidadDevuelta > 0))
        {
            SelnoliaMessageBox.Show("Cantidad requerida", "Debe indicar al menos una cantidad a devolver.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        foreach (var linea in _lineas)
        {
            if (linea.CantidadDevuelta < 0)
            {
                SelnoliaMessageBox.Show("Cantidad inválida", "La cantidad a devolver no puede ser negativa.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            if (linea.CantidadDevuelta > linea.CantidadDisponible)
            {
                SelnoliaMessageBox.Show("Cantidad excedida", $"La cantidad de {linea.Producto} supera lo disponible para devolución.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }
        }

        // Everything after confirmation runs inside SafeActionService.Ejecutar, together with the
        // owner window and the message texts. Answering "No" returns without registering.
        SafeActionService.Ejecutar(() =>
        {
            var confirmar = SelnoliaConfirmBox.Confirm(
                "Registrar devolución",
                $"¿Desea registrar esta devolución para la venta #{_ventaId}?",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            if (!confirmar)
                return;

            var devolucionId = _devolucionService.RegistrarDevolucionVenta(
                _ventaId,
                SessionService.UsuarioId,
                _sucursalId,
                TxtMotivo.Text,
                _lineas.ToList());

            SelnoliaMessageBox.Show("Devolución registrada", $"La devolución #{devolucionId} fue registrada correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));

            // Asked only after registration has succeeded. Declining still leads on to navigation.
            var imprimir = SelnoliaConfirmBox.Confirm(
                "Imprimir comprobante",
                "¿Desea imprimir ahora el comprobante de devolución en ticket 88 mm?",
                SelnoliaMessageType.Info,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            // A new ReceiptPrintService prints the ticket for the id just returned by the service.
            if (imprimir)
                new ReceiptPrintService().ImprimirDevolucion88Mm(devolucionId, Window.GetWindow(this));

            NavigationService?.Navigate(new VentasPage());
        },
        "Devoluciones",
        "No fue posible registrar la devolución.",
        "Verifique cantidades, caja abierta, venta válida e inventario.",
        Window.GetWindow(this));
    }

    /// <summary>
    /// Returns to the sales list without registering anything.
    /// </summary>
    private void BtnRegresar_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new VentasPage());
    }
}
