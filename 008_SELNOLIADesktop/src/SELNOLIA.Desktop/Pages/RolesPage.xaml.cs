/*
 * Lists roles in DgRoles with an optional text filter, creates a role from the name and
 * description fields, and activates or deactivates the selected role, all through RoleService.
 * After each change the grid is reloaded. Creating, activating and deactivating run inside
 * SafeActionService.Ejecutar; searching and refreshing call the service directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

using SELNOLIA.Desktop.Views;
namespace SELNOLIA.Desktop.Pages
{
    public partial class RolesPage : Page
    {
        private readonly RoleService _roleService = new RoleService();

        public RolesPage()
        {
            InitializeComponent();
            CargarRoles();
        }

        /// <summary>
        /// The constructor and Refrescar pass the empty default; Buscar passes the trimmed search
        /// text.
        /// </summary>
        private void CargarRoles(string filtro = "")
        {
            DgRoles.ItemsSource = _roleService.ObtenerRoles(filtro);
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            // Trimming means "  admin " is searched as "admin". This call is not wrapped in
            // Ejecutar, so a service error escapes the click handler.
            CargarRoles(TxtBuscar.Text.Trim());
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            TxtBuscar.Text = "";
            CargarRoles();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // A name that is empty or only whitespace is rejected. The description may be
                // empty.
                if (string.IsNullOrWhiteSpace(TxtNombre.Text))
                {
                    SelnoliaMessageBox.Show("Campos requeridos", "Debe ingresar el nombre del rol.",
                        Window.GetWindow(this));
                    return;
                }

                _roleService.CrearRol(TxtNombre.Text.Trim(), TxtDescripcion.Text.Trim());

                // The grid is reloaded without a filter, so any text left in TxtBuscar stays
                // visible but is not applied.
                Limpiar();
                CargarRoles();

                SelnoliaMessageBox.Show("Rol creado", "El rol fue registrado correctamente.",
                    Window.GetWindow(this));
            }, "Roles",
            "No fue posible crear o guardar el rol.",
            "Verifique la información ingresada e intente nuevamente.",
            Window.GetWindow(this));
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The cast yields null when no row is selected or the row is not a RoleModel.
                var rol = DgRoles.SelectedItem as RoleModel;
                if (rol == null)
                {
                    SelnoliaMessageBox.Show("Seleccione rol", "Debe seleccionar un rol.",
                        Window.GetWindow(this));
                    return;
                }

                // True activates the role; the grid is then reloaded without a filter.
                _roleService.CambiarEstado(rol.RolId, true);
                CargarRoles();
            }, "Roles",
            "No fue posible activar el rol seleccionado.",
            "Seleccione un rol válido e intente nuevamente.",
            Window.GetWindow(this));
        }

        private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var rol = DgRoles.SelectedItem as RoleModel;
                if (rol == null)
                {
                    SelnoliaMessageBox.Show("Seleccione rol", "Debe seleccionar un rol.",
                        Window.GetWindow(this));
                    return;
                }

                _roleService.CambiarEstado(rol.RolId, false);
                CargarRoles();
            }, "Roles",
            "No fue posible desactivar el rol seleccionado.",
            "Seleccione un rol válido e intente nuevamente.",
            Window.GetWindow(this));
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            Limpiar();
        }

        /// <summary>
        /// Clears only the name and description inputs; the search box is left as it is.
        /// </summary>
        private void Limpiar()
        {
            TxtNombre.Text = "";
            TxtDescripcion.Text = "";
        }
    }
}
