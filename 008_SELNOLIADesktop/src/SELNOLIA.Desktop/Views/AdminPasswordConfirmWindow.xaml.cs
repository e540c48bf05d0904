/*
 * Modal prompt that asks the administrator using the system to retype their password before
 * deleting or deactivating an account, or before another operation described by the caller. After
 * the dialog returns true, the caller reads PasswordAdministrador and can call ClearPassword to
 * empty the box.
 */
using System.Windows;

namespace SELNOLIA.Desktop.Views
{
    public partial class AdminPasswordConfirmWindow : Window
    {
        public string PasswordAdministrador => TxtPassword.Password;

        public AdminPasswordConfirmWindow(string usuarioLogin, string operationMessage = null)
        {
            InitializeComponent();
            Services.DialogViewportService.FitToWorkArea(this);

            // A null operationMessage falls back to the default account-removal text, which names
            // usuarioLogin.
            TxtMensaje.Text = operationMessage
                ?? $"Va a eliminar/desactivar la cuenta '{usuarioLogin}'. Para continuar, escriba la contraseña del administrador que está usando el sistema.";

            Loaded += (_, _) => TxtPassword.Focus();
        }

        public void ClearPassword() => TxtPassword.Clear();

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only entry keeps the dialog open and puts focus back in the
            // box. The password itself is not checked here.
            if (string.IsNullOrWhiteSpace(TxtPassword.Password))
            {
                SelnoliaMessageBox.Show(
                    "Contraseña requerida",
                    "Debe escribir la contraseña del administrador para continuar.",
                    SelnoliaMessageType.Warning,
                    this);
                TxtPassword.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
