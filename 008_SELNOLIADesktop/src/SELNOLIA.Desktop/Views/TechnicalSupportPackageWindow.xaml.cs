/*
 * Builds a technical support ZIP on request and shows its check summary and items. Both actions go
 * through SafeActionService.Ejecutar with a title, an error message, a hint and this window as
 * owner. After generation, Mostrar fills the counters and the grid before the success message with
 * the ZIP path is shown.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Views
{
    public partial class TechnicalSupportPackageWindow : Window
    {
        /// <summary>
        /// One service instance serves both buttons for the window's lifetime.
        /// </summary>
        private readonly TechnicalSupportPackageService _service = new();

        public TechnicalSupportPackageWindow()
        {
            InitializeComponent();
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Logs are included only when the checkbox is explicitly checked; an indeterminate
                // state counts as not checked.
                var result = _service.GenerarPaqueteSoporte(ChkLogs.IsChecked == true);

                Mostrar(result);

                SelnoliaMessageBox.Show(
                    "Paquete de soporte generado",
                    "El ZIP fue generado correctamente:\n\n" + result.RutaZip,
                    SelnoliaMessageType.Success,
                    this);
            },
            "Soporte técnico",
            "No fue posible generar el paquete de soporte.",
            "Revise permisos de escritura en ProgramData y que no existan archivos bloqueados por otro proceso.",
            this);
        }

        private void BtnAbrirCarpeta_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                _service.AbrirCarpetaSoporte();
            },
            "Soporte técnico",
            "No fue posible abrir la carpeta de soporte.",
            "Revise permisos de Windows sobre ProgramData.",
            this);
        }

        /// <summary>
        /// Copies the four counters and the ZIP path into the text fields and binds the grid
        /// directly to the result's Items.
        /// </summary>
        private void Mostrar(TechnicalSupportPackageResultModel result)
        {
            TxtTotal.Text = result.Total.ToString();
            TxtOk.Text = result.Ok.ToString();
            TxtAdvertencias.Text = result.Advertencias.ToString();
            TxtCriticos.Text = result.Criticos.ToString();
            TxtRutaZip.Text = result.RutaZip;

            DgItems.ItemsSource = result.Items;
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
