/*
 * Lists quotations in a WPF page, shows the lines of the selected one, and runs the actions on
 * them: search, refresh, create, void, and sending one on to the cash register page. Every load
 * first calls MarcarVencidas, then rebinds the main grid and clears the detail grid and summary,
 * so detail only appears after a new selection. Failing actions run inside
 * SafeActionService.Ejecutar with a title, message and hint. Permission for the "Cotizaciones"
 * module is checked before that wrapper, while the "Caja" permission is checked inside it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class CotizacionesPage : Page
{
    /// <summary>
    /// Each page instance creates its own services. No state is shared between pages here.
    /// </summary>
    private readonly CotizacionService _cotizacionService = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    private readonly PermissionService _permissionService = new();

    public CotizacionesPage()
    {
        InitializeComponent();
        // A scan into the search box takes the same path as clicking the search button, including
        // its error handling.
        Helpers.ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()), true);
        CargarCotizaciones();
    }

    private void CargarCotizaciones(string filtro = "")
    {
        // Runs before every query, so any state it changes shows up in the list loaded on the next
        // line.
        _cotizacionService.MarcarVencidas();
        DgCotizaciones.ItemsSource = _cotizacionService.ObtenerCotizaciones(filtro);
        // The old detail belonged to the previous selection, so it is cleared along with the
        // summary.
        DgDetalle.ItemsSource = null;
        TxtResumen.Text = "Seleccione una cotización para ver el detalle.";
    }

    /// <summary>
    /// Gives null when nothing is selected or the row is not a CotizacionModel, and each caller
    /// checks for that.
    /// </summary>
    private CotizacionModel? Seleccionada() => DgCotizaciones.SelectedItem as CotizacionModel;

    /// <summary>
    /// On denial it shows a warning and returns false without throwing, so callers simply return
    /// before running any action.
    /// </summary>
    private bool TienePermiso(params string[] acciones)
    {
        if (_permissionService.TienePermiso(SessionService.UsuarioId, "Cotizaciones", acciones))
        {
            return true;
        }

        SelnoliaMessageBox.Show(
            "Acceso denegado",
            "Su usuario no tiene permisos suficientes para esta acción de cotizaciones.",
            SelnoliaMessageType.Warning,
            Window.GetWindow(this));

        return false;
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () => CargarCotizaciones(TxtBuscar.Text.Trim()),
            "Cotizaciones",
            "No fue posible buscar cotizaciones.",
            "Revise el criterio de búsqueda e intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            () =>
            {
                // Clears the box so that later reloads, such as the one after voiding, do not
                // reapply the old filter.
                TxtBuscar.Text = "";
                CargarCotizaciones();
            },
            "Cotizaciones",
            "No fue posible refrescar cotizaciones.",
            "Intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnNueva_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermiso("Crear", "Administrar"))
        {
            return;
        }

        NavigationService?.Navigate(new NuevaCotizacionPage());
    }

    private void BtnConvertir_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermiso("Convertir", "Administrar"))
        {
            return;
        }

        // Esta acción ahora solo envía la preventa/cotización a Caja.
        // No registra Venta, no descuenta Stock, no genera comprobante interno
        // ni crea cuenta/pago hasta que Caja confirme el cobro.
        SafeActionService.Ejecutar(
            () =>
            {
                var cotizacion = Seleccionada();

                if (cotizacion is null)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cotización",
                        "Debe seleccionar una cotización para convertirla en venta.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                // An empty list means the quotation can be sent on. Otherwise each message is
                // shown on its own line and nothing else happens.
                var errores = _cotizacionService.ValidarConversionAVenta(
                    cotizacion.CotizacionId,
                    SessionService.UsuarioId);

                if (errores.Count > 0)
                {
                    SelnoliaMessageBox.Show(
                        "Cotización no lista para venta",
                        string.Join(Environment.NewLine, errores),
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                bool confirmar = SelnoliaConfirmBox.Confirm(
                    "Convertir a venta",
                    $"¿Desea enviar la cotización {cotizacion.NumeroCotizacion} a Caja? La venta se registrará únicamente cuando confirme el cobro allí.",
                    SelnoliaMessageType.Info,
                    Window.GetWindow(this));

                if (!confirmar)
                {
                    return;
                }

                // Checked only after the user confirms. Throwing here, instead of showing a box,
                // lets the wrapper report it with the same title and hint as other failures.
                if (!_permissionService.TienePermiso(SessionService.UsuarioId, "Caja", "Administrar", "Abrir", "CobrarPreventa"))
                {
                    throw new UnauthorizedAccessException("Se requiere permiso de Caja para confirmar esta venta.");
                }

                // Only the quotation ID is passed, and the cash register page works from that.
                NavigationService?.Navigate(new CajaPage(cotizacion.CotizacionId));
            },
            "Cotizaciones",
            "No fue posible convertir la cotización en venta.",
            "Verifique que esté abierta, vigente y que exista inventario disponible.",
            Window.GetWindow(this));
    }

    private void BtnAnular_Click(object sender, RoutedEventArgs e)
    {
        if (!TienePermiso("Anular", "Administrar"))
        {
            return;
        }

        SafeActionService.Ejecutar(
            () =>
            {
                var cotizacion = Seleccionada();

                if (cotizacion is null)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cotización",
                        "Debe seleccionar una cotización para anular.",
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                    return;
                }

                bool confirmar = SelnoliaConfirmBox.Confirm(
                    "Anular cotización",
                    $"¿Desea anular la cotización {cotizacion.NumeroCotizacion}?",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));

                if (!confirmar) return;

                _cotizacionService.AnularCotizacion(cotizacion.CotizacionId, SessionService.UsuarioId);

                // Reloads with the current filter, which also clears the detail grid and summary.
                CargarCotizaciones(TxtBuscar.Text.Trim());
            },
            "Cotizaciones",
            "No fue posible anular la cotización.",
            "Verifique que la cotización esté abierta o vencida.",
            Window.GetWindow(this));
    }

    private void DgCotizaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var cotizacion = Seleccionada();
        // Rebinding the grid can leave no selection. Returning early keeps the cleared detail that
        // CargarCotizaciones set.
        if (cotizacion is null) return;

        DgDetalle.ItemsSource = _cotizacionService.ObtenerDetalle(cotizacion.CotizacionId);

        // Builds number, client, formatted total and state joined by " | ", for example "C-001 |
        // Ana | 150.00 | Abierta", with the currency format set by the regional profile service.
        TxtResumen.Text = $"{cotizacion.NumeroCotizacion} | {cotizacion.Cliente} | {_regionalProfileService.FormatearMoneda(cotizacion.Total)} | {cotizacion.Estado}";
    }
}
