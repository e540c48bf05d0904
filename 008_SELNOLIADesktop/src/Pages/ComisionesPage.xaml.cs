/*
 * A WPF page that lists sales commissions filtered by the state chosen in CmbEstado, shows their
 * pending total, and lets authorized users mark a commission as paid or void it. Each time the
 * page loads it checks the view permission. Without it, the user gets a warning and is sent to
 * RRHHPage without loading anything. Marking as paid and voiding each check the administer
 * permission and the grid selection, call the service inside SafeActionService, and then reload
 * the list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ComisionesPage : Page
    {
        private readonly ComisionVentaService _service = new();
        private readonly PermissionService _permissionService = new();
        private readonly RegionalProfileService _regionalProfileService = new();

        public ComisionesPage()
        {
            InitializeComponent();
            // Loaded can fire again when the user returns to the page, so the permission check and
            // the reload repeat each time.
            Loaded += (_, _) =>
            {
                if (!PuedeVerComisiones())
                {
                    return;
                }

                CargarComisiones();
            };
        }

        /// <summary>
        /// Returns the text of the selected combo item, or "Pendiente" when no item or no content
        /// is selected.
        /// </summary>
        private string EstadoSeleccionado()
        {
            if (CmbEstado.SelectedItem is ComboBoxItem item && item.Content is not null)
            {
                return item.Content.ToString() ?? "Pendiente";
            }

            return "Pendiente";
        }

        private void CargarComisiones()
        {
            SafeActionService.Ejecutar(() =>
            {
                var comisiones = _service.ObtenerComisiones(EstadoSeleccionado());
                DgComisiones.ItemsSource = comisiones;

                // Only rows whose Estado is "Pendiente", ignoring case, are summed. With 100
                // pending and 50 paid visible, the total is 100, and it is 0 when the filter shows
                // another state.
                var pendiente = comisiones
                    .Where(x => x.Estado.Equals("Pendiente", StringComparison.OrdinalIgnoreCase))
                    .Sum(x => x.MontoComision);

                TxtResumen.Text = "Total pendiente visible: " + _regionalProfileService.FormatearMoneda(pendiente);
                // The service's operational summary is shown only when the list comes back empty;
                // otherwise the text is cleared.
                TxtResumenOperativo.Text = comisiones.Count == 0
                    ? _service.ObtenerResumenOperativo()
                    : "";
            }, "Comisiones", "No fue posible cargar las comisiones.", "Aplique las actualizaciones SQL y verifique permisos.", Window.GetWindow(this));
        }

        private ComisionVentaGridModel? Seleccionada()
        {
            return DgComisiones.SelectedItem as ComisionVentaGridModel;
        }

        private bool PuedeVerComisiones()
        {
            // Asks for module "Comisiones" with two action names, and a true result is enough to
            // view the page.
            if (_permissionService.TienePermiso(
                SessionService.UsuarioId,
                "Comisiones",
                "Ver",
                "Administrar"))
            {
                return true;
            }

            SelnoliaMessageBox.Show(
                "Acceso denegado",
                "Su usuario no tiene permiso para ver comisiones acumuladas.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
            NavigationService?.Navigate(new RRHHPage());
            return false;
        }

        private bool PuedeAdministrar()
        {
            if (_permissionService.TienePermiso(
                SessionService.UsuarioId,
                "Comisiones",
                "Administrar",
                "MarcarPagada"))
            {
                return true;
            }

            SelnoliaMessageBox.Show(
                "Acceso denegado",
                "Su usuario no tiene permiso para administrar comisiones.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
            return false;
        }

        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            CargarComisiones();
        }

        private void BtnMarcarPagada_Click(object sender, RoutedEventArgs e)
        {
            // Permission is checked before the selection and outside the SafeActionService
            // wrapper, so an unauthorized user sees the access warning even when no row is
            // selected.
            if (!PuedeAdministrar())
            {
                return;
            }

            var item = Seleccionada();
            if (item is null)
            {
                SelnoliaMessageBox.Show("Seleccione comisión", "Debe seleccionar una comisión.", Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                // The item is captured before the wrapped action runs, and the current session
                // user id is sent along with the commission id.
                _service.MarcarPagada(item.ComisionVentaId, SessionService.UsuarioId);
                CargarComisiones();
            }, "Comisiones", "No fue posible marcar la comisión como pagada.", "Verifique que la comisión exista y siga disponible.", Window.GetWindow(this));
        }

        private void BtnAnular_Click(object sender, RoutedEventArgs e)
        {
            if (!PuedeAdministrar())
            {
                return;
            }

            var item = Seleccionada();
            if (item is null)
            {
                SelnoliaMessageBox.Show("Seleccione comisión", "Debe seleccionar una comisión.", Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                _service.Anular(item.ComisionVentaId, SessionService.UsuarioId);
                CargarComisiones();
            }, "Comisiones", "No fue posible anular la comisión.", "Verifique que la comisión exista.", Window.GetWindow(this));
        }

        /// <summary>
        /// Goes back to RRHHPage, the same page the permission denial sends the user to.
        /// </summary>
        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new RRHHPage());
        }
    }
}
