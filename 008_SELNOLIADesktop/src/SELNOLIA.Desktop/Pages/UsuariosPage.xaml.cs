/*
 * Manages user accounts on a WPF page. It lists users in a grid filtered by search text, edits
 * name, login and email in a form, creates users with a password and an initial active role, and
 * deletes, reactivates or issues temporary passwords for the selected account. Selecting a grid
 * row loads the form and stores that user's id in _usuarioSeleccionadoId, which makes saving
 * update instead of create; Limpiar clears it back to creation mode. Destructive actions stack
 * confirmation dialogs and an administrator password window before calling UserService. Expected
 * service errors show their own message, while others are recorded in audit and shown as a generic
 * notice.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class UsuariosPage : Page
    {
        /// <summary>
        /// Both services are created with the page and reused by every handler for its whole
        /// lifetime.
        /// </summary>
        private readonly UserService _userService = new UserService();
        private readonly RoleService _roleService = new RoleService();

        /// <summary>
        /// Null means the form is in creation mode. DgUsuarios_SelectionChanged sets it, Limpiar
        /// clears it, and BtnGuardar_Click branches on it.
        /// </summary>
        private int? _usuarioSeleccionadoId = null;

        /// <summary>
        /// CmbRol must hold its items before DgUsuarios_SelectionChanged assigns SelectedValue from
        /// a role id, so roles are loaded before users.
        /// </summary>
        public UsuariosPage()
        {
            InitializeComponent();
            CargarRoles();
            CargarUsuarios();
        }

        /// <summary>
        /// An empty filter is passed straight to ObtenerUsuarios, and what that returns is up to
        /// the service. Assigning ItemsSource rebuilds the grid rows.
        /// </summary>
        private void CargarUsuarios(string filtro = "")
        {
            DgUsuarios.ItemsSource = _userService.ObtenerUsuarios(filtro);
        }

        /// <summary>
        /// Only active roles are offered, sorted by name, as choices for a new user's initial role.
        /// SelectedIndex -1 leaves nothing chosen, so the null check in BtnGuardar_Click forces an
        /// explicit pick.
        /// </summary>
        private void CargarRoles()
        {
            CmbRol.ItemsSource = _roleService
                .ObtenerRoles()
                .Where(r => r.Activo)
                .OrderBy(r => r.Nombre)
                .ToList();

            CmbRol.SelectedIndex = -1;
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before searching, so "  ana " searches for "ana".
            CargarUsuarios(TxtBuscar.Text.Trim());
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            // The box is emptied and the list reloaded with the default empty filter, so the two
            // stay consistent.
            TxtBuscar.Text = "";
            CargarUsuarios();
        }

        /// <summary>
        /// Creation mode needs name, login, password and role. Edit mode needs only name and login,
        /// and sends name, login and email but never the password or role. Checks run in order, and
        /// each failure shows a warning and returns before any service call.
        /// </summary>
        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtNombre.Text) || string.IsNullOrWhiteSpace(TxtUsuario.Text))
            {
                SelnoliaMessageBox.Show(
                    "Campos requeridos",
                    "Nombre y usuario son obligatorios.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            // The mode depends only on whether a grid row has been loaded into the form.
            bool esNuevoUsuario = !_usuarioSeleccionadoId.HasValue;

            if (esNuevoUsuario && string.IsNullOrWhiteSpace(TxtPassword.Password))
            {
                SelnoliaMessageBox.Show(
                    "Contraseña requerida",
                    "La contraseña es obligatoria al crear un usuario nuevo.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                TxtPassword.Focus();
                return;
            }

            // In edit mode the combo is disabled, so the role is checked only for new users.
            if (esNuevoUsuario && CmbRol.SelectedValue == null)
            {
                SelnoliaMessageBox.Show(
                    "Rol requerido",
                    "Seleccione el rol inicial del usuario. Sin rol, la cuenta no puede iniciar sesión.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                CmbRol.Focus();
                return;
            }

            // The strength rule runs whenever a password is typed; in edit mode the box is cleared
            // and disabled, so this normally applies to new users. ValidarPasswordSegura reports
            // failures as ArgumentException, and its message is shown to the user.
            if (!string.IsNullOrWhiteSpace(TxtPassword.Password))
            {
                try
                {
                    UserService.ValidarPasswordSegura(TxtPassword.Password);
                }
                catch (ArgumentException ex)
                {
                    SelnoliaMessageBox.Show("Contraseña no válida", ex.Message, SelnoliaMessageType.Warning, Window.GetWindow(this));
                    TxtPassword.Focus();
                    return;
                }
            }

            try
            {
                if (esNuevoUsuario)
                {
                    // SelectedValue is non-null here because of the earlier role check, and
                    // Convert.ToInt32 turns it into the role id.
                    _userService.CrearUsuario(
                        TxtNombre.Text.Trim(),
                        TxtUsuario.Text.Trim(),
                        TxtPassword.Password,
                        TxtCorreo.Text.Trim(),
                        Convert.ToInt32(CmbRol.SelectedValue));

                    SelnoliaMessageBox.Show(
                        "Usuario creado",
                        "El usuario fue registrado correctamente con su rol inicial.",
                        SelnoliaMessageType.Success,
                        Window.GetWindow(this));
                }
                else
                {
                    // The null-forgiving operator holds because esNuevoUsuario being false means
                    // HasValue was true.
                    _userService.ActualizarUsuario(
                        _usuarioSeleccionadoId!.Value,
                        TxtNombre.Text.Trim(),
                        TxtUsuario.Text.Trim(),
                        TxtCorreo.Text.Trim());

                    SelnoliaMessageBox.Show(
                        "Usuario actualizado",
                        "Los datos del usuario fueron actualizados correctamente.",
                        SelnoliaMessageType.Success,
                        Window.GetWindow(this));
                }

                // Success returns the form to creation mode, and the list reloads with the current
                // search text so the filter is kept.
                Limpiar();
                CargarUsuarios(TxtBuscar.Text.Trim());
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // ArgumentException and InvalidOperationException are treated as user-facing
                // rejections, and their message is shown unchanged.
                SelnoliaMessageBox.Show(
                    "No fue posible guardar",
                    ex.Message,
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // Any other exception is recorded in audit with its message, while the user sees
                // only a generic notice.
                var auditoria = new AuditoriaService();
                auditoria.Registrar(
                    modulo: "Usuarios",
                    accion: "Error",
                    detalle: "Error guardando usuario: " + ex.Message);

                SelnoliaMessageBox.Show(
                    "No fue posible guardar",
                    "Revise los datos e intente nuevamente.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Deletion requires, in order: a selected row, an administrator as the current account, a
        /// first confirmation, the admin password dialog, and a final confirmation. Cancelling any
        /// step returns with nothing changed, and the entered admin password is passed on to
        /// EliminarUsuario.
        /// </summary>
        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (DgUsuarios.SelectedItem is not UserModel usuario)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione usuario",
                    "Debe seleccionar un usuario para eliminar.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            // This check only gates the UI; any UnauthorizedAccessException that EliminarUsuario
            // throws is still caught and shown below.
            if (!_userService.UsuarioActualEsAdministrador())
            {
                SelnoliaMessageBox.Show(
                    "Permiso denegado",
                    "Solo una cuenta Administradora puede eliminar usuarios.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            if (!SelnoliaConfirmBox.Confirm(
                "Confirmar eliminación",
                $"Va a eliminar/desactivar el usuario '{usuario.UsuarioLogin}'.\n\nEl historial de ventas, caja, compras y auditoría permanecerá intacto.\n\n¿Desea continuar?",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                negativeFirst: true))
            {
                return;
            }

            var confirmarAdmin = new AdminPasswordConfirmWindow(usuario.UsuarioLogin)
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns false or null when the window closes without confirming; only
            // true continues.
            if (confirmarAdmin.ShowDialog() != true)
            {
                return;
            }

            if (!SelnoliaConfirmBox.Confirm(
                "Advertencia final",
                $"Última confirmación: el usuario '{usuario.UsuarioLogin}' quedará inactivo y no podrá iniciar sesión.\n\nEsta acción quedará registrada en auditoría.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                negativeFirst: true))
            {
                return;
            }

            try
            {
                _userService.EliminarUsuario(usuario.UsuarioId, confirmarAdmin.PasswordAdministrador);
                // The form is cleared before the list reloads, so it no longer points at the
                // removed or deactivated account.
                Limpiar();
                CargarUsuarios(TxtBuscar.Text.Trim());

                SelnoliaMessageBox.Show(
                    "Usuario eliminado",
                    "El usuario fue eliminado/desactivado correctamente.",
                    SelnoliaMessageType.Success,
                    Window.GetWindow(this));
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                SelnoliaMessageBox.Show(
                    "No fue posible eliminar",
                    ex.Message,
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // Unexpected failures are audited with the user id as entity, so the record can be
                // traced to the account.
                var auditoria = new AuditoriaService();
                auditoria.Registrar(
                    modulo: "Usuarios",
                    accion: "Error",
                    detalle: "Error eliminando usuario: " + ex.Message,
                    entidadId: usuario.UsuarioId.ToString());

                SelnoliaMessageBox.Show(
                    "No fue posible eliminar",
                    "No fue posible completar la eliminación. Revise permisos y vuelva a intentar.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
            }
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            Limpiar();
        }

        /// <summary>
        /// Issues a temporary password for the selected account. For an inactive account, only an
        /// administrator may proceed, after a confirmation and the admin password, and reactivar is
        /// set. For an active account, only the admin password dialog is shown.
        /// RestablecerAccesoTemporal then returns the temporary password, which is shown once in
        /// the success message.
        /// </summary>
        private void BtnRestablecerAcceso_Click(object sender, RoutedEventArgs e)
        {
            if (DgUsuarios.SelectedItem is not UserModel usuario)
            {
                SelnoliaMessageBox.Show(
                    "Seleccione usuario",
                    "Seleccione la cuenta que necesita una contraseña temporal.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            // These defaults serve active accounts; the inactive branch sets both values before
            // continuing.
            bool reactivar = false;
            string passwordAdmin = "";
            var owner = Window.GetWindow(this);

            if (!usuario.Activo)
            {
                if (!_userService.UsuarioActualEsAdministrador())
                {
                    SelnoliaMessageBox.Show(
                        "Cuenta inactiva",
                        "Esta cuenta está inactiva. Solo una cuenta Administradora puede reactivarla y generar una contraseña temporal.",
                        SelnoliaMessageType.Warning,
                        owner);
                    return;
                }

                if (!SelnoliaConfirmBox.Confirm(
                    "Reactivar cuenta",
                    $"La cuenta '{usuario.UsuarioLogin}' está inactiva.\n\nSELNOLIA puede reactivarla, limpiar bloqueos y generar una contraseña temporal. El usuario deberá cambiar esa contraseña al iniciar sesión.\n\nEsta acción quedará registrada en auditoría. ¿Desea continuar?",
                    SelnoliaMessageType.Warning,
                    owner,
                    "Si",
                    "No",
                    negativeFirst: true))
                {
                    return;
                }

                var adminWindow = new AdminPasswordConfirmWindow(usuario.UsuarioLogin)
                {
                    Owner = owner
                };

                if (adminWindow.ShowDialog() != true)
                {
                    return;
                }

                reactivar = true;
                passwordAdmin = adminWindow.PasswordAdministrador;
            }

            // The inactive branch never changes usuario.Activo and either returns or falls
            // through. As a result, only one of the two admin password dialogs ever appears.
            if (usuario.Activo)
            {
                var confirmarAdmin = new AdminPasswordConfirmWindow(usuario.UsuarioLogin)
                {
                    Owner = owner
                };

                if (confirmarAdmin.ShowDialog() != true)
                {
                    return;
                }

                passwordAdmin = confirmarAdmin.PasswordAdministrador;
            }

            try
            {
                string temporal = _userService.RestablecerAccesoTemporal(usuario.UsuarioId, reactivar, passwordAdmin);
                // The grid is reloaded before the message box opens, so it already reflects any
                // reactivation while the password is on screen.
                CargarUsuarios(TxtBuscar.Text.Trim());

                SelnoliaMessageBox.Show(
                    reactivar ? "Cuenta reactivada" : "Acceso temporal generado",
                    $"Usuario: {usuario.UsuarioLogin}{Environment.NewLine}Contraseña temporal: {temporal}{Environment.NewLine}{Environment.NewLine}Entréguela de forma privada. El sistema exigirá cambiarla al iniciar sesión.",
                    SelnoliaMessageType.Success,
                    owner);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            {
                SelnoliaMessageBox.Show("No fue posible restablecer", ex.Message, SelnoliaMessageType.Warning, owner);
            }
            catch (Exception ex)
            {
                // Unexpected errors are both audited and registered as an incident. The string
                // returned by RegistrarIncidente is what ShowIncident displays to the user.
                var auditoria = new AuditoriaService();
                auditoria.Registrar(
                    modulo: "Usuarios",
                    accion: "Error",
                    detalle: "Error restableciendo acceso: " + ex.Message,
                    entidadId: usuario.UsuarioId.ToString());

                string incidente = new IncidentService().RegistrarIncidente(
                    "Usuarios",
                    "No fue posible restablecer el acceso.",
                    "Verifique la cuenta seleccionada y vuelva a intentar.",
                    ex.Message,
                    ex);

                SelnoliaIncidentBox.ShowIncident(
                    "Usuarios",
                    "No fue posible restablecer el acceso.",
                    "Verifique la cuenta seleccionada y vuelva a intentar.",
                    incidente,
                    owner);
            }
        }

        /// <summary>
        /// The body runs inside SafeActionService.Ejecutar, which receives the module, error title,
        /// user message and owner, so exceptions are handled there instead of in local catch
        /// blocks. Password changes go through ChangeUserPasswordWindow because the form's password
        /// box is disabled in edit mode, and the grid reloads only when that dialog returns true.
        /// </summary>
        private void BtnCambiarPassword_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                if (DgUsuarios.SelectedItem is not UserModel usuario)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione usuario",
                        "Seleccione la cuenta a la que desea cambiar la contraseña.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                var ventana = new ChangeUserPasswordWindow(usuario.UsuarioId, usuario.UsuarioLogin)
                {
                    Owner = Window.GetWindow(this)
                };

                if (ventana.ShowDialog() == true)
                {
                    CargarUsuarios(TxtBuscar.Text.Trim());
                    SelnoliaMessageBox.Show(
                        "Contraseña actualizada",
                        "La contraseña del usuario fue actualizada correctamente.",
                        SelnoliaMessageType.Success,
                        Window.GetWindow(this));
                }
            },
            modulo: "Usuarios",
            tituloError: "No fue posible cambiar la contraseña del usuario.",
            mensajeUsuario: "Verifique que el usuario esté activo y que la contraseña cumpla las reglas de seguridad.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Returns the form to creation mode and re-enables the password box and role combo that
        /// DgUsuarios_SelectionChanged disables. Clearing SelectedItem raises SelectionChanged,
        /// whose handler returns early because no UserModel is then selected.
        /// </summary>
        private void Limpiar()
        {
            _usuarioSeleccionadoId = null;
            DgUsuarios.SelectedItem = null;
            TxtNombre.Text = "";
            TxtUsuario.Text = "";
            TxtCorreo.Text = "";
            TxtPassword.Password = "";
            TxtPassword.IsEnabled = true;
            TxtPassword.ToolTip = "Obligatoria al crear usuario. Para editar una contraseña use Cambiar contraseña.";
            CmbRol.SelectedIndex = -1;
            CmbRol.IsEnabled = true;
            CmbRol.ToolTip = "Obligatorio al crear usuario. Para cambiar roles use Roles por usuario.";
        }

        /// <summary>
        /// Loads the chosen row into the form and switches to edit mode. It locks the password and
        /// role because those change through other windows, and it ignores a cleared selection or
        /// an item that is not a UserModel.
        /// </summary>
        private void DgUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgUsuarios.SelectedItem is not UserModel usuario)
                return;

            _usuarioSeleccionadoId = usuario.UsuarioId;
            TxtNombre.Text = usuario.Nombre;
            TxtUsuario.Text = usuario.UsuarioLogin;
            // Correo may be null, in which case the field shows empty.
            TxtCorreo.Text = usuario.Correo ?? "";
            TxtPassword.Password = "";
            TxtPassword.IsEnabled = false;
            TxtPassword.ToolTip = "Para cambiar la contraseña use el botón Cambiar contraseña.";

            // The role comes from the service rather than the grid row. When the user has none,
            // the combo is left with nothing selected.
            var rolUsuario = _userService.ObtenerRolPrincipalUsuario(usuario.UsuarioId);
            if (rolUsuario.HasValue)
                CmbRol.SelectedValue = rolUsuario.Value;
            else
                CmbRol.SelectedIndex = -1;

            CmbRol.IsEnabled = false;
            CmbRol.ToolTip = "Para cambiar roles use la pestaña Roles por usuario.";
        }
    }
}
