/*
 * Lists permissions in a grid with an optional text filter, creates new ones from module, action
 * and description fields, and switches the selected one between active and inactive. All of this
 * goes through one PermissionService instance. Each change then reloads the grid without a filter.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class PermisosPage : Page
{
    private readonly PermissionService _permissionService = new(null);

    public PermisosPage()
    {
        InitializeComponent();
        CargarPermisos();
    }

    /// <summary>
    /// Empty filter is the default, which the constructor and every change handler use. The page
    /// keeps no copy of the list; the grid binds straight to what ObtenerPermisos returns.
    /// </summary>
    private void CargarPermisos(string filtro = "")
    {
        DgPermisos.ItemsSource = _permissionService.ObtenerPermisos(filtro);
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        CargarPermisos(TxtBuscar.Text.Trim());
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the box first keeps the visible search text in line with the unfiltered list
        // loaded next.
        TxtBuscar.Text = "";
        CargarPermisos();
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // Module and action are required, and text made only of whitespace counts as empty.
        // Description may be blank and is passed trimmed.
        if (string.IsNullOrWhiteSpace(TxtModulo.Text) ||
            string.IsNullOrWhiteSpace(TxtAccion.Text))
        {
            SelnoliaMessageBox.Show(
                "Campos requeridos",
                "Debe ingresar módulo y acción.",
                Window.GetWindow(this));
            return;
        }

        _permissionService.CrearPermiso(
            TxtModulo.Text.Trim(),
            TxtAccion.Text.Trim(),
            TxtDescripcion.Text.Trim());

        Limpiar();
        CargarPermisos();

        SelnoliaMessageBox.Show(
            "Permiso creado",
            "El permiso fue registrado correctamente.",
            Window.GetWindow(this));
    }

    private void BtnActivar_Click(object sender, RoutedEventArgs e)
    {
        if (DgPermisos.SelectedItem is not Models.PermissionModel permiso)
        {
            SelnoliaMessageBox.Show(
                "Seleccione permiso",
                "Debe seleccionar un permiso.",
                Window.GetWindow(this));
            return;
        }

        // The reload afterwards drops any search filter that was applied, because CargarPermisos
        // runs with its empty default.
        _permissionService.CambiarEstado(permiso.PermisoId, true);
        CargarPermisos();
    }

    private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
    {
        if (DgPermisos.SelectedItem is not Models.PermissionModel permiso)
        {
            SelnoliaMessageBox.Show(
                "Seleccione permiso",
                "Debe seleccionar un permiso.",
                Window.GetWindow(this));
            return;
        }

        _permissionService.CambiarEstado(permiso.PermisoId, false);
        CargarPermisos();
    }

    private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        Limpiar();
    }

    private void Limpiar()
    {
        TxtModulo.Text = "";
        TxtAccion.Text = "";
        TxtDescripcion.Text = "";
    }
}
