/*
 * A WPF page that shows the lines of a single purchase. The id passed to the constructor sets the
 * title and loads the grid through CompraDetalleService, and the back button opens a new
 * ComprasPage.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages
{
    public partial class CompraDetallesPage : Page
    {
        private readonly CompraDetalleService _detalleService = new();
        private readonly long _compraId;

        public CompraDetallesPage(long compraId)
        {
            InitializeComponent();
            _compraId = compraId;
            TxtTitulo.Text = $"Detalle Compra #{_compraId}";
            CargarDetalles();
        }

        private void CargarDetalles()
        {
            DgDetalles.ItemsSource = _detalleService.ObtenerDetalles(_compraId);
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new ComprasPage());
        }
    }
}
