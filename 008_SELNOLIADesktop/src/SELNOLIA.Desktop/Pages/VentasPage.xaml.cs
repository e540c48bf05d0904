/*
 * Lists sales and runs sale actions in one of two modes, chosen by the constructor. The remote
 * constructor reads pages of sales through a station client and guards each read with a workspace
 * scope captured at construction. In remote mode the local service properties throw and most
 * actions are disabled or refuse to run. The parameterless constructor loads sales from local
 * services and enables printing, PDF export, voiding, returns and counter presale under per-user
 * permission checks. An outside host can suspend, resume or re-enter the remote workspace; each
 * call coordinates with the in-flight query through a cancellation source and a completion signal.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using SELNOLIA.Core.Accounting;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Pages;

public partial class VentasPage : Page
{
    /// <summary>
    /// The remote client is non-null only in remote mode, and every local-only path tests it to
    /// decide the mode. ResumeRemoteWorkspace can replace it with a re-authenticated client.
    /// </summary>
    private StationBusinessClient? _remoteClient;
    /// <summary>
    /// Captured once from the first client, so later clients must match it. It stays null in the
    /// parameterless constructor, which makes the suspend, resume and enter calls fail or return
    /// false in local mode.
    /// </summary>
    private readonly StationWorkspaceScope? _remoteScope;
    /// <summary>
    /// Completed in the finally block of each remote load, so callers waiting on it resume after
    /// that query ends, whether it succeeded, was canceled or failed.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource? _remoteQueryFinished;
    /// <summary>
    /// One-based page number of the last successful remote read, used for Previous and Next and for
    /// the page label.
    /// </summary>
    private int _remotePage = 1;
    private string _remoteFilter = "";
    /// <summary>
    /// Cancellation source of the query currently running; it is null when no query is in flight,
    /// and ResumeRemoteWorkspace relies on that.
    /// </summary>
    private System.Threading.CancellationTokenSource? _remoteQuery;
    private bool _remoteHasMore;
    private VentaService? _localVentaService;
    private PermissionService? _localPermissionService;
    private SalesWorkflowConfigurationService? _localWorkflowConfiguration;

    /// <summary>
    /// In remote mode, actions that are not wired to the service are disabled up front, and the
    /// presale button is hidden.
    /// </summary>
    public VentasPage(StationBusinessClient remoteClient)
    {
        ArgumentNullException.ThrowIfNull(remoteClient);
        _remoteClient = remoteClient;
        _remoteScope = StationWorkspaceScope.Capture(remoteClient);
        InitializeComponent();
        RemotePaging.Visibility = System.Windows.Visibility.Visible;
        BtnPreventa.Visibility = System.Windows.Visibility.Collapsed;
        foreach (var button in new[] { BtnDevolucion, BtnHistorial, BtnImprimir, BtnPdf, BtnAnular })
        {
            button.IsEnabled = false;
            button.ToolTip = "Esta accion todavia no esta integrada al servicio.";
        }
        // A scan in the search box triggers the same search as clicking the search button.
        SELNOLIA.Desktop.Helpers.ProductScanInput.Attach(
            TxtBuscar,
            () => BtnBuscar_Click(this, new RoutedEventArgs()));
        Loaded += async (_, _) =>
        {
            await LoadRemoteSalesAsync(_remotePage, _remoteFilter);
            TxtBuscar.Focus();
        };
        // Leaving the page cancels any pending remote read, so its results are not applied after
        // unload.
        Unloaded += (_, _) => _remoteQuery?.Cancel();
    }

    /// <summary>
    /// Cancels the current query and returns a task that completes once that query has finished its
    /// cleanup, or a completed task if none ran.
    /// </summary>
    public System.Threading.Tasks.Task SuspendRemoteWorkspaceAsync()
    {
        _remoteQuery?.Cancel();
        return _remoteQueryFinished?.Task ?? System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Only valid when no query is running and the new client matches the scope captured at
    /// construction. Otherwise the page keeps its old client.
    /// </summary>
    public void ResumeRemoteWorkspace(StationBusinessClient authenticatedClient)
    {
        if (_remoteScope is null || _remoteQuery is not null)
            throw new InvalidOperationException("Remote workspace not ready.");
        _remoteScope.RequireMatch(StationWorkspaceScope.Capture(authenticatedClient));
        _remoteClient = authenticatedClient;
    }

    /// <summary>
    /// Returns false when the page belongs to a different workspace scope. Otherwise it waits for
    /// the last query to finish, honoring the caller's cancellation token.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> EnterAsync(StationWorkspaceScope scope, System.Threading.CancellationToken cancellation)
    {
        if (_remoteScope is null || _remoteScope != scope) return false;
        await (_remoteQueryFinished?.Task ?? System.Threading.Tasks.Task.CompletedTask).WaitAsync(cancellation);
        return true;
    }

    /// <summary>
    /// Each call supersedes the previous one: it cancels the old token, installs its own source and
    /// completion signal, and disables the search and paging buttons until it ends.
    /// </summary>
    private async System.Threading.Tasks.Task LoadRemoteSalesAsync(int page, string filter)
    {
        _remoteQuery?.Cancel();
        var query = new System.Threading.CancellationTokenSource();
        _remoteQuery = query;
        var client = _remoteScope?.RequireMatch(_remoteClient)
            ?? throw new InvalidOperationException("Remote workspace not authenticated.");
        var finished = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _remoteQueryFinished = finished;
        BtnBuscar.IsEnabled = BtnRefrescar.IsEnabled = RemotePrevious.IsEnabled = RemoteNext.IsEnabled = false;
        try
        {
            // The offset is derived from the one-based page; for example, page 3 skips 2 ×
            // PageSize rows.
            var result = await client.ReadSalesAsync(
                filter, SELNOLIA.Core.Inventory.SalesReadPage.PageSize, (page - 1) * SELNOLIA.Core.Inventory.SalesReadPage.PageSize, query.Token);
            // Repeats the scope check after the await, because the client may have been swapped
            // while the read was pending.
            _remoteScope?.RequireMatch(_remoteClient);
            DgVentas.ItemsSource = result.Sales.Select(row => new VentaModel
            {
                VentaId = row.SaleId, ClienteId = row.CustomerId, Cliente = row.CustomerName, UsuarioId = row.UserId,
                SucursalId = row.BranchId, Fecha = row.SoldAt, Subtotal = row.Subtotal, Impuesto = row.Tax,
                Descuento = row.Discount, Total = row.Total, Estado = row.State
            }).ToList();
            // Paging state is updated only after a successful read, so a failed or canceled read
            // leaves the previous page and filter in place.
            _remoteHasMore = result.HasMore;
            _remotePage = page;
            _remoteFilter = filter;
            RemotePageLabel.Text = $"Página {page}";
        }
        catch (OperationCanceledException)
        {
            // Another query or a view switch intentionally supersedes this one.
        }
        catch (Exception exception)
        {
            // Rethrows the caught exception inside SafeActionService so that remote errors show
            // the same way as errors from the other actions.
            SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(
                () => { throw exception; },
                "Ventas remotas", "No fue posible consultar las ventas.", exception.Message,
                System.Windows.Window.GetWindow(this));
        }
        finally
        {
            // Signals completion before the ownership check, so waiters are released even when a
            // newer query has replaced this one.
            finished.TrySetResult();
            // Only the query that is still current restores the buttons. A superseded query must
            // not re-enable them while its replacement is running.
            if (ReferenceEquals(_remoteQuery, query))
            {
                _remoteQuery = null;
                BtnBuscar.IsEnabled = BtnRefrescar.IsEnabled = true;
                RemoteNext.IsEnabled = _remoteHasMore;
                RemotePrevious.IsEnabled = _remotePage > 1;
            }
            query.Dispose();
        }
    }

    private async void RemotePrevious_Click(object sender, RoutedEventArgs e)
    {
        if (_remotePage > 1) await LoadRemoteSalesAsync(_remotePage - 1, _remoteFilter);
    }

    private async void RemoteNext_Click(object sender, RoutedEventArgs e)
    {
        // Next needs the server to report more rows, and the page number is capped at one million.
        if (_remoteHasMore && _remotePage < 1_000_000)
            await LoadRemoteSalesAsync(_remotePage + 1, _remoteFilter);
    }
    /// <summary>
    /// Local services are created lazily on first use and throw in remote mode, so no code path can
    /// reach local SQL with a remote client.
    /// </summary>
    private VentaService _ventaService =>
        _remoteClient is not null
            ? throw new InvalidOperationException("La consulta remota no permite SQL local.")
            : _localVentaService ??= new VentaService();

    private PermissionService _permissionService =>
        _remoteClient is not null
            ? throw new InvalidOperationException("Los permisos remotos se comprueban en el servidor.")
            : _localPermissionService ??= new PermissionService();

    private SalesWorkflowConfigurationService _salesWorkflowConfigurationService =>
        _remoteClient is not null
            ? throw new InvalidOperationException("Configuracion remota no disponible.")
            : _localWorkflowConfiguration ??= new SalesWorkflowConfigurationService();

    /// <summary>
    /// Local mode: sales load at once in the constructor, and the presale button's visibility is
    /// decided once the page has loaded.
    /// </summary>
    public VentasPage()
    {
        InitializeComponent();
        SELNOLIA.Desktop.Helpers.ProductScanInput.Attach(
            TxtBuscar,
            () =>
            {
                BtnBuscar_Click(this, new RoutedEventArgs());
            });
        Loaded += (_, _) =>
        {
            ActualizarVisibilidadPreventa();
            TxtBuscar.Focus();
        };
        CargarVentas();
    }


    /// <summary>
    /// Shows presale only if the workflow configuration allows counter presale and the user holds a
    /// Preventa permission. Any exception hides the button.
    /// </summary>
    private void ActualizarVisibilidadPreventa()
    {
        try
        {
            var configuracion = _salesWorkflowConfigurationService.Obtener();
            var puedeVer = configuracion.PermitePreventaMostrador
                && _permissionService.TienePermiso(
                    SessionService.UsuarioId,
                    "Preventa",
                    "Ver",
                    "Crear");

            BtnPreventa.Visibility = puedeVer
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
        catch
        {
            BtnPreventa.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void CargarVentas(string filtro = "")
    {
        DgVentas.ItemsSource = _ventaService.ObtenerVentas(filtro);
    }

    private void AbrirDetalle()
    {
        var venta = DgVentas.SelectedItem as VentaModel;

        if (venta == null)
        {
            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione venta", "Debe seleccionar una venta para ver el detalle.", Window.GetWindow(this));
            return;
        }

        // Navigation is null-conditional, so nothing happens when the page is not hosted in a
        // navigation container. The remote variant passes the client on to the detail page.
        NavigationService?.Navigate(_remoteClient is null
            ? new VentaDetallePage(venta.VentaId)
            : new VentaDetallePage(venta.VentaId, _remoteClient));
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        if (_remoteClient is not null)
        {
            // The remote search always restarts at page 1 with the trimmed text and is not
            // awaited.
            _ = LoadRemoteSalesAsync(1, TxtBuscar.Text.Trim());
            return;
        }

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            // An upper-cased scan that is a return code opens the return dialog directly. Other
            // input is searched with the trimmed text in its original case.
            var scanned = TxtBuscar.Text.Trim().ToUpperInvariant();
            if (ReturnWorkflowService.IsReturnCode(scanned))
            {
                AbrirDevolucion(new ReturnWorkflowService().Load(scanned));
                return;
            }
            CargarVentas(TxtBuscar.Text.Trim());
        }, "Ventas", "No fue posible buscar ventas.", "Verifique el criterio de búsqueda e intente nuevamente.", Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        if (_remoteClient is not null)
        {
            TxtBuscar.Clear();
            _ = LoadRemoteSalesAsync(1, "");
            return;
        }

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            TxtBuscar.Text = "";
            CargarVentas();
        }, "Ventas", "No fue posible refrescar ventas.", "Intente nuevamente.", Window.GetWindow(this));
    }

    private void BtnPreventa_Click(object sender, RoutedEventArgs e)
    {
        // Presale is a local-only feature, so in remote mode the click does nothing.
        if (_remoteClient is not null) return;
        if (!_permissionService.TienePermiso(SessionService.UsuarioId, "Preventa", "Ver", "Crear"))
        {
            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Acceso denegado", "Su usuario no tiene permiso para abrir Preventa Mostrador.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            NavigationService?.Navigate(new PreventaMostradorPage());
        }, "Ventas", "No fue posible abrir Preventa Mostrador.", "Verifique permisos y configuración de ventas/caja.", Window.GetWindow(this));
    }


    private VentaModel? ObtenerVentaSeleccionada()
    {
        return DgVentas.SelectedItem as VentaModel;
    }

    private void BtnImprimirA4_Click(object sender, RoutedEventArgs e)
    {
        // In remote mode TienePermisoAccion returns false without a message, so this action and
        // the other permission-gated actions do nothing there.
        if (!TienePermisoAccion("Ver")) return;

        var venta = ObtenerVentaSeleccionada();

        if (venta == null)
        {
            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione venta", "Debe seleccionar una venta para imprimir el reporte A4.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            var printService = new ReceiptPrintService();
            printService.ImprimirFacturaA4(venta.VentaId, Window.GetWindow(this));
        }, "Ventas", "No fue posible imprimir el reporte A4 de la venta.", "Verifique impresora, permisos y que la venta tenga detalle.", Window.GetWindow(this));
    }

    private void BtnGuardarPdfA4_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermisoAccion("Ver")) return;

        var venta = ObtenerVentaSeleccionada();

        if (venta == null)
        {
            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione venta", "Debe seleccionar una venta para guardar el reporte A4 en PDF.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            // The proposed file name embeds the sale id and the local time to the minute, for
            // example Factura_A4_SELNOLIA_42_20240101_0930.pdf.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF A4 (*.pdf)|*.pdf",
                FileName = $"Factura_A4_SELNOLIA_{venta.VentaId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            // Canceling the dialog ends the action with no export and no message.
            if (dialog.ShowDialog() != true) return;

            var printService = new ReceiptPrintService();
            printService.ExportarFacturaA4Pdf(venta.VentaId, dialog.FileName);

            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("PDF A4 generado", "El reporte A4 de la venta fue guardado correctamente.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Success, Window.GetWindow(this));
        }, "Ventas", "No fue posible guardar el reporte A4 en PDF.", "Verifique permisos de escritura o cierre el archivo si está abierto.", Window.GetWindow(this));
    }

    private void BtnAnularVenta_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermisoAccion("Anular")) return;

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            var venta = DgVentas.SelectedItem as VentaModel;

            if (venta == null)
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione venta", "Debe seleccionar una venta para anular.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // The state comparison ignores case, so a sale already marked "anulada" in any casing
            // is rejected before confirmation.
            if (venta.Estado.Equals("Anulada", StringComparison.OrdinalIgnoreCase))
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Venta anulada", "Esta venta ya está anulada.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            if (!SELNOLIA.Desktop.Views.SelnoliaConfirmBox.Confirm("Confirmar anulación", $"¿Desea anular la venta #{venta.VentaId}? Esta acción devolverá el inventario y registrará la salida en caja si existe una caja abierta.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this)))
                return;

            // The session branch wins when it is positive; otherwise the branch recorded on the
            // sale is used.
            var sucursalId = SessionService.SucursalId > 0
                ? SessionService.SucursalId
                : venta.SucursalId;

            _ventaService.AnularVenta(
                venta.VentaId,
                SessionService.UsuarioId,
                sucursalId);

            // Reloads the grid with the current search text, so the voided sale shows its new
            // state inside the same filter.
            CargarVentas(TxtBuscar.Text.Trim());

            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Venta anulada", $"La venta #{venta.VentaId} fue anulada correctamente.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Success, Window.GetWindow(this));
        }, "Ventas", "No fue posible anular la venta.", "Verifique que la venta exista, que no esté anulada y que el inventario pueda restaurarse.", Window.GetWindow(this));
    }

    private void BtnVerDetalle_Click(object sender, RoutedEventArgs e)
    {
        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            AbrirDetalle();
        }, "Ventas", "No fue posible abrir el detalle de la venta.", "Seleccione una venta válida.", Window.GetWindow(this));
    }

    private void BtnDevolucion_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermisoAccion("Devolver", "Administrar")) return;

        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            var venta = ObtenerVentaSeleccionada();

            if (venta == null)
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Seleccione venta", "Debe seleccionar una venta para registrar devolución.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            if (venta.Estado.Equals("Anulada", StringComparison.OrdinalIgnoreCase))
            {
                SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Venta anulada", "No se puede registrar devolución sobre una venta anulada.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // Returns for a selected sale load by sale id, while BtnBuscar_Click loads them by
            // scanned code. Both open through AbrirDevolucion.
            AbrirDevolucion(new ReturnWorkflowService().Load(venta.VentaId));
        }, "Ventas", "No fue posible abrir la devolución.", "Seleccione una venta válida.", Window.GetWindow(this));
    }

    private void BtnHistorialDevoluciones_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermisoAccion("Ver", "Devolver", "Administrar")) return;

        // El comando se ejecuta sin ocultar el módulo actual; al cerrarlo,
        // el usuario regresa exactamente a Ventas.
        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            // OpenLegacyHistory lets the dialog navigate this page's host to the older returns
            // history page.
            new ReturnCasesWindow(
                    cashMode: false)
            {
                Owner = Window.GetWindow(this),
                OpenLegacyHistory = () => NavigationService?.Navigate(new DevolucionesHistorialPage("Ventas"))
            }.ShowDialog();
        }, "Devoluciones", "No fue posible abrir el historial de devoluciones.", "Verifique permisos y vuelva a intentarlo.", Window.GetWindow(this));
    }

    private void DgVentas_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SELNOLIA.Desktop.Services.SafeActionService.Ejecutar(() =>
        {
            AbrirDetalle();
        }, "Ventas", "No fue posible abrir el detalle de la venta.", "Seleccione una venta válida.", Window.GetWindow(this));
    }

    /// <summary>
    /// Checks the given actions on the Ventas module for the session user and warns on denial. With
    /// no actions given, the message reads "Ver".
    /// </summary>
    private bool TienePermisoAccion(params string[] acciones)
    {
        if (_remoteClient is not null) return false;
        var puede = _permissionService.TienePermiso(SessionService.UsuarioId, "Ventas", acciones);

        if (!puede)
        {
            var textoAccion = acciones.Length == 0 ? "Ver" : string.Join(", ", acciones);
            SELNOLIA.Desktop.Views.SelnoliaMessageBox.Show("Acceso denegado", $"Su usuario no tiene permiso para ejecutar la acción: Ventas / {textoAccion}.", SELNOLIA.Desktop.Views.SelnoliaMessageType.Warning, Window.GetWindow(this));
        }

        return puede;
    }

    /// <summary>
    /// Set while a return dialog is open, so a second scan or click cannot open another one during
    /// the modal loop.
    /// </summary>
    private bool _returnWindowOpen;

    private void AbrirDevolucion(SELNOLIA.Desktop.Models.ReturnSaleView sale)
    {
        // The guard is tested before the permission check, so a re-entrant call returns silently
        // without a denial message.
        if (_returnWindowOpen || !TienePermisoAccion("Devolver")) return;

        _returnWindowOpen = true;
        try
        {
            new SELNOLIA.Desktop.Views.ReturnSaleWindow(sale)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }
        finally
        {
            // Reset in finally, so the guard clears even if the dialog throws. The search box is
            // then cleared and refocused for the next scan.
            _returnWindowOpen = false;
            TxtBuscar.Clear();
            TxtBuscar.Focus();
        }
    }
}
