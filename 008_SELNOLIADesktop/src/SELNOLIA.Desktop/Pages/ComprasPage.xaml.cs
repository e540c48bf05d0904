/*
 * Lists purchases in a grid and routes the user from a selected purchase to its detail, a new
 * purchase, a purchase return or the returns history. The search box, the refresh button and the
 * constructor all reload the grid through CargarCompras, which is the only place its ItemsSource
 * is set. The details button and a double-click on a row both go through AbrirDetalle. The
 * new-purchase, return and history actions check permissions with the session user before any
 * navigation is attempted, and their action bodies run inside SafeActionService.Ejecutar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ComprasPage : Page
    {
        private readonly CompraService _compraService = new();
        private readonly PermissionService _permissionService = new(null);

        public ComprasPage()
        {
            InitializeComponent();

            // Input in the search box is routed to the same handler as the search button, so both
            // paths filter the grid the same way.
            Helpers.ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()), true);
            // The initial load uses an empty filter.
            CargarCompras();
        }

        private void CargarCompras(string filtro = "")
        {
            // The search text is passed to the service together with the fixed arguments 1 and
            // 500.
            DgCompras.ItemsSource = _compraService.ObtenerCompras(filtro, 1, 500);
        }

        private void AbrirDetalle()
        {
            // With no row selected, or a selection that is not a CompraModel, the user gets a
            // message and no navigation happens.
            if (DgCompras.SelectedItem is not CompraModel compra)
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione compra",
                    "Debe seleccionar una compra para ver el detalle.",
                    System.Windows.Window.GetWindow(this));
                return;
            }

            // The null-conditional call means nothing happens when the page is not hosted in a
            // navigation container.
            NavigationService?.Navigate(new CompraDetallesPage(compra.CompraId));
        }


        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                CargarCompras(TxtBuscar.Text.Trim());
            }, "Compras", "No fue posible buscar compras.", "Verifique el criterio de búsqueda e intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The box is cleared before reloading so the visible text matches the unfiltered
                // list.
                TxtBuscar.Text = "";
                CargarCompras();
            }, "Compras", "No fue posible refrescar compras.", "Intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnNuevaCompra_Click(object sender, RoutedEventArgs e)
        {
            // The permission check runs outside Ejecutar, so a denial shows only the warning and
            // the navigation lambda never runs.
            if (!_permissionService.TienePermiso(SessionService.UsuarioId, "Compras", "Crear"))
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Acceso denegado",
                    "Su usuario no tiene permiso para crear compras.",
                    SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() => NavigationService?.Navigate(new NuevaCompraPage()), "Compras", "No fue posible abrir Nueva Compra.", "Verifique que la página Nueva Compra esté disponible.", Window.GetWindow(this));
        }

        private void BtnVerDetalle_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                AbrirDetalle(); }, "Compras", "No fue posible abrir el detalle de la compra.", "Seleccione una compra válida e intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnDevolucion_Click(object sender, RoutedEventArgs e)
        {
            // Several action names are passed for the "Compras" module in a single check.
            if (!_permissionService.TienePermiso(SessionService.UsuarioId, "Compras", "Devolver", "Administrar"))
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Acceso denegado",
                    "Su usuario no tiene permiso para registrar devoluciones de compra.",
                    SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                // The selection is re-checked here because this button does not go through
                // AbrirDetalle.
                if (DgCompras.SelectedItem is not CompraModel compra)
                {
                    SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione compra",
                        "Debe seleccionar una compra para registrar devolución.",
                        SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                // The comparison ignores case, so "anulada" and "ANULADA" are both blocked.
                if (compra.Estado.Equals("Anulada", System.StringComparison.OrdinalIgnoreCase))
                {
                    SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Compra anulada",
                        "No se puede registrar devolución sobre una compra anulada.",
                        SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                // The session branch wins when it is positive; otherwise the purchase's own branch
                // is used. For example, a session branch of 0 and a purchase branch of 3 give 3,
                // while a session branch of 2 gives 2.
                var sucursalId = SessionService.SucursalId > 0 ? SessionService.SucursalId : compra.SucursalId;
                NavigationService?.Navigate(new NuevaDevolucionCompraPage(compra.CompraId, sucursalId));
            }, "Compras", "No fue posible abrir la devolución de compra.", "Seleccione una compra válida.", Window.GetWindow(this));
        }

        private void BtnHistorialDevoluciones_Click(object sender, RoutedEventArgs e)
        {
            if (!_permissionService.TienePermiso(SessionService.UsuarioId, "Compras", "Ver", "Devolver", "Administrar"))
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Acceso denegado",
                    "Su usuario no tiene permiso para consultar devoluciones de compra.",
                    SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            // The history page receives "Compras" as its context.
            SafeActionService.Ejecutar(
                () => NavigationService?.Navigate(new DevolucionesHistorialPage("Compras")),
                "Devoluciones",
                "No fue posible abrir el historial de devoluciones.",
                "Verifique permisos y vuelva a intentarlo.",
                Window.GetWindow(this));
        }

        private void DgCompras_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                AbrirDetalle(); }, "Compras", "No fue posible abrir el detalle de la compra.", "Seleccione una compra válida e intente nuevamente.", Window.GetWindow(this));
        }
    }
}
