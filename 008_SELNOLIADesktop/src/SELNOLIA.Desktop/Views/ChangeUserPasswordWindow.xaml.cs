/*
 * An administrator dialog for setting another user's password, where the target id and login are
 * fixed at construction. Saving checks that the two password boxes match, then asks for the
 * current administrator's password through a confirmation dialog. It then calls the service with
 * the new password, the require-change flag and that administrator password. Cancelling the
 * confirmation returns quietly and leaves this window open; errors are shown as a warning.
 */
using System;
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ChangeUserPasswordWindow : Window
    {
        private readonly int _usuarioId;

        public ChangeUserPasswordWindow(int usuarioId, string usuarioLogin)
        {
            InitializeComponent();
            DialogViewportService.FitToWorkArea(this);
            _usuarioId = usuarioId;
            TxtUsuario.Text = "Usuario: " + usuarioLogin;
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TxtNueva.Password != TxtConfirmar.Password)
                    throw new ArgumentException("Las contraseñas no coinciden.");

                // IsChecked is a nullable bool, so an indeterminate (null) checkbox counts as not
                // requiring a change.
                var exigirCambio = ChkExigirCambio.IsChecked == true;

                // Confirmación obligatoria del Administrador actual.
                var confirmacion = new AdminPasswordConfirmWindow("cambio de contrasena")
                {
                    Owner = this
                };

                if (confirmacion.ShowDialog() != true)
                    return;

                // A new service is created on each save, so nothing carries over between attempts.
                var userService = new UserService();

                if (!userService.CambiarPasswordAdministrativo(_usuarioId, TxtNueva.Password, exigirCambio, confirmacion.PasswordAdministrador))
                    throw new InvalidOperationException("No fue posible actualizar la contraseña del usuario seleccionado.");

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                            SelnoliaMessageBox.Show(
                    "Contraseña no válida",
                    ex.Message,
                    SelnoliaMessageType.Warning,
                    this);
            }
        }
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
