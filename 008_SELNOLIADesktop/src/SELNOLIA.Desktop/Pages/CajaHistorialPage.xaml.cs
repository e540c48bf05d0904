/*
 * Lists cash register sessions in a grid, filled when the page is built and again on refresh. The
 * page is localized right after InitializeComponent. The detail button and a grid double-click
 * share one path, which checks the selected row and then opens the detail page for that session
 * id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class CajaHistorialPage : Page
    {
        private readonly CajaHistorialService _historialService = new();

        public CajaHistorialPage()
        {
            InitializeComponent();
            // This runs before the grid is filled, once the XAML controls exist.
            new LocalizationService().ApplyTo(this);
            CargarHistorial();
        }

        private void CargarHistorial()
        {
            // Each call replaces ItemsSource, so a refresh rebinds a freshly fetched list and the
            // current selection is lost.
            DgHistorial.ItemsSource = _historialService.ObtenerHistorial();
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                CargarHistorial();
            }, "Caja", "No fue posible refrescar el historial de caja.", "Intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new CajaPage());
        }

        private void BtnDetalle_Click(object sender, RoutedEventArgs e)
        {
            AbrirDetalleSeleccionado();
        }

        /// <summary>
        /// This uses the grid's current selection, not the position of the click.
        /// </summary>
        private void DgHistorial_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AbrirDetalleSeleccionado();
        }

        private void AbrirDetalleSeleccionado()
        {
            // A null selection, or an item of another type, shows a warning instead of navigating.
            if (DgHistorial.SelectedItem is not SELNOLIA.Desktop.Models.CajaHistorialModel caja)
            {
                SelnoliaMessageBox.Show("Seleccione caja", "Debe seleccionar una caja para ver el detalle del cierre.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // Only the id is passed, so the detail page reloads the record itself.
            NavigationService?.Navigate(new CajaDetallePage(caja.CajaId));
        }
    }
}
