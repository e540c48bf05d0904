/*
 * A self-service dialog that lets the signed-in user set a new password together with a recovery
 * email. On load it fills the email box from the user service for the session's user id and
 * focuses the new-password box. Saving checks that both password boxes match and that the email is
 * usable, then makes one service call that updates both values. Any exception raised while saving,
 * including its own mismatch and failed-update exceptions, is shown as a warning and leaves the
 * dialog open.
 */
using System;
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ChangePasswordWindow : Window
    {
        private readonly UserService _userService = new();

        public ChangePasswordWindow()
        {
            InitializeComponent();
            DialogViewportService.FitToWorkArea(this);

            // The lookup waits for Loaded so the box is filled once the window is up; whatever the
            // service returns for the current session id becomes the starting email.
            Loaded += (_, _) =>
            {
                TxtCorreoRecuperacion.Text = _userService.ObtenerCorreoUsuario(SessionService.UsuarioId);
                TxtNueva.Focus();
            };
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The comparison is exact, so "Abc" and "abc" do not match; throwing here sends
                // the message to the shared warning in the catch block.
                if (TxtNueva.Password != TxtConfirmar.Password)
                    throw new ArgumentException("Las contraseñas no coinciden.");


                var correo = TxtCorreoRecuperacion.Text.Trim();

                // A rejected email returns without throwing, so the user sees the specific
                // recovery-email message and gets the text selected for correction.
                if (CorreoNoValidoParaRecuperacion(correo))
                {
                    SelnoliaMessageBox.Show(
                        "Correo de recuperación requerido",
                        "Ingrese un correo real del propietario o administrador. No deje support@vendor.example, info@vendor.example ni un correo vacío como correo de recuperación del usuario.",
                        SelnoliaMessageType.Warning,
                        this);
                    TxtCorreoRecuperacion.Focus();
                    TxtCorreoRecuperacion.SelectAll();
                    return;
                }

                var municipio = "";

                var actualizado = _userService.CambiarPasswordYCorreoRecuperacion(
                    SessionService.UsuarioId,
                    TxtNueva.Password,
                    correo,
                    municipio);

                if (!actualizado)
                    throw new InvalidOperationException("No fue posible actualizar la contraseña.");

                // Setting DialogResult to true ends a modal dialog, which is why no Close call
                // follows here.
                DialogResult = true;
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


        /// <summary>
        /// Returns true for an empty or whitespace-only value or for either listed address; it
        /// trims and lower-cases first, so an upper-case form with surrounding spaces is rejected
        /// too.
        /// </summary>
        private static bool CorreoNoValidoParaRecuperacion(string correo)
        {
            if (string.IsNullOrWhiteSpace(correo))
                return true;

            var valor = correo.Trim().ToLowerInvariant();

            return valor == "support@vendor.example" ||
                   valor == "info@vendor.example";
        }
    }
}
