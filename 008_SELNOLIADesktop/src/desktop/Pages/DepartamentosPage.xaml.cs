/*
 * Manages departments on one page. A grid lists them from DepartamentoService, a search box
 * filters that list, and one name field is used both to create and to edit. Picking a row stores
 * its id in _departamentoIdSeleccionado and copies its name into the field. Edit, activate and
 * deactivate act on that stored id, while save always creates a new department. Each service call
 * runs inside SafeActionService.Ejecutar with a title, a failure message and a hint, and each
 * create, edit, activate or deactivate is followed by a grid reload.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class DepartamentosPage : Page
{
    /// <summary>
    /// One service instance is created with the page and used for every query and change the page
    /// makes.
    /// </summary>
    private readonly DepartamentoService _departamentoService = new();

    /// <summary>
    /// Id of the department picked in the grid, with 0 meaning none. Only Limpiar resets it: a
    /// reload or a null selection leaves it unchanged, so activate and deactivate still act on a
    /// row that is no longer highlighted.
    /// </summary>
    private int _departamentoIdSeleccionado;

    public DepartamentosPage()
    {
        InitializeComponent();

        CargarDepartamentos();
    }

    /// <summary>
    /// Replaces the grid's ItemsSource with a fresh result on every call. The constructor and the
    /// refresh button use the empty default, so they load with no search text.
    /// </summary>
    private void CargarDepartamentos(string filtro = "")
    {
        DgDepartamentos.ItemsSource =
            _departamentoService.ObtenerDepartamentos(filtro);
    }

    private void BtnBuscar_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The search text is trimmed first, so "  ventas " is sent as "ventas".
        SafeActionService.Ejecutar(
            () =>
            {
                CargarDepartamentos(
                    TxtBuscar.Text.Trim());
            },
            "Departamentos",
            "No fue posible buscar departamentos.",
            "Verifique el criterio de búsqueda e intente nuevamente.", Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // The box is cleared so that it matches the reload below, which passes no filter.
                TxtBuscar.Text = "";

                CargarDepartamentos();
            },
            "Departamentos",
            "No fue posible refrescar departamentos.",
            "Intente nuevamente en unos segundos.", Window.GetWindow(this));
    }

    private void BtnGuardar_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // A name made only of whitespace counts as empty, so "   " is rejected here
                // instead of being trimmed to an empty name.
                if (
                    string.IsNullOrWhiteSpace(
                        TxtNombre.Text))
                {
                    SelnoliaMessageBox.Show(
                        "Campos requeridos",
                        "Debe ingresar el nombre del departamento.", Window.GetWindow(this));

                    return;
                }

                var nombre =
                    TxtNombre.Text.Trim();

                // The duplicate check gets 0 as its second argument here and the selected id in
                // BtnEditar_Click. In both cases it checks the same trimmed name that is then
                // saved.
                if (
                    _departamentoService
                        .ExisteNombre(
                            nombre,
                            0))
                {
                    SelnoliaMessageBox.Show(
                        "Departamento duplicado",
                        $"El departamento \"{nombre}\" ya existe. " +
                        $"Selecciónelo para editarlo.",
                        SelnoliaMessageType.Warning, Window.GetWindow(this));

                    return;
                }

                _departamentoService
                    .CrearDepartamento(
                        nombre);

                // Limpiar runs before the reload, so the field and the stored id are already
                // cleared when the grid is refilled. The confirmation appears only after the
                // reload.
                Limpiar();

                CargarDepartamentos();

                SelnoliaMessageBox.Show(
                    "Departamento creado",
                    "El departamento fue registrado correctamente.", Window.GetWindow(this));
            },
            "Departamentos",
            "No fue posible guardar el departamento.",
            "Verifique que el nombre no exista e intente nuevamente.", Window.GetWindow(this));
    }

    private void BtnEditar_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // An edit needs an id stored from a grid selection. Without one, the name is
                // neither checked nor saved.
                if (
                    _departamentoIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione departamento",
                        "Debe seleccionar un departamento para editar.", Window.GetWindow(this));

                    return;
                }

                if (
                    string.IsNullOrWhiteSpace(
                        TxtNombre.Text))
                {
                    SelnoliaMessageBox.Show(
                        "Campos requeridos",
                        "Debe ingresar el nombre del departamento.", Window.GetWindow(this));

                    return;
                }

                var nombre =
                    TxtNombre.Text.Trim();

                // This is the same check as on create, but with the selected id as the second
                // argument. If it finds a match, the update stops and the field keeps what was
                // typed.
                if (
                    _departamentoService
                        .ExisteNombre(
                            nombre,
                            _departamentoIdSeleccionado))
                {
                    SelnoliaMessageBox.Show(
                        "Departamento duplicado",
                        $"Otro departamento ya utiliza el nombre \"{nombre}\".",
                        SelnoliaMessageType.Warning, Window.GetWindow(this));

                    return;
                }

                // After a successful update, Limpiar resets the id to 0, so another edit needs a
                // new row selection.
                _departamentoService
                    .ActualizarDepartamento(
                        _departamentoIdSeleccionado,
                        nombre);

                Limpiar();

                CargarDepartamentos();

                SelnoliaMessageBox.Show(
                    "Departamento actualizado",
                    "El departamento fue actualizado correctamente.", Window.GetWindow(this));
            },
            "Departamentos",
            "No fue posible actualizar el departamento.",
            "Seleccione un departamento válido e intente nuevamente.", Window.GetWindow(this));
    }

    private void BtnActivar_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                if (
                    _departamentoIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione departamento",
                        "Debe seleccionar un departamento.", Window.GetWindow(this));

                    return;
                }

                // Activate passes true and BtnDesactivar_Click passes false. Neither clears the
                // selection, so the stored id stays usable after the reload.
                _departamentoService
                    .CambiarEstado(
                        _departamentoIdSeleccionado,
                        true);

                CargarDepartamentos();
            },
            "Departamentos",
            "No fue posible activar el departamento.",
            "Seleccione un departamento válido.", Window.GetWindow(this));
    }

    private void BtnDesactivar_Click(
        object sender,
        RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                if (
                    _departamentoIdSeleccionado <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione departamento",
                        "Debe seleccionar un departamento.", Window.GetWindow(this));

                    return;
                }

                _departamentoService
                    .CambiarEstado(
                        _departamentoIdSeleccionado,
                        false);

                CargarDepartamentos();
            },
            "Departamentos",
            "No fue posible desactivar el departamento.",
            "Seleccione un departamento válido.", Window.GetWindow(this));
    }

    private void BtnLimpiar_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Resets the form directly, outside SafeActionService.Ejecutar.
        Limpiar();
    }

    private void DgDepartamentos_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Clearing the selection, through Limpiar or a reload, also reaches this handler.
        // Returning early leaves the stored id and the name field untouched.
        if (
            DgDepartamentos.SelectedItem
                is not
                DepartamentoModel departamento)
        {
            return;
        }

        _departamentoIdSeleccionado =
            departamento.DepartamentoId;

        TxtNombre.Text =
            departamento.Nombre;
    }

    private void Limpiar()
    {
        // Setting SelectedItem to null can raise SelectionChanged, which returns early on null.
        // The order of these three lines therefore does not change the reset.
        _departamentoIdSeleccionado = 0;

        TxtNombre.Text = "";

        DgDepartamentos.SelectedItem = null;
    }

    private void BtnRegresar_Click(
        object sender,
        RoutedEventArgs e)
    {
        // NavigationService is null when the page has no navigation host, and the call is then
        // skipped. Each click builds a new RRHHPage.
        NavigationService?.Navigate(
            new RRHHPage());
    }
}
