/*
 * Lists cargos from CargoService in the DgCargos grid and lets the user search, create, rename,
 * activate and deactivate them. Selecting a row stores its CargoId in _cargoIdSeleccionado and
 * copies its name into TxtNombre. The edit and state handlers read that field, and an id of 0
 * means nothing is selected. Every button handler except Limpiar and Regresar passes its work to
 * SafeActionService.Ejecutar with a page title, a failure message, a hint and the owner window.
 * Each of those handlers that completes reloads the grid afterward.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class CargosPage : Page
{
    private readonly CargoService _cargoService = new();
    /// <summary>
    /// Id of the row last picked in the grid. A value of 0 means none, which is what the &lt;= 0
    /// guards in the edit and state handlers test. Limpiar resets it to 0.
    /// </summary>
    private int _cargoIdSeleccionado;

    public CargosPage()
    {
        InitializeComponent();
        // InitializeComponent must run first because CargarCargos writes to DgCargos. The page
        // therefore opens with the unfiltered list.
        CargarCargos();
    }

    /// <summary>
    /// Replaces the grid's ItemsSource with whatever ObtenerCargos returns for the filter. The
    /// empty default is what every handler uses after a change.
    /// </summary>
    private void CargarCargos(string filtro = "")
    {
        DgCargos.ItemsSource = _cargoService.ObtenerCargos(filtro);
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Trimmed so leading or trailing spaces don't change the filter sent to the service.
            CargarCargos(TxtBuscar.Text.Trim());
        },
        "Cargos",
        "No fue posible buscar cargos.",
        "Verifique el criterio de búsqueda e intente nuevamente.",
        Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Clears the search box so the box and the unfiltered list shown agree.
            TxtBuscar.Text = "";
            CargarCargos();
        },
        "Cargos",
        "No fue posible refrescar cargos.",
        "Intente nuevamente en unos segundos.",
        Window.GetWindow(this));
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Only a blank name is rejected here. Any other rejection of the name is left to the
            // service, and the hint passed below mentions an existing name.
            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                SelnoliaMessageBox.Show("Campos requeridos", "Debe ingresar el nombre del cargo.", Window.GetWindow(this));
                return;
            }

            _cargoService.CrearCargo(TxtNombre.Text.Trim());

            // Limpiar resets the stored id as well as the text and selection. Because of that, a
            // later Editar can't reuse an old id.
            Limpiar();
            CargarCargos();

            SelnoliaMessageBox.Show("Cargo creado", "El cargo fue registrado correctamente.", Window.GetWindow(this));
        },
        "Cargos",
        "No fue posible guardar el cargo.",
        "Verifique que el nombre no exista e intente nuevamente.",
        Window.GetWindow(this));
    }

    private void BtnEditar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // Uses the id stored at selection time, not the grid's current row. The text in
            // TxtNombre becomes the new name of the row picked last.
            if (_cargoIdSeleccionado <= 0)
            {
                SelnoliaMessageBox.Show("Seleccione cargo", "Debe seleccionar un cargo para editar.", Window.GetWindow(this));
                return;
            }

            _cargoService.ActualizarCargo(_cargoIdSeleccionado, TxtNombre.Text.Trim());

            Limpiar();
            CargarCargos();

            SelnoliaMessageBox.Show("Cargo actualizado", "El cargo fue actualizado correctamente.", Window.GetWindow(this));
        },
        "Cargos",
        "No fue posible actualizar el cargo.",
        "Seleccione un cargo válido e intente nuevamente.",
        Window.GetWindow(this));
    }

    private void BtnActivar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_cargoIdSeleccionado <= 0)
            {
                SelnoliaMessageBox.Show("Seleccione cargo", "Debe seleccionar un cargo.", Window.GetWindow(this));
                return;
            }

            // true activates; BtnDesactivar_Click passes false. The form is not cleared here. When
            // the reload drops the grid selection, the null guard in DgCargos_SelectionChanged
            // leaves the stored id set.
            _cargoService.CambiarEstado(_cargoIdSeleccionado, true);
            CargarCargos();
        },
        "Cargos",
        "No fue posible activar el cargo.",
        "Seleccione un cargo válido.",
        Window.GetWindow(this));
    }

    private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            if (_cargoIdSeleccionado <= 0)
            {
                SelnoliaMessageBox.Show("Seleccione cargo", "Debe seleccionar un cargo.", Window.GetWindow(this));
                return;
            }

            _cargoService.CambiarEstado(_cargoIdSeleccionado, false);
            CargarCargos();
        },
        "Cargos",
        "No fue posible desactivar el cargo.",
        "Seleccione un cargo válido.",
        Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        Limpiar();
    }

    private void DgCargos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the selection is cleared, for example by Limpiar setting SelectedItem to
        // null. The stored id and name stay as they were.
        if (DgCargos.SelectedItem is not CargoModel cargo)
        {
            return;
        }

        _cargoIdSeleccionado = cargo.CargoId;
        TxtNombre.Text = cargo.Nombre;
    }

    /// <summary>
    /// Resets all form state. Setting SelectedItem to null may raise SelectionChanged, which the
    /// null guard ignores.
    /// </summary>
    private void Limpiar()
    {
        _cargoIdSeleccionado = 0;
        TxtNombre.Text = "";
        DgCargos.SelectedItem = null;
    }

    private void BtnRegresar_Click(object sender, RoutedEventArgs e)
    {
        // Builds a new RRHHPage to go back. If the page has no NavigationService, nothing happens.
        NavigationService?.Navigate(new RRHHPage());
    }
}
