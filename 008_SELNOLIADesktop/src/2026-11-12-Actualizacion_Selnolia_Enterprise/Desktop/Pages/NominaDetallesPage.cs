/*
 * Shows the line items of one payroll in a grid, with its status, loaded from NominaDetalleService
 * by the ID given at construction. Each load makes the grid read-only and disables and dims the
 * save button. Saving writes each row back through the service, then reloads. Refresh and back
 * navigation are routed through the same service wrapper or the NavigationService.
 */
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class NominaDetallesPage : Page
    {
        private readonly long _nominaId;

        private readonly NominaDetalleService _detalleService = new();

        public NominaDetallesPage(long nominaId)
        {
            InitializeComponent();

            _nominaId = nominaId;
            TxtTitulo.Text = $"Detalle de Nómina #{_nominaId}";

            // Loads in the constructor; an exception from the service here is not wrapped by
            // SafeActionService.
            CargarDetalles();
        }

        private void CargarDetalles()
        {
            var estado = _detalleService.ObtenerEstadoNomina(_nominaId);
            TxtEstado.Text = "Estado: " + estado;
            DgDetalles.IsReadOnly = true;
            BtnGuardarCambios.IsEnabled = false;
            BtnGuardarCambios.Opacity = 0.55;
            DgDetalles.ItemsSource =
                _detalleService.ObtenerDetalles(_nominaId);
        }

        private void BtnGuardarCambios_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // If ItemsSource is not a sequence of NominaDetalleModel, nothing is saved and no
                // message appears.
                if (DgDetalles.ItemsSource is not System.Collections.Generic.IEnumerable<Models.NominaDetalleModel> lista)
                    return;

                // An exception from any row ends the loop before the reload and the success
                // message.
                foreach (var detalle in lista)
                    _detalleService.ActualizarDetalle(detalle);

                CargarDetalles();

                SelnoliaMessageBox.Show("Nómina actualizada", "Los detalles de la nómina fueron actualizados correctamente.", owner: Window.GetWindow(this));
            }, "Nómina", "No fue posible actualizar los detalles de la nómina.", "Verifique que la nómina esté en Borrador/Pendiente y que no existan valores negativos.", Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            // Passes CargarDetalles directly as the wrapped action.
            SafeActionService.Ejecutar(CargarDetalles, "Nómina", "No fue posible refrescar los detalles de la nómina.", "Intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            // Navigates to a new NominaPage instance; does nothing if the page is not hosted in a
            // navigation container.
            NavigationService?.Navigate(new NominaPage());
        }
    }
}
