/*
 * Lists inventory rows, lets the user pick one, and records stock receipts or absolute stock
 * adjustments; it also offers a diagnostic summary, a lot review and a lazily created quarantine
 * tab. Without remote actions, each handler wraps its work in the injected `_execute` delegate and
 * calls the inventory service directly. With remote actions, receipts and adjustments become
 * `InventoryChangeCommand`s sent through `ExecuteRemoteChangeAsync`, and a pending change must be
 * retried before another can start. `_inventarioSeleccionado` is set by grid selection and cleared
 * by `LimpiarSeleccion` after each successful change. `_remoteChangeInProgress` and the pending
 * change feed `UpdateRemoteChangeControls`, which enables or disables the inputs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Helpers;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
using SELNOLIA.Core.Inventory;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Pages
{
    public partial class InventarioPage : Page, IRemoteWorkspaceParticipant
    {
        private readonly IInventoryPageOperations _inventoryService;
        private readonly IInventoryPageDiagnostics _diagnosticService;
        private readonly Func<int> _readUserId;
        private readonly Func<FrameworkElement> _createQuarantine;
        /// <summary>
        /// Every handler passes its work here together with the label "Inventario", two localized
        /// texts and the owner window.
        /// </summary>
        private readonly Action<Action, string, string, string, Window> _execute;
        private readonly InventoryRemotePageActions? _remoteActions;
        /// <summary>
        /// True only while `ExecuteRemoteChangeAsync` runs; it blocks reentry and keeps the
        /// controls disabled meanwhile.
        /// </summary>
        private bool _remoteChangeInProgress;
        private readonly LocalizationService _localizationService = new();
        /// <summary>
        /// Receipts and adjustments act on this row; it stays null until a row is picked.
        /// </summary>
        private InventoryModel? _inventarioSeleccionado;

        /// <summary>
        /// Wires the production services, reads the user id from `SessionService`, and creates
        /// quarantine panels.
        /// </summary>
        public InventarioPage()
            : this(
                new InventoryService(),
                new InventoryDiagnosticService(),
                () => SessionService.UsuarioId,
                () => new Controls.QuarantinePanel(),
                SafeActionService.Ejecutar)
        {
        }

        /// <summary>
        /// Takes every collaborator as a parameter; a null `remoteActions` puts the page in local
        /// mode.
        /// </summary>
        internal InventarioPage(
            IInventoryPageOperations inventoryService,
            IInventoryPageDiagnostics diagnosticService,
            Func<int> readUserId,
            Func<FrameworkElement> createQuarantine,
            Action<Action, string, string, string, Window> execute,
            InventoryRemotePageActions? remoteActions = null)
        {
            _inventoryService = inventoryService ?? throw new ArgumentNullException(nameof(inventoryService));
            _diagnosticService = diagnosticService ?? throw new ArgumentNullException(nameof(diagnosticService));
            _readUserId = readUserId ?? throw new ArgumentNullException(nameof(readUserId));
            _createQuarantine = createQuarantine ?? throw new ArgumentNullException(nameof(createQuarantine));
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // Remote mode needs all four members, because later code calls them without null
            // checks.
            if (remoteActions is not null && (remoteActions.Changes is null
                || remoteActions.ReportFailure is null || remoteActions.ConfirmRetry is null
                || remoteActions.ShowMessage is null))
            {
                throw new ArgumentException("Incomplete remote inventory page actions.", nameof(remoteActions));
            }
            _remoteActions = remoteActions;
            // Must run before any named control is used below.
            InitializeComponent();
            var text = new QuarantineText();
            StockTab.Header = text.T("Inventory");
            QuarantineTab.Header = text.T("Title");
            _localizationService.ApplyTo(this);
            // Scanned input starts the same search as the button, including its remote-mode guard.
            ProductScanInput.Attach(TxtBuscar, () => BtnBuscar_Click(this, new RoutedEventArgs()));
            CargarInventario();
            // In remote mode, this sets the initial enablement from any change already pending.
            UpdateRemoteChangeControls();
        }

        private void CargarInventario(string filtro = "")
        {
            DgInventario.ItemsSource = _inventoryService.ObtenerInventario(filtro, 1, 500);
        }

        /// <summary>
        /// Builds the quarantine view only on first selection of its tab. `e.Source != sender`
        /// ignores Selected events bubbling up from nested elements, and non-null `Content` means
        /// the view already exists.
        /// </summary>
        private void Quarantine_Selected(object sender, RoutedEventArgs e)
        {
            if (e.Source != sender || QuarantineTab?.IsSelected != true || QuarantineHost == null
                || QuarantineHost.Content != null)
            {
                return;
            }
            // A null view from the factory is treated as an error instead of leaving the tab
            // empty.
            QuarantineHost.Content = _createQuarantine() ?? throw new InvalidOperationException("Inventory quarantine view unavailable.");
        }

        /// <summary>
        /// Tries invariant culture first, then current culture; for example "12.50" gives 12.50.
        /// Text that neither culture parses returns 0, which the receipt check then rejects as a
        /// non-positive quantity.
        /// </summary>
        private decimal LeerDecimal(string valor)
        {
            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var resultado))
            {
                return resultado;
            }

            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.CurrentCulture, out resultado))
            {
                return resultado;
            }

            return 0;
        }

        /// <summary>
        /// Throws when there is no active session (id 0 or below); callers invoke it inside the
        /// wrapped work or the remote try block, so the failure takes that path.
        /// </summary>
        private int ObtenerUsuarioId()
        {
            var usuarioId = _readUserId();
            if (usuarioId <= 0)
            {
                throw new InvalidOperationException("No hay una sesión de usuario activa para modificar inventario.");
            }

            return usuarioId;
        }

        /// <summary>
        /// In remote mode, searching is ignored while a change is running or still pending,
        /// matching the disabled controls.
        /// </summary>
        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            if (_remoteActions is not null && (_remoteChangeInProgress
                || _remoteActions.Changes.Pending is not null))
            {
                return;
            }
            _execute(() => CargarInventario(TxtBuscar.Text.Trim()), "Inventario",
                _localizationService.T("Ui.InventorySearchError"), _localizationService.T("Ui.CheckSearch"), Window.GetWindow(this));
        }

        /// <summary>
        /// Clears the search text, reloads everything and resets the form while leaving the grid's
        /// selected item untouched.
        /// </summary>
        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            if (_remoteActions is not null && (_remoteChangeInProgress
                || _remoteActions.Changes.Pending is not null))
            {
                return;
            }
            _execute(() =>
            {
                TxtBuscar.Text = "";
                CargarInventario();
                LimpiarSeleccion(limpiarTabla: false);
            }, "Inventario", _localizationService.T("Ui.InventoryRefreshError"), _localizationService.T("Ui.RetrySoon"), Window.GetWindow(this));
        }

        /// <summary>
        /// A null selection, such as after the item source is replaced, returns early, so the
        /// previously chosen row stays in `_inventarioSeleccionado`.
        /// </summary>
        private void DgInventario_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgInventario.SelectedItem is not InventoryModel item)
            {
                return;
            }

            _inventarioSeleccionado = item;
            // Drops the text key that `LimpiarSeleccion` sets, before a composed description is
            // written.
            UiText.SetKey(TxtProductoSeleccionado, "");
            TxtProductoSeleccionado.Text = _localizationService.Format(
                "Ui.InventorySelected",
                item.CodigoProducto,
                item.NombreProducto,
                item.Existencia,
                item.LotesDisponibles,
                item.DisponibleParaVenta);

            // Pre-fills the adjustment box with the current stock; "0.##" turns 12.5 into "12.5"
            // and 10 into "10", which `LeerDecimal` reads back invariantly.
            TxtNuevaExistencia.Text = item.Existencia.ToString("0.##", CultureInfo.InvariantCulture);
            TxtEntradaCantidad.Focus();
        }

        /// <summary>
        /// `async void` event handler; in remote mode the whole receipt goes through
        /// `ExecuteRemoteChangeAsync`.
        /// </summary>
        private async void BtnEntradaRapida_Click(object sender, RoutedEventArgs e)
        {
            if (_remoteActions is not null)
            {
                await ExecuteRemoteChangeAsync("Receipt");
                return;
            }
            _execute(() =>
            {
            if (_inventarioSeleccionado == null)
            {
                SelnoliaMessageBox.Show(_localizationService.T("Ui.SelectInventory"), _localizationService.T("Ui.SelectInventoryItem"), SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            // Cost is parsed but not range-checked; only the quantity must be greater than zero.
            var cantidad = LeerDecimal(TxtEntradaCantidad.Text);
            var costo = LeerDecimal(TxtCostoUnitario.Text);
            var referencia = TxtReferencia.Text.Trim();
            var numeroLote = TxtNumeroLote.Text.Trim();
            var fechaVencimiento = DpFechaVencimiento.SelectedDate;

            if (cantidad <= 0)
            {
                SelnoliaMessageBox.Show(_localizationService.T("Ui.InvalidQuantity"), _localizationService.T("Ui.PositiveReceiptQuantity"), SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

                _inventoryService.RegistrarEntradaRapida(
                    _inventarioSeleccionado.InventarioId,
                    cantidad,
                    costo,
                    referencia,
                    ObtenerUsuarioId(),
                    numeroLote,
                    fechaVencimiento);

                // The fields are cleared only after the service call returns, so a failure leaves
                // the typed values in place.
                SelnoliaMessageBox.Show(_localizationService.T("Ui.StockReceived"), _localizationService.T("Ui.InventoryUpdatedMessage"), SelnoliaMessageType.Success, Window.GetWindow(this));

                TxtEntradaCantidad.Text = "";
                TxtCostoUnitario.Text = "0.00";
                TxtNumeroLote.Text = "";
                DpFechaVencimiento.SelectedDate = null;
                TxtReferencia.Text = "";

                // Reloads with the current search text so the list keeps its filter.
                CargarInventario(TxtBuscar.Text.Trim());
                LimpiarSeleccion(limpiarTabla: false);
            }, "Inventario", _localizationService.T("Ui.InventoryReceiveError"), _localizationService.T("Ui.CheckReceipt"), Window.GetWindow(this));
        }

        /// <summary>
        /// Unlike the change handlers, this runs even while a remote change is pending; the summary
        /// is scoped by the search text.
        /// </summary>
        private void BtnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            _execute(() =>
            {
                var resultado = _diagnosticService.GenerarResumen(TxtBuscar.Text.Trim());

                SelnoliaMessageBox.Show(_localizationService.T("Ui.InventoryDiagnostic"),
                    resultado,
                    SelnoliaMessageType.Info,
                    Window.GetWindow(this));
            }, "Inventario", _localizationService.T("Ui.DiagnosticError"), _localizationService.T("Ui.CheckSqlConnection"), Window.GetWindow(this));
        }

        /// <summary>
        /// Reports how many lots need review. A count of 0 shows a success message; any other count
        /// shows an info message that includes the number. The list is then reloaded.
        /// </summary>
        private void BtnRepararLotes_Click(object sender, RoutedEventArgs e)
        {
            if (_remoteActions is not null && (_remoteChangeInProgress
                || _remoteActions.Changes.Pending is not null))
            {
                return;
            }
            _execute(() =>
            {
                var revisados = _diagnosticService.RevisarLotesPendientes(ObtenerUsuarioId());

                SelnoliaMessageBox.Show(_localizationService.T("Ui.LotReview"),
                    revisados == 0
                        ? _localizationService.T("Ui.LotsNoDifferences")
                        : _localizationService.Format("Ui.LotsNeedReview", revisados),
                    revisados == 0 ? SelnoliaMessageType.Success : SelnoliaMessageType.Info,
                    Window.GetWindow(this));

                CargarInventario(TxtBuscar.Text.Trim());
                LimpiarSeleccion(limpiarTabla: false);
            }, "Inventario", _localizationService.T("Ui.LotReviewError"), _localizationService.T("Ui.CheckInventoryPermissions"), Window.GetWindow(this));
        }

        /// <summary>
        /// Sets the stock to an absolute value rather than adding to it.
        /// </summary>
        private async void BtnAjustarExistencia_Click(object sender, RoutedEventArgs e)
        {
            if (_remoteActions is not null)
            {
                await ExecuteRemoteChangeAsync("Adjust");
                return;
            }
            _execute(() =>
            {
            if (_inventarioSeleccionado == null)
            {
                SelnoliaMessageBox.Show(_localizationService.T("Ui.SelectInventory"), _localizationService.T("Ui.SelectInventoryItem"), SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

                var nuevaExistencia = LeerDecimal(TxtNuevaExistencia.Text);
                // A blank reference falls back to a fixed default text.
                var referencia = string.IsNullOrWhiteSpace(TxtReferencia.Text) ? "Ajuste manual desde Inventario" : TxtReferencia.Text.Trim();

            // Zero is accepted; only negative stock is rejected.
            if (nuevaExistencia < 0)
            {
                SelnoliaMessageBox.Show(_localizationService.T("Ui.InvalidStock"), _localizationService.T("Ui.NonnegativeStock"), SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

                _inventoryService.AjustarExistencia(
                    _inventarioSeleccionado.InventarioId,
                    nuevaExistencia,
                    referencia,
                    ObtenerUsuarioId());

                SelnoliaMessageBox.Show(_localizationService.T("Ui.StockAdjusted"), _localizationService.T("Ui.StockAdjustedMessage"), SelnoliaMessageType.Success, Window.GetWindow(this));
                CargarInventario(TxtBuscar.Text.Trim());
                LimpiarSeleccion(limpiarTabla: false);
            }, "Inventario", _localizationService.T("Ui.StockAdjustError"), _localizationService.T("Ui.CheckStockAdjustment"), Window.GetWindow(this));
        }

        /// <summary>
        /// Runs one remote receipt or adjustment. `kind` is "Receipt" or "Adjust". Errors,
        /// including validation failures thrown here, reach `ReportFailure` unless the change
        /// channel is suspended.
        /// </summary>
        internal async Task ExecuteRemoteChangeAsync(string kind)
        {
            var actions = _remoteActions
                ?? throw new InvalidOperationException("Remote inventory actions unavailable.");
            if (_remoteChangeInProgress) return;
            // The flag is set and the controls are disabled before the first await, so repeated
            // clicks return at the check above.
            _remoteChangeInProgress = true;
            UpdateRemoteChangeControls();
            try
            {
                // Called only to fail early when no session is active; the id itself is not sent.
                ObtenerUsuarioId();
                InventoryChangeCommand command;
                var pending = actions.Changes.Pending;
                if (pending is not null)
                {
                    // A pending change of the other kind blocks this one. A pending change of the
                    // same kind is resent only after the user confirms; declining returns, and
                    // `finally` still restores the controls.
                    if (pending.Kind != kind)
                        throw new InvalidOperationException("Debe confirmar el movimiento pendiente antes de crear otro.");
                    if (!actions.ConfirmRetry()) return;
                    await actions.Changes.RetryPendingAsync(CancellationToken.None);
                }
                else
                {
                    if (_inventarioSeleccionado is null)
                        throw new InvalidOperationException(_localizationService.T("Ui.SelectInventoryItem"));
                    var reference = TxtReferencia.Text.Trim();
                    if (string.IsNullOrWhiteSpace(reference))
                        reference = kind == "Receipt"
                            ? "Entrada rápida de inventario" : "Ajuste manual desde Inventario";
                    // Each new command gets a fresh Guid. For "Receipt", the amount is the entry
                    // quantity and the cost, lot (null when blank) and expiry date (date part
                    // only) are filled in. For "Adjust", the amount is the new stock and those
                    // three are null.
                    command = new InventoryChangeCommand(kind, Guid.NewGuid(),
                        _inventarioSeleccionado.InventarioId,
                        LeerDecimal(kind == "Receipt"
                            ? TxtEntradaCantidad.Text : TxtNuevaExistencia.Text),
                        reference,
                        kind == "Receipt"
                            ? LeerDecimal(TxtCostoUnitario.Text) : null,
                        kind == "Receipt" &&
                            !string.IsNullOrWhiteSpace(TxtNumeroLote.Text)
                            ? TxtNumeroLote.Text.Trim() : null,
                        kind == "Receipt"
                            ? DpFechaVencimiento.SelectedDate?.Date : null);
                    await actions.Changes.ExecuteNewAsync(command, CancellationToken.None);
                }
                // The message pair is chosen by kind, and the owner window is passed as in the
                // local path.
                actions.ShowMessage(
                    _localizationService.T(kind == "Receipt"
                        ? "Ui.StockReceived" : "Ui.StockAdjusted"),
                    _localizationService.T(kind == "Receipt"
                        ? "Ui.InventoryUpdatedMessage" : "Ui.StockAdjustedMessage"),
                    SelnoliaMessageType.Success, Window.GetWindow(this));
                // Receipt fields are cleared here as well; `LimpiarSeleccion` then resets the
                // whole form.
                if (kind == "Receipt")
                {
                    TxtEntradaCantidad.Text = ""; TxtCostoUnitario.Text = "0.00";
                    TxtNumeroLote.Text = ""; DpFechaVencimiento.SelectedDate = null;
                    TxtReferencia.Text = "";
                }
                CargarInventario(TxtBuscar.Text.Trim());
                LimpiarSeleccion(limpiarTabla: false);
            }
            catch (Exception ex)
            {
                // While suspended, failures are not reported; `finally` still clears the flag.
                if (!actions.Changes.IsSuspended) actions.ReportFailure(ex);
            }
            finally
            {
                _remoteChangeInProgress = false;
                UpdateRemoteChangeControls();
            }
        }

        /// <summary>
        /// Does nothing in local mode. In remote mode, the inputs, grid and search stay enabled
        /// only when connected, idle and with nothing pending. Each action button also stays
        /// enabled when a pending change matches its kind, so the user can retry it. For example,
        /// with a pending "Adjust", only the adjust button stays enabled. When suspended,
        /// everything is disabled.
        /// </summary>
        private void UpdateRemoteChangeControls()
        {
            if (_remoteActions is null) return;
            var pending = _remoteActions.Changes.Pending;
            bool connected = !_remoteActions.Changes.IsSuspended;
            bool idle = connected && !_remoteChangeInProgress && pending is null;
            foreach (var control in new Control[] { TxtEntradaCantidad, TxtCostoUnitario,
                TxtNumeroLote, DpFechaVencimiento, TxtReferencia, TxtNuevaExistencia,
                DgInventario, TxtBuscar, BtnBuscar, BtnRefrescar })
                control.IsEnabled = idle;
            BtnEntradaRapida.IsEnabled = connected && !_remoteChangeInProgress
                && (pending is null || pending.Kind == "Receipt");
            BtnAjustarExistencia.IsEnabled = connected && !_remoteChangeInProgress
                && (pending is null || pending.Kind == "Adjust");
        }

        /// <summary>
        /// `finally` refreshes the controls even when suspension throws.
        /// </summary>
        async Task IRemoteWorkspaceParticipant.SuspendAsync(CancellationToken cancellation)
        {
            if (_remoteActions is null)
                throw new InvalidOperationException("Local inventory is not a remote workspace participant.");
            try { await _remoteActions.Changes.SuspendAsync(cancellation); }
            finally { UpdateRemoteChangeControls(); }
        }

        /// <summary>
        /// Controls are refreshed only after a successful rebind to the new session.
        /// </summary>
        async Task IRemoteWorkspaceParticipant.RebindAsync(StationDesktopSession session,
            CancellationToken cancellation)
        {
            if (_remoteActions is null)
                throw new InvalidOperationException("Local inventory is not a remote workspace participant.");
            await _remoteActions.Changes.RebindAsync(session, cancellation);
            UpdateRemoteChangeControls();
        }

        /// <summary>
        /// Resets the selection and every input field; callers that have just reloaded pass
        /// `limpiarTabla: false` and leave the grid selection untouched.
        /// </summary>
        private void LimpiarSeleccion(bool limpiarTabla = true)
        {
            _inventarioSeleccionado = null;
            UiText.SetKey(TxtProductoSeleccionado, "Ui.InventorySelect");
            TxtProductoSeleccionado.Text = _localizationService.T("Ui.InventorySelect");
            TxtEntradaCantidad.Text = "";
            TxtCostoUnitario.Text = "0.00";
            TxtNuevaExistencia.Text = "";
            TxtNumeroLote.Text = "";
            DpFechaVencimiento.SelectedDate = null;
            TxtReferencia.Text = "";

            if (limpiarTabla)
            {
                DgInventario.SelectedItem = null;
            }
        }
    }
}
