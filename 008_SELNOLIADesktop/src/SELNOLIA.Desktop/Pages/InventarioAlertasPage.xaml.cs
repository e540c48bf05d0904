/*
 * Code-behind for a page that lists inventory alerts and a history of actions on expired stock,
 * each in its own grid. It shows per-state alert counts and lets the user apply a write-off
 * ("Merma"), a supplier return or a quarantine to the selected alert through a modal dialog. It
 * can also accept or reject a pending supplier return and export the loaded history to CSV. The
 * two service fields are the shared state, and after each successful write both grids are reloaded
 * from them. User-triggered work runs inside SafeActionService.Ejecutar, which receives a module
 * name, an error message and a hint.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class InventarioAlertasPage : Page
{
    /// <summary>
    /// Supplies the rows for DgAlertas; ActualizarResumen later counts those same rows by their
    /// Estado text.
    /// </summary>
    private readonly InventarioAlertaService _alertaService = new();
    /// <summary>
    /// A single instance per page serves the history load, the three alert actions and the
    /// supplier-return status update.
    /// </summary>
    private readonly ExpiredInventoryManagementService _gestionVencidosService = new(null);

    public InventarioAlertasPage()
    {
        InitializeComponent();
        // The constructor loads both grids directly, so they are filled before the page is shown;
        // later reloads go through SafeActionService.
        CargarAlertas();
        CargarHistorial();
    }

    private void CargarAlertas()
    {
        var alertas = _alertaService.ObtenerAlertas();

        // The same list feeds both the grid and the summary, so the counters always describe
        // exactly the rows on screen.
        DgAlertas.ItemsSource = alertas;
        ActualizarResumen(alertas);
    }

    private void CargarHistorial()
    {
        DgHistorial.ItemsSource = _gestionVencidosService.ObtenerHistorial(80);
    }

    private void ActualizarResumen(System.Collections.Generic.List<InventarioAlertaModel> alertas)
    {
        // Comparisons are exact and case-sensitive, so any other state text counts only toward the
        // total. Example: Vencido, Agotado, Vence pronto, Bajo mínimo and one other state give
        // total 5, critical 2, expiring soon 1 and below minimum 1.
        var criticas = alertas.Count(a => a.Estado == "Vencido" || a.Estado == "Agotado");
        var vencePronto = alertas.Count(a => a.Estado == "Vence pronto");
        var bajoMinimo = alertas.Count(a => a.Estado == "Bajo mínimo");

        // "N0" uses the current culture's group separator, so 1234 becomes "1,234" under en-US.
        TxtTotalAlertas.Text = alertas.Count.ToString("N0");
        TxtCriticas.Text = criticas.ToString("N0");
        TxtVencePronto.Text = vencePronto.ToString("N0");
        TxtBajoMinimo.Text = bajoMinimo.ToString("N0");
    }

    /// <summary>
    /// This shows its own message before returning null, so callers only need to return on null.
    /// </summary>
    private InventarioAlertaModel? ObtenerAlertaSeleccionada()
    {
        if (DgAlertas.SelectedItem is InventarioAlertaModel alerta)
        {
            return alerta;
        }

        SelnoliaMessageBox.Show("SELNOLIA Enterprise", "Seleccione una alerta del listado.", SelnoliaMessageType.Info, Window.GetWindow(this));
        return null;
    }

    /// <summary>
    /// tipoAccion drives both the dialog text and the switch below. A value that matches none of
    /// the three case labels writes nothing, but the grids still reload.
    /// </summary>
    private void ProcesarAccion(string tipoAccion)
    {
        var alerta = ObtenerAlertaSeleccionada();
        if (alerta == null)
        {
            return;
        }

        // Low-stock alerts are turned away before any dialog opens; they are meant to be handled
        // by stock entries rather than by these actions.
        if (alerta.Estado == "Bajo mínimo")
        {
            SelnoliaMessageBox.Show(
                "SELNOLIA Enterprise",
                "El stock bajo debe corregirse con entrada, compra o ajuste de inventario. No se recomienda hacer merma/devolución sobre una alerta de bajo mínimo.",
                SelnoliaMessageType.Info,
                Window.GetWindow(this));
            return;
        }

        // The flag stays false for every other state, for example "Vencido". It becomes true only
        // after the user confirms an early withdrawal of a "Vence pronto" item.
        var retiroAnticipado = false;

        if (alerta.Estado == "Vence pronto")
        {
            // Reforzamos la política: no todo vence pronto debe retirarse antes de lo legal/comercial.
            var confirmacion = SelnoliaConfirmBox.Confirm(
                "Confirmar retiro anticipado",
                $"Este producto todavía no está vencido. ¿Desea retirarlo mediante {tipoAccion}?",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this),
                "Si",
                "No",
                true);

            if (!confirmacion)
            {
                return;
            }

            retiroAnticipado = true;
        }

        // The dialog receives the alert and the action type and exposes the filled-in Request;
        // setting Owner ties the modal to the hosting window.
        var window = new ExpiredInventoryActionWindow(alerta, tipoAccion)
        {
            Owner = Window.GetWindow(this)
        };

        // Cancelling the dialog, or getting no Request back, ends the flow with no service call.
        if (window.ShowDialog() != true || window.Request == null)
        {
            return;
        }

        // The confirmation was gathered on this page, so it is copied onto the request here so the
        // service receives it.
        window.Request.RetiroAnticipadoConfirmado = retiroAnticipado;

        // The reloads sit inside the same delegate after the switch, so they run only if the
        // service call returns without throwing.
        SafeActionService.Ejecutar(
            () =>
            {
                switch (tipoAccion)
                {
                    case "Merma":
                        _gestionVencidosService.RegistrarMerma(window.Request);
                        break;

                    case "Devolución proveedor":
                        _gestionVencidosService.RegistrarDevolucionProveedor(window.Request);
                        break;

                    case "Cuarentena":
                        _gestionVencidosService.EnviarACuarentena(window.Request);
                        break;
                }

                CargarAlertas();
                CargarHistorial();
            },
            "Inventario",
            "No fue posible aplicar la acción de inventario vencido.",
            "Revise la cantidad, el lote y vuelva a intentarlo.",
            Window.GetWindow(this));
    }

    private void BtnMerma_Click(object sender, RoutedEventArgs e)
    {
        ProcesarAccion("Merma");
    }

    private void BtnDevolverProveedor_Click(object sender, RoutedEventArgs e)
    {
        ProcesarAccion("Devolución proveedor");
    }

    private void BtnCuarentena_Click(object sender, RoutedEventArgs e)
    {
        ProcesarAccion("Cuarentena");
    }

    private void BtnHistorial_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            CargarHistorial,
            "Inventario",
            "No fue posible cargar el historial de vencidos.",
            "Intente nuevamente.",
            Window.GetWindow(this));
    }

    private ExpiredInventoryActionLogModel? ObtenerHistorialSeleccionado()
    {
        if (DgHistorial.SelectedItem is ExpiredInventoryActionLogModel log)
        {
            return log;
        }

        SelnoliaMessageBox.Show("SELNOLIA Enterprise", "Seleccione una acción del historial.", SelnoliaMessageType.Info, Window.GetWindow(this));
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order: session, selection, action type, pending state, then
    /// confirmation. Each failed check shows its own message and stops.
    /// </summary>
    private void CambiarEstadoDevolucion(string estadoNuevo)
    {
        if (SessionService.UsuarioId <= 0)
        {
            SelnoliaMessageBox.Show("Sesión requerida", "No hay una sesión de usuario activa para actualizar la devolución.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        var log = ObtenerHistorialSeleccionado();
        if (log == null)
        {
            return;
        }

        // OrdinalIgnoreCase accepts stored values that differ only in casing, unlike the exact
        // comparisons used for the alert summary.
        if (!string.Equals(log.TipoAccion, "Devolución proveedor", System.StringComparison.OrdinalIgnoreCase))
        {
            SelnoliaMessageBox.Show("Acción no válida", "Solo puede aceptar o rechazar acciones de tipo Devolución proveedor.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        if (!string.Equals(log.Estado, "Pendiente proveedor", System.StringComparison.OrdinalIgnoreCase))
        {
            SelnoliaMessageBox.Show("Devolución ya procesada", $"Esta devolución no está pendiente. Estado actual: {log.Estado}.", SelnoliaMessageType.Info, Window.GetWindow(this));
            return;
        }

        // The format "0.##" shows up to two decimals, so 3.5 prints as "3.5" and 4 prints as "4".
        var confirmacion = SelnoliaConfirmBox.Confirm(
            "Actualizar devolución",
            $"Producto: {log.Producto}\nCantidad: {log.Cantidad:0.##}\nEstado nuevo: {estadoNuevo}\n\n¿Desea continuar?",
            SelnoliaMessageType.Warning,
            Window.GetWindow(this),
            "Si",
            "No",
            true);

        if (!confirmacion)
        {
            return;
        }

        SafeActionService.Ejecutar(
            () =>
            {
                // The update is keyed by the log's AccionId; the note embeds the new state and the
                // current session user is recorded.
                _gestionVencidosService.ActualizarEstadoDevolucionProveedor(
                    log.AccionId,
                    estadoNuevo,
                    $"Actualizado desde Alertas Inventario: {estadoNuevo}",
                    SessionService.UsuarioId);

                CargarHistorial();
                SelnoliaMessageBox.Show("Devolución actualizada", $"La devolución fue marcada como: {estadoNuevo}.", SelnoliaMessageType.Success, Window.GetWindow(this));
            },
            "Inventario",
            "No fue posible actualizar la devolución a proveedor.",
            "Verifique que la acción siga pendiente y vuelva a intentarlo.",
            Window.GetWindow(this));
    }

    private void BtnAceptarDevolucion_Click(object sender, RoutedEventArgs e)
    {
        CambiarEstadoDevolucion("Aceptada proveedor");
    }

    private void BtnRechazarDevolucion_Click(object sender, RoutedEventArgs e)
    {
        CambiarEstadoDevolucion("Rechazada proveedor");
    }

    private void BtnExportarHistorial_Click(object sender, RoutedEventArgs e)
    {
        // The export reads the grid's current ItemsSource, so it writes exactly what was last
        // loaded. A null or empty source ends with an informational message.
        if (DgHistorial.ItemsSource is not System.Collections.Generic.IEnumerable<ExpiredInventoryActionLogModel> historial ||
            !historial.Any())
        {
            SelnoliaMessageBox.Show("Sin datos", "No hay historial de vencidos para exportar.", SelnoliaMessageType.Info, Window.GetWindow(this));
            return;
        }

        // The suggested file name carries the local time in yyyyMMdd_HHmm form.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar historial de vencidos",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = $"SELNOLIA_Historial_Vencidos_{System.DateTime.Now:yyyyMMdd_HHmm}.csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        SafeActionService.Ejecutar(
            () =>
            {
                var lineas = new System.Text.StringBuilder();
                // The nine header columns match the nine fields appended for each row.
                lineas.AppendLine("Fecha,Accion,Producto,Lote,Cantidad,Costo,Estado,Motivo,Usuario");

                foreach (var item in historial)
                {
                    // Every field goes through Csv, including the date and the numbers. "N2" can
                    // add culture separators, for example 1234.5 becomes "1,234.50", and the
                    // quotes keep that value in one cell.
                    lineas.AppendLine(string.Join(",",
                        Csv(item.Fecha.ToString("dd/MM/yyyy HH:mm")),
                        Csv(item.TipoAccion),
                        Csv(item.Producto),
                        Csv(item.NumeroLote),
                        Csv(item.Cantidad.ToString("0.##")),
                        Csv(item.CostoEstimado.ToString("N2")),
                        Csv(item.Estado),
                        Csv(item.Motivo),
                        Csv(item.Usuario)));
                }

                // Encoding.UTF8 keeps accented text such as "Devolución" intact, and the file is
                // overwritten if it already exists.
                System.IO.File.WriteAllText(dialog.FileName, lineas.ToString(), System.Text.Encoding.UTF8);
                SelnoliaMessageBox.Show("Historial exportado", "El historial de vencidos fue exportado correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            },
            "Inventario",
            "No fue posible exportar el historial de vencidos.",
            "Verifique permisos de escritura en la carpeta seleccionada.",
            Window.GetWindow(this));
    }

    /// <summary>
    /// A null value becomes an empty quoted field. Inner quotes are doubled, so a"b becomes "a""b",
    /// following the usual CSV quoting rule.
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        // Both reloads share one protected call, so if loading the alerts throws, the history is
        // not reloaded.
        SafeActionService.Ejecutar(
            () =>
            {
                CargarAlertas();
                CargarHistorial();
            },
            "Inventario",
            "No fue posible refrescar las alertas.",
            "Intente nuevamente.",
            Window.GetWindow(this));
    }
}
