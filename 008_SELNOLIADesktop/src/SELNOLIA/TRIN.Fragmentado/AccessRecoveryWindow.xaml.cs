/*
 * Runs the account-recovery dialog, which offers three routes: an emailed username reminder, a
 * password reset with an emailed code, and an offline support request and reset. Every route calls
 * the single PasswordRecoveryService instance, and each handler turns any exception into a failed
 * PasswordRecoveryResult so that only one display path is needed. When a code request fails, the
 * window moves the user to the offline-support tab, copies the identity there and fills in a
 * request code. The failure either supplied that code or it is generated on the spot. A successful
 * reset sets DialogResult to true, and a help panel shows the Tag text of whichever element is
 * hovered or focused.
 */
using System;
using System.Windows;
using System.Windows.Media;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class AccessRecoveryWindow : Window
    {
        /// <summary>
        /// One service instance is shared by all handlers, including the offline preparation that
        /// runs after a failed code request.
        /// </summary>
        private readonly PasswordRecoveryService _recoveryService = new();

        public AccessRecoveryWindow()
        {
            InitializeComponent();
            // Focus is deferred to Loaded so the email box gets it once the window's content
            // exists.
            Loaded += (_, _) => TxtCorreoUsuario.Focus();
        }

        private void BtnRecordarUsuario_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An exception from the reminder becomes the generic mail-unavailable message, and
                // the result is shown inline rather than in a message box.
                MostrarResultado(LimpiarMensajeTecnico(_recoveryService.EnviarRecordatorioUsuario(TxtCorreoUsuario.Text)), TxtResultadoUsuario);
            }
            catch
            {
                MostrarResultado(CrearMensajeCorreoNoDisponible(), TxtResultadoUsuario);
            }
        }

        private void BtnSolicitarCodigo_Click(object sender, RoutedEventArgs e)
        {
            PasswordRecoveryResult result;
            try
            {
                result = _recoveryService.SolicitarCodigo(TxtIdentidad.Text);
            }
            catch
            {
                // A thrown exception becomes the same mail-unavailable failure, so it follows the
                // same clean-up, message and offline-support path as a failure the service
                // returned.
                result = CrearMensajeCorreoNoDisponible();
            }

            result = LimpiarMensajeTecnico(result);
            SelnoliaMessageBox.Show(result.Exito ? "Código solicitado" : "Recuperación no disponible", result.Mensaje, result.Exito ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning, this);

            if (result.Exito)
            {
                TxtCodigo.Focus();
                return;
            }

            // CodigoSolicitud may be null here, and in that case PrepararSoporteOfflineDesdeCorreo
            // asks the service to generate a request code itself.
            PrepararSoporteOfflineDesdeCorreo(result.CodigoSolicitud);
        }

        private void BtnGenerarSolicitudSoporte_Click(object sender, RoutedEventArgs e)
        {
            PasswordRecoveryResult result;
            try
            {
                result = _recoveryService.GenerarSolicitudSoporte(TxtSoporteIdentidad.Text);
            }
            catch
            {
                result = new PasswordRecoveryResult(false, "No fue posible crear la solicitud de soporte. Verifique la conexión de base de datos o solicite a un administrador restablecer la cuenta.");
            }

            // The request code is shown and selected only on success with a non-blank code, so the
            // user can copy it right away.
            if (result.Exito && !string.IsNullOrWhiteSpace(result.CodigoSolicitud))
            {
                TxtCodigoSolicitud.Text = result.CodigoSolicitud;
                TxtCodigoSolicitud.SelectAll();
                TxtCodigoSolicitud.Focus();
            }

            SelnoliaMessageBox.Show(result.Exito ? "Solicitud de soporte creada" : "Solicitud no disponible", result.Mensaje, result.Exito ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning, this);
        }

        private void BtnRestablecerSoporte_Click(object sender, RoutedEventArgs e)
        {
            // Mismatched passwords are rejected before any service call, using an exact,
            // case-sensitive string comparison.
            if (TxtSoporteNueva.Password != TxtSoporteConfirmar.Password)
            {
                SelnoliaMessageBox.Show("Contraseñas diferentes", "La nueva contraseña y su confirmación no coinciden.", SelnoliaMessageType.Warning, this);
                return;
            }

            PasswordRecoveryResult result;
            try
            {
                // The support identity, the request code, the support response code and the new
                // password all go to the service together in one call.
                result = _recoveryService.RestablecerPasswordConSoporte(TxtSoporteIdentidad.Text, TxtCodigoSolicitud.Text, TxtCodigoSoporte.Text, TxtSoporteNueva.Password);
            }
            catch
            {
                result = new PasswordRecoveryResult(false, "No fue posible validar el código de soporte. Verifique los datos e intente nuevamente.");
            }

            SelnoliaMessageBox.Show(result.Exito ? "Acceso restablecido" : "No fue posible restablecer", result.Mensaje, result.Exito ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning, this);
            if (result.Exito)
            {
                // Setting DialogResult closes a window opened with ShowDialog and reports true to
                // its caller.
                DialogResult = true;
            }
        }

        private void BtnRestablecer_Click(object sender, RoutedEventArgs e)
        {
            if (TxtNuevaPassword.Password != TxtConfirmarPassword.Password)
            {
                SelnoliaMessageBox.Show("Contraseñas diferentes", "La nueva contraseña y su confirmación no coinciden.", SelnoliaMessageType.Warning, this);
                return;
            }

            PasswordRecoveryResult result;
            try
            {
                // This reset uses the same identity box as the code request, so the code must
                // belong to that identity.
                result = _recoveryService.RestablecerPassword(TxtIdentidad.Text, TxtCodigo.Text, TxtNuevaPassword.Password);
            }
            catch
            {
                result = new PasswordRecoveryResult(false, "No fue posible restablecer la contraseña. Verifique los datos e intente nuevamente.");
            }

            SelnoliaMessageBox.Show(result.Exito ? "Acceso restablecido" : "No fue posible restablecer", result.Mensaje, result.Exito ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning, this);
            if (result.Exito)
            {
                DialogResult = true;
            }
        }

        private static void MostrarResultado(PasswordRecoveryResult result, System.Windows.Controls.TextBlock target)
        {
            target.Text = result.Mensaje;
            // Success text is shown in green and failure text in orange.
            target.Foreground = result.Exito ? Brushes.LimeGreen : Brushes.Orange;
        }

        /// <summary>
        /// Successful results and blank messages pass through unchanged. A failure whose text
        /// contains any of the five mail-transport phrases, compared case-insensitively, keeps its
        /// other fields but gets the generic mail-unavailable text. For example, "SMTP timeout" is
        /// replaced, while a message such as "Usuario no encontrado" is returned as it is.
        /// </summary>
        private static PasswordRecoveryResult LimpiarMensajeTecnico(PasswordRecoveryResult result)
        {
            if (result.Exito || string.IsNullOrWhiteSpace(result.Mensaje))
            {
                return result;
            }

            var mensaje = result.Mensaje;
            if (mensaje.Contains("SMTP", StringComparison.OrdinalIgnoreCase)
                || mensaje.Contains("Transaction failed", StringComparison.OrdinalIgnoreCase)
                || mensaje.Contains("server response", StringComparison.OrdinalIgnoreCase)
                || mensaje.Contains("Client host rejected", StringComparison.OrdinalIgnoreCase)
                || mensaje.Contains("Access denied", StringComparison.OrdinalIgnoreCase))
            {
                // The with expression changes only Mensaje, so any CodigoSolicitud in the failure
                // still reaches the offline-support preparation.
                return result with { Mensaje = CrearMensajeCorreoNoDisponible().Mensaje };
            }

            return result;
        }

        private static PasswordRecoveryResult CrearMensajeCorreoNoDisponible()
            => new PasswordRecoveryResult(
                false,
                "No fue posible enviar el código por correo en este momento. SELNOLIA preparará la recuperación por soporte offline para que pueda continuar sin depender del correo.");

        /// <summary>
        /// A blank identity leaves the window unchanged, and otherwise the identity is copied and
        /// the offline tab is selected. A supplied code is simply filled in; without one, the
        /// service is asked to generate one. If that generation fails without an exception, the
        /// help text stays as it was.
        /// </summary>
        private void PrepararSoporteOfflineDesdeCorreo(string? codigoSolicitud = null)
        {
            var identidad = TxtIdentidad.Text.Trim();
            if (string.IsNullOrWhiteSpace(identidad))
            {
                return;
            }

            TxtSoporteIdentidad.Text = identidad;
            RecoveryTabs.SelectedItem = TabSoporteOffline;

            if (!string.IsNullOrWhiteSpace(codigoSolicitud))
            {
                TxtCodigoSolicitud.Text = codigoSolicitud;
                TxtCodigoSolicitud.SelectAll();
                TxtCodigoSolicitud.Focus();
                TxtHelpTitle.Text = "Soporte offline preparado";
                TxtHelpBody.Text = "El correo automático no pudo completarse. SELNOLIA generó esta solicitud de soporte para continuar con recuperación segura sin internet o sin correo.";
                return;
            }

            try
            {
                // This is a second service call, made only when the failed code request returned
                // no request code.
                var result = _recoveryService.GenerarSolicitudSoporte(identidad);
                if (result.Exito && !string.IsNullOrWhiteSpace(result.CodigoSolicitud))
                {
                    TxtCodigoSolicitud.Text = result.CodigoSolicitud;
                    TxtCodigoSolicitud.SelectAll();
                    TxtCodigoSolicitud.Focus();
                    TxtHelpTitle.Text = "Soporte offline preparado";
                    TxtHelpBody.Text = "Copie el código de solicitud y envíelo al soporte autorizado de RENTATRO. Con ese código se genera una respuesta segura para restablecer la contraseña en este equipo.";
                }
            }
            catch
            {
                // An exception here leaves the request-code box empty and points the user to
                // manual generation or an administrator.
                TxtHelpTitle.Text = "Soporte offline";
                TxtHelpBody.Text = "El correo no está disponible. Use esta pestaña para generar una solicitud de soporte o pida a un administrador cambiar la contraseña desde Centro de Seguridad.";
            }
        }

        private void HelpElement_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MostrarAyuda(sender);
        }

        private void HelpElement_Focused(object sender, RoutedEventArgs e)
        {
            MostrarAyuda(sender);
        }

        private void MostrarAyuda(object sender)
        {
            // Help appears only for a FrameworkElement whose Tag is a non-blank string, and all
            // other senders are ignored.
            if (sender is not System.Windows.FrameworkElement element || element.Tag is not string help || string.IsNullOrWhiteSpace(help))
            {
                return;
            }

            // The limit of 2 keeps any later '|' in the body. For example, "Título|Cuerpo|más"
            // gives the title "Título" and the body "Cuerpo|más", while text with no '|' fills
            // both the title and the body.
            var parts = help.Split('|', 2);
            TxtHelpTitle.Text = parts[0];
            TxtHelpBody.Text = parts.Length > 1 ? parts[1] : parts[0];
        }

        private void TxtCorreoUsuario_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            // Enter reuses the click handler, and marking the event handled stops further key
            // processing.
            BtnRecordarUsuario_Click(sender, e);
            e.Handled = true;
        }

        private void TxtConfirmarPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            // Pressing Enter in the confirmation box submits the code-based reset.
            BtnRestablecer_Click(sender, e);
            e.Handled = true;
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false to the caller.
            Close();
        }
    }
}
