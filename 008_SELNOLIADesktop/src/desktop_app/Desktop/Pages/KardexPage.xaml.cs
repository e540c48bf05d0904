/*
 * Shows kardex movements in a grid, filtered by the search box or a scanned product. Search and
 * refresh both run through `SafeActionService.Ejecutar` with the label "Kardex" and fixed Spanish
 * messages.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages
{
    public partial class KardexPage : Page
    {
        private readonly KardexConsultaService _kardexService = new();

        public KardexPage()
        {
            InitializeComponent();
            // Scanner input triggers the same search as the button.
            SELNOLIA.Desktop.Helpers.ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()));
            CargarKardex();
        }

        private void CargarKardex(string filtro = "")
        {
            DgKardex.ItemsSource = _kardexService.ObtenerKardex(filtro, 1, 500);
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() => CargarKardex(TxtBuscar.Text.Trim()), "Kardex",
                "No fue posible buscar movimientos.", "Verifique el criterio de búsqueda.", Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            // Refresh clears the filter text before reloading, so all rows return.
            SafeActionService.Ejecutar(() =>
            {
                TxtBuscar.Text = "";
                CargarKardex();
            }, "Kardex", "No fue posible refrescar el Kardex.", "Intente nuevamente.", Window.GetWindow(this));
        }
    }
}
