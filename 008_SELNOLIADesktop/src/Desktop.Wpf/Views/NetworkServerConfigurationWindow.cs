/*
 * Builds a dark-themed WPF window that edits the network manager's server name and pairing
 * password and shows its public HTTPS origin and database name. The settings node is read once
 * when the window is built. Saving passes the entered name and password to an injected callback. A
 * confirmation dialog comes first, then a shared busy flag locks the inputs and blocks closing
 * until the callback finishes. The status line reports success, an argument error's own message,
 * or a generic failure.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELNOLIA.Desktop.Services;
namespace SELNOLIA.Desktop.Views;
internal sealed class NetworkServerConfigurationWindow : Window
{
    /// <summary>
    /// Checks administrator rights for expectedSid and loads the settings before any control
    /// exists, so an unauthorized caller never sees the window. The save callback is bound to the
    /// same SID.
    /// </summary>
    internal NetworkServerConfigurationWindow(string expectedSid) : this(LoadAuthorized(expectedSid), (name, secret) => LocalNetworkManagerConfiguration.SaveAsync(name, secret, expectedSid)) { }
    /// <summary>
    /// Takes the settings node and the save callback directly, so callers can supply their own.
    /// </summary>
    internal NetworkServerConfigurationWindow(JsonNode settings, Func<string, string, Task> saveConfiguration)
    {
        Title = "SELNOLIA - Configurar servidor"; Width = 620; Height = 470; MinWidth = 540; MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(11, 18, 32)); Foreground = Brushes.White;
        var root = new StackPanel { Margin = new Thickness(24), Background = Background }; Content = root;
        root.Children.Add(new TextBlock { Text = "Configuracion del servidor", FontSize = 23, Margin = new Thickness(0, 0, 0, 18) });
        root.Children.Add(new TextBlock { Text = "Nombre del servidor" });
        // A missing ServerName key gives an empty box rather than a null Text.
        var name = new TextBox { Text = settings["ServerName"]?.GetValue<string>() ?? "", MaxLength = 80, Height = 36, Margin = new Thickness(0, 6, 0, 14) }; root.Children.Add(name);
        root.Children.Add(new TextBlock { Text = "Nueva contrasena de vinculacion (vacio: conservar la actual)" });
        var password = new PasswordBox { MaxLength = 256, Height = 36, Margin = new Thickness(0, 6, 0, 14) }; root.Children.Add(password);
        foreach (var control in new Control[] { name, password }) { control.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); control.Foreground = Brushes.White; control.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)); control.Padding = new Thickness(8); }
        root.Children.Add(new TextBlock { Text = settings["PublicHttpsOrigin"]?.GetValue<string>() ?? "", TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "Base: " + settings["SqlDatabaseName"]?.GetValue<string>(), Margin = new Thickness(0, 8, 0, 12), TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { Text = "Se conservan la base, la identidad, el certificado y los equipos vinculados.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) }; root.Children.Add(status);
        var save = new Button { Content = "Guardar y comprobar servidor", Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Left }; root.Children.Add(save);
        // Closing is cancelled while busy so the window cannot go away mid-save, and the password
        // box is cleared once it closes.
        bool busy = false; Closing += (_, e) => { if (busy) e.Cancel = true; }; Closed += (_, _) => password.Clear();
        save.Click += async (_, _) => {
            // Ignores clicks while a save is still running, so the callback is never called twice
            // at once.
            if (busy) return;
            SelnoliaConfirmBox dialog = new("SELNOLIA - Servidor","Guardar reiniciara solo el gestor de red. Las conexiones SQL comerciales no se cierran. Continuar?",SelnoliaMessageType.Warning,"Sí","No",true){Owner=this};
            dialog.ShowDialog();
            if (!dialog.Confirmado) return;
            busy = true; save.IsEnabled = false; name.IsEnabled = false; password.IsEnabled = false; status.Text = "Guardando y comprobando HTTPS...";
            // Copies the password to a local and empties the box before the await, so it does not
            // sit in the control while the save runs.
            string secret = password.Password; password.Clear();
            // ArgumentException messages are shown as they are. The listed I/O, permission,
            // crypto, JSON, state and cancellation exceptions get one generic message. Any other
            // exception type is not caught here.
            try { await saveConfiguration(name.Text, secret); status.Text = "Servidor configurado y comprobado. Ya puede buscarlo desde Cliente y usar su contrasena de vinculacion."; }
            catch (ArgumentException ex) { status.Text = ex.Message; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException or InvalidOperationException or OperationCanceledException) { status.Text = "No se pudo confirmar el guardado. Revise el servicio y sus permisos. No se muestra el servidor como listo."; }
            finally { secret = ""; busy = false; save.IsEnabled = true; name.IsEnabled = true; password.IsEnabled = true; }
        };
    }
    /// <summary>
    /// Runs the administrator check before reading, then returns only the AutoNet section.
    /// InvalidDataException is thrown if that section is absent.
    /// </summary>
    private static JsonNode LoadAuthorized(string expectedSid) { LocalNetworkManagerConfiguration.RequireAdministrator(expectedSid); return LocalNetworkManagerConfiguration.ReadSettings(null)["AutoNet"] ?? throw new InvalidDataException("Falta la configuracion del gestor."); }
}
