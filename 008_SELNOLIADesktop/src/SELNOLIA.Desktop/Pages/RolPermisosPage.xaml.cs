/*
 * Lets the user pick a role in CmbRoles, shows that role's permissions in DgPermisosRol, and saves
 * the grid's items back through RolePermissionService. The constructor loads the roles, selects
 * the first one and then loads its permissions. The _cargandoRoles flag keeps the SelectionChanged
 * events raised during repopulation from loading permissions early. Preparing the professional
 * roles asks for confirmation, calls the service and reloads the roles. Saving needs both a
 * selected role and a loaded grid.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class RolPermisosPage : Page
    {
        private readonly RolePermissionService _service = new RolePermissionService();
        /// <summary>
        /// True while CargarRoles repopulates the combo. Setting ItemsSource and SelectedIndex
        /// raises SelectionChanged, and the handler calls CargarPermisos, which returns early while
        /// this flag is set.
        /// </summary>
        private bool _cargandoRoles;

        public RolPermisosPage()
        {
            InitializeComponent();
            CargarRoles();
        }

        private void CargarRoles()
        {
            SafeActionService.Ejecutar(() =>
            {
                _cargandoRoles = true;
                var roles = _service.ObtenerRoles();

                CmbRoles.ItemsSource = roles;
                // SelectedValuePath is set to RolId so that SelectedValue holds the role id read
                // by ObtenerRolSeleccionado.
                CmbRoles.DisplayMemberPath = "Nombre";
                CmbRoles.SelectedValuePath = "RolId";

                // With no roles nothing is selected, so the later CargarPermisos call gets id 0
                // and leaves the grid untouched.
                if (roles.Count > 0)
                {
                    CmbRoles.SelectedIndex = 0;
                }

                _cargandoRoles = false;
                // The single explicit permission load, done only after the flag is cleared.
                CargarPermisos();
            }, "Rol Permisos", "No fue posible cargar los roles.",
            "Verifique que existan roles activos.",
            Window.GetWindow(this));
        }

        /// <summary>
        /// Returns the selected role id, or 0 when none can be found. For example, a SelectedValue
        /// of 3 becomes "3" and parses to 3. If parsing fails, the RolId of the selected RoleModel
        /// is used instead.
        /// </summary>
        private int ObtenerRolSeleccionado()
        {
            if (CmbRoles.SelectedValue == null)
            {
                return 0;
            }

            if (int.TryParse(CmbRoles.SelectedValue.ToString(), out int rolId))
            {
                return rolId;
            }

            RoleModel? rol = CmbRoles.SelectedItem as RoleModel;
            return rol?.RolId ?? 0;
        }

        private void CargarPermisos()
        {
            if (_cargandoRoles)
            {
                return;
            }

            int rolId = ObtenerRolSeleccionado();
            // An id of 0 or less means no usable selection, so the grid keeps whatever it showed
            // before.
            if (rolId <= 0)
            {
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                // Replaces the grid source, so unsaved changes to the previous rows drop out of
                // view. The Cargar and Refrescar buttons reload through this same path.
                DgPermisosRol.ItemsSource = _service.ObtenerPermisosPorRol(rolId);
            }, "Rol Permisos", "No fue posible cargar los permisos del rol.",
            "Verifique los permisos registrados.",
            Window.GetWindow(this));
        }

        private void CmbRoles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarPermisos();
        }

        private void BtnCargar_Click(object sender, RoutedEventArgs e)
        {
            CargarPermisos();
        }

        private void BtnPrepararRoles_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var confirmado = SelnoliaConfirmBox.Confirm(
                    "Preparar roles profesionales",
                    "SELNOLIA creará o activará los roles Administrador, Cajero, Inventario, Supervisor y Contabilidad.\n\n" +
                    "También aplicará una plantilla profesional de permisos para cada uno. Puede ajustar cualquier permiso después.\n\n" +
                    "¿Desea continuar?",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this),
                    "Si",
                    "No");

                if (!confirmado)
                {
                    return;
                }

                // The returned value is shown in the success message as the number of roles
                // prepared.
                var roles = _service.PrepararRolesProfesionales();
                // The reload brings in newly created or activated roles, moves the selection back
                // to the first role and reloads its permissions.
                CargarRoles();

                SelnoliaMessageBox.Show(
                    "Roles preparados",
                    $"SELNOLIA preparó {roles} roles profesionales con permisos base.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            }, "Rol Permisos", "No fue posible preparar los roles profesionales.",
            "Verifique permisos, roles y base de datos.",
            Window.GetWindow(this));
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                int rolId = ObtenerRolSeleccionado();
                if (rolId <= 0)
                {
                    SelnoliaMessageBox.Show("Seleccione rol",
                        "Debe seleccionar un rol antes de guardar permisos.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                // ItemsSource stays null until permissions have been loaded at least once, for
                // example when no role was ever selected.
                if (DgPermisosRol.ItemsSource == null)
                {
                    SelnoliaMessageBox.Show("Sin permisos", "Debe cargar permisos antes de guardar.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                // The grid's items are sent as they are. An item that is not a RolePermissionModel
                // makes Cast throw inside the Ejecutar action.
                var permisos = DgPermisosRol.ItemsSource.Cast<RolePermissionModel>().ToList();
                // The boolean result selects the title, the message and the message type shown
                // next.
                var resultado = _service.GuardarPermisosRol(rolId, permisos);

                SelnoliaMessageBox.Show(
                    resultado ? "Operación realizada" : "Error",
                    resultado
                        ? "Los permisos del rol fueron actualizados correctamente."
                        : "No se pudieron guardar los permisos del rol.",
                    resultado ? SelnoliaMessageType.Success : SelnoliaMessageType.Error,
                    Window.GetWindow(this));
            }, "Rol Permisos", "No fue posible guardar los permisos.",
            "Verifique el rol seleccionado.",
            Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            CargarPermisos();
        }
    }
}
