/*
 * A WPF page for listing, searching, creating, editing, activating and deactivating suppliers, and
 * for opening a selected supplier's account statement or commercial file. The grid is filled from
 * ProveedorService. Selecting a row copies its fields into the form and stores its id in
 * _proveedorIdSeleccionado, which the edit, activate and deactivate handlers read. Most handlers
 * run their work through SafeActionService.Ejecutar with a title, an error message, a hint and the
 * owner window. After each create, update or state change the grid is reloaded without a filter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class ProveedoresPage : Page
{
    private readonly ProveedorService _proveedorService = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    /// <summary>
    /// Id of the row last picked in the grid; 0 means nothing is selected. It is set only by
    /// DgProveedores_SelectionChanged and reset only by Limpiar, and handlers treat any value of 0
    /// or less as no selection.
    /// </summary>
    private int _proveedorIdSeleccionado;

    public ProveedoresPage()
    {
        InitializeComponent();

        // The tax-id label and grid column header take their text from the current regional
        // profile, so the same page shows the identifier name of the active region.
        AplicarPerfilRegional();
        CargarProveedores();
    }
    private void AplicarPerfilRegional()
    {
        var perfil = _regionalProfileService.ObtenerPerfilActual();

        LblRNC.Text = perfil.BusinessTaxIdName;
        ColRNC.Header = perfil.BusinessTaxIdName;
    }

    /// <summary>
    /// Replaces the grid's whole item source with the service result for the filter. Callers pass
    /// either trimmed search text or nothing.
    /// </summary>
    private void CargarProveedores(string filtro = "")
    {
        DgProveedores.ItemsSource = _proveedorService.ObtenerProveedores(filtro);
    }
    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            CargarProveedores(TxtBuscar.Text.Trim());
        },
        "Proveedores",
        "No fue posible buscar proveedores.",
        "Verifique el criterio de búsqueda e intente nuevamente.",
        Window.GetWindow(this));
    }

    private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter runs a search. Marking the event handled keeps the key from being processed
        // further.
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        CargarProveedores(TxtBuscar.Text.Trim());
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // The search box is emptied as well, so the text shown matches the unfiltered list
            // that is loaded next.
            TxtBuscar.Text = "";
            CargarProveedores();
        },
        "Proveedores",
        "No fue posible refrescar proveedores.",
        "Intente nuevamente.",
        Window.GetWindow(this));
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                SelnoliaMessageBox.Show(
                    "Campos requeridos",
                    "El nombre del proveedor es obligatorio.",
                    Window.GetWindow(this));
                return;
            }

            // An empty email passes CorreoValido, so email is optional and is only checked when
            // something was typed.
            if (!CorreoValido(TxtCorreo.Text))
            {
                SelnoliaMessageBox.Show(
                    "Correo inválido",
                    "El correo del proveedor no tiene un formato válido.",
                    Window.GetWindow(this));

                TxtCorreo.Focus();
                return;
            }

            // ProveedorId is left at its default here, so this path always creates a new record,
            // even when a row is selected in the grid.
            var proveedor = new ProveedorModel
            {
                Nombre = TxtNombre.Text.Trim(),
                RNC = TxtRNC.Text.Trim(),
                Telefono = TxtTelefono.Text.Trim(),
                Correo = TxtCorreo.Text.Trim(),
                Direccion = TxtDireccion.Text.Trim()
            };

            _proveedorService.CrearProveedor(proveedor);

            // Limpiar runs before the reload so the selected id returns to 0 and the form no
            // longer points at any record.
            Limpiar();
            CargarProveedores();

            SelnoliaMessageBox.Show(
                "Proveedor creado",
                "El proveedor fue registrado correctamente.",
                Window.GetWindow(this));
        },
        "Proveedores",
        "No fue posible guardar el proveedor.",
        "Verifique que los datos estén correctos.",
        Window.GetWindow(this));
    }

    private void BtnEditar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Edit depends on the id stored at selection time, not on the grid's current
            // SelectedItem.
            if (_proveedorIdSeleccionado <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione proveedor",
                    "Debe seleccionar un proveedor para editar.",
                    Window.GetWindow(this));
                return;
            }

            if (!CorreoValido(TxtCorreo.Text))
            {
                SelnoliaMessageBox.Show(
                    "Correo inválido",
                    "El correo del proveedor no tiene un formato válido.",
                    Window.GetWindow(this));

                TxtCorreo.Focus();
                return;
            }

            // The stored id is what tells ActualizarProveedor which record to overwrite with the
            // trimmed form values.
            var proveedor = new ProveedorModel
            {
                ProveedorId = _proveedorIdSeleccionado,
                Nombre = TxtNombre.Text.Trim(),
                RNC = TxtRNC.Text.Trim(),
                Telefono = TxtTelefono.Text.Trim(),
                Correo = TxtCorreo.Text.Trim(),
                Direccion = TxtDireccion.Text.Trim()
            };

            _proveedorService.ActualizarProveedor(proveedor);

            Limpiar();
            CargarProveedores();

            SelnoliaMessageBox.Show(
                "Proveedor actualizado",
                "El proveedor fue actualizado correctamente.",
                Window.GetWindow(this));
        },
        "Proveedores",
        "No fue posible actualizar el proveedor.",
        "Seleccione un proveedor válido.",
        Window.GetWindow(this));
    }

    private void BtnActivar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_proveedorIdSeleccionado <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione proveedor",
                    "Debe seleccionar un proveedor.",
                    Window.GetWindow(this));
                return;
            }

            // The form is not cleared here, so the selected id stays set and the same supplier can
            // be toggled again without reselecting it.
            _proveedorService.CambiarEstado(_proveedorIdSeleccionado, true);
            CargarProveedores();
        },
        "Proveedores",
        "No fue posible activar el proveedor.",
        "Seleccione un proveedor válido.",
        Window.GetWindow(this));
    }

    private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_proveedorIdSeleccionado <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione proveedor",
                    "Debe seleccionar un proveedor.",
                    Window.GetWindow(this));
                return;
            }

            _proveedorService.CambiarEstado(_proveedorIdSeleccionado, false);
            CargarProveedores();
        },
        "Proveedores",
        "No fue posible desactivar el proveedor.",
        "Seleccione un proveedor válido.",
        Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        Limpiar();
    }

    private void BtnEstadoCuenta_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Reads the grid's SelectedItem directly instead of the stored id, so after Limpiar or
            // a reload that drops the selection this check fails.
            var proveedor = DgProveedores.SelectedItem as ProveedorModel;

            if (proveedor == null || proveedor.ProveedorId <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione proveedor",
                    "Debe seleccionar un proveedor para consultar su estado de cuenta.",
                    Window.GetWindow(this));
                return;
            }

            // NavigationService is null when the page is not hosted in a navigation container, and
            // in that case the call is skipped silently. esCliente false makes the target page
            // treat the id as a supplier.
            NavigationService?.Navigate(new EstadoCuentaPage(
                proveedor.ProveedorId,
                proveedor.Nombre,
                esCliente: false));
        },
        "Proveedores",
        "No fue posible abrir el estado de cuenta del proveedor.",
        "Seleccione un proveedor válido e intente nuevamente.",
        Window.GetWindow(this));
    }

    private void BtnFichaComercial_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var proveedor = DgProveedores.SelectedItem as ProveedorModel;

            if (proveedor == null || proveedor.ProveedorId <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione proveedor",
                    "Debe seleccionar un proveedor para abrir su ficha comercial.",
                    Window.GetWindow(this));
                return;
            }

            NavigationService?.Navigate(new TerceroFichaComercialPage(
                proveedor.ProveedorId,
                proveedor.Nombre,
                esCliente: false));
        },
        "Proveedores",
        "No fue posible abrir la ficha comercial del proveedor.",
        "Seleccione un proveedor válido e intente nuevamente.",
        Window.GetWindow(this));
    }
    private void DgProveedores_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var proveedor = DgProveedores.SelectedItem as ProveedorModel;

        // A reload or Limpiar can leave SelectedItem null. The early return keeps the form and the
        // stored id as they were, so only Limpiar resets them.
        if (proveedor == null)
            return;

        _proveedorIdSeleccionado = proveedor.ProveedorId;
        TxtNombre.Text = proveedor.Nombre;
        TxtRNC.Text = proveedor.RNC;
        TxtTelefono.Text = proveedor.Telefono;
        TxtCorreo.Text = proveedor.Correo;
        TxtDireccion.Text = proveedor.Direccion;
    }

    private bool CorreoValido(string correo)
    {
        if (string.IsNullOrWhiteSpace(correo))
            return true;

        correo = correo.Trim();

        return correo.Contains("@") &&
               correo.Contains(".") &&
               !correo.Contains(" ");
    }
    /// <summary>
    /// The id is zeroed first. Setting SelectedItem to null afterwards raises SelectionChanged,
    /// which returns early on null and so does not refill the emptied fields.
    /// </summary>
    private void Limpiar()
    {
        _proveedorIdSeleccionado = 0;

        TxtNombre.Text = "";
        TxtRNC.Text = "";
        TxtTelefono.Text = "";
        TxtCorreo.Text = "";
        TxtDireccion.Text = "";

        DgProveedores.SelectedItem = null;
    }
}
