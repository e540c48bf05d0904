/*
 * Support window that shows the application version and copies it, with an optional incident code,
 * to the clipboard. The version comes from the assembly attributes. The copy handler is passed to
 * SafeActionService along with a title and messages.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class HelpSupportWindow : Window
{
    public HelpSupportWindow()
    {
        InitializeComponent();
        DialogViewportService.FitToWorkArea(this);
        // The fallback order is the informational version, then the assembly version, then a
        // literal placeholder.
        var version = typeof(HelpSupportWindow).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(HelpSupportWindow).Assembly.GetName().Version?.ToString()
            ?? "No disponible";
        // Splitting on '+' removes build metadata, so "1.2.0+abc123" is shown as "1.2.0".
        VersionText.Text = "SELNOLIA Enterprise · Versión: " + version.Split('+')[0];
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            var code = Incident.Text.Trim();
            // An empty code is allowed. Otherwise the code must start with INC- in any letter case
            // and contain only ASCII letters, digits and hyphens, so "inc-42" passes while "INC
            // 42" is rejected because of the space.
            if (code.Length > 0 && (!code.StartsWith("INC-", StringComparison.OrdinalIgnoreCase) || code.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
            {
                SelnoliaMessageBox.Show("Código de incidente", "Copia únicamente el código que comienza por INC-. No incluyas contraseñas ni datos personales.", SelnoliaMessageType.Warning, this);
                return;
            }

            // The incident line is appended only when a code was entered.
            Clipboard.SetText(VersionText.Text + (code.Length == 0 ? "" : "\nIncidente: " + code));
            SelnoliaMessageBox.Show("Información copiada", "La versión y, si lo indicaste, el código de incidente quedaron en el portapapeles. No se enviaron a soporte.", SelnoliaMessageType.Success, this);
        }, "Soporte", "No fue posible copiar la información.", "Puedes anotar la versión y el código de incidente manualmente.", this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
