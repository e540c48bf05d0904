/*
 * Lists return requests and lets the user comment on, cancel, confirm, exchange or compensate
 * them. In cash mode the window shows requests pending at the cash desk, with confirm and
 * exchange. A correction toggle switches it to confirmed returns that can be compensated in full.
 * Outside cash mode it shows the general history, with comment, cancel and legacy history.
 * Confirmation, compensation and exchange are delegated to callbacks from the opener, and the
 * window throws when one is missing. Every action goes through Run, which turns expected
 * exceptions into warnings and passes the rest to SafeActionService.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ReturnCasesWindow : Window
    {
        private readonly bool _cashMode;
        /// <summary>
        /// Called with the request id and the evidence text, and returns the resolution whose
        /// values appear in the success message and receipt.
        /// </summary>
        private readonly Func<Guid, string, ReturnResolution>? _confirm;
        private readonly ReturnWorkflowService _service;
        public Action? OpenLegacyHistory { get; set; }
        /// <summary>
        /// Receives the request id, the correction reason and the recovery evidence, in that order.
        /// </summary>
        public Func<Guid, string, string, ReturnCompensation>? Compensate { get; set; }
        public Action<Guid, Window>? OpenExchange { get; set; }
        public ReturnCasesWindow(bool cashMode = false, Func<Guid, string, ReturnResolution>? confirm = null,
            ReturnWorkflowService? service = null)
        {
            InitializeComponent();
            _cashMode = cashMode;
            _confirm = confirm;
            // A caller can pass its own service; otherwise a new one is created.
            _service = service ?? new ReturnWorkflowService();
            // Shrinks the designed size to fit the work area with 40 pixels to spare. For example,
            // a width of 1400 on a 1366-wide work area becomes 1326.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width - 40);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);
            // Cash mode limits the evidence text to 200 characters and shows confirm, exchange and
            // the correction toggle. It also hides comment, cancel and legacy history.
            if (cashMode)
            {
                Heading.Text = "Devoluciones pendientes de Caja"; EntryLabel.Text = "Constancia del reembolso / ajuste (obligatoria)";
                Entry.MaxLength = 200; Confirm.Visibility = Visibility.Visible; AddComment.Visibility = Visibility.Collapsed;
                CancelRequest.Visibility = Visibility.Collapsed; Legacy.Visibility = Visibility.Collapsed; CorrectionMode.Visibility = Visibility.Visible;
                Exchange.Visibility = Visibility.Visible;
            }
            // The first load waits for Loaded and goes through Run, so a failing query appears as
            // a message instead of an unhandled exception.
            Loaded += (_, _) => Run(Refresh);
        }
        private void Refresh() {
            bool correction = _cashMode && CorrectionMode.IsChecked == true;
            // Passes true only in plain cash mode. Correction mode passes false and then keeps
            // only rows whose status is "Confirmada".
            var rows = _service.History(_cashMode && !correction);
            Cases.ItemsSource = correction ? rows.Where(x => x.Status == "Confirmada").ToList() : rows;
            // Selecting the first row raises Cases_SelectionChanged, which loads that row's
            // details and comments.
            if (Cases.Items.Count > 0) Cases.SelectedIndex = 0;
        }
        private void CorrectionMode_Changed(object sender, RoutedEventArgs e) {
            bool correction = CorrectionMode.IsChecked == true;
            Heading.Text = correction ? "Compensar devolución completa" : "Devoluciones pendientes de Caja";
            EntryLabel.Text = correction ? "Motivo de la corrección (obligatorio)" : "Constancia del reembolso / ajuste (obligatoria)";
            // A correction reason may hold up to 1000 characters, while refund evidence is capped
            // at 200.
            Entry.MaxLength = correction ? 1000 : 200;
            RecoveryEvidencePanel.Visibility = correction ? Visibility.Visible : Visibility.Collapsed;
            Confirm.Content = correction ? "Compensar completa en Caja" : "Confirmar en Caja";
            Exchange.Visibility = _cashMode && !correction ? Visibility.Visible : Visibility.Collapsed;
            // Clears both inputs so text typed for one mode is not submitted in the other, then
            // reloads the list because the mode changes which rows are shown.
            Entry.Clear(); RecoveryEvidence.Clear(); Run(Refresh);
        }
        /// <summary>
        /// Throws InvalidOperationException when nothing is selected, which Run shows as a warning.
        /// </summary>
        private ReturnCaseSummary Selected() => Cases.SelectedItem as ReturnCaseSummary
            ?? throw new InvalidOperationException("Seleccione una solicitud.");
        private void Cases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection is null when the list is emptied or reloaded without rows, so both
            // panes are cleared.
            if (Cases.SelectedItem is not ReturnCaseSummary row) { Comments.Clear(); Detail.Text = ""; return; }
            Run(() =>
            {
                Detail.Text = $"Factura #{row.SaleId} | {row.Code}";
                // Shows the details, a blank line, and then each comment as its UTC timestamp and
                // author followed by its text.
                Comments.Text = _service.Details(row.RequestId) + "\n\n" +
                    string.Join("\n", _service.Comments(row.RequestId).Select(c => $"{c.CreatedUtc:dd/MM/yyyy HH:mm} UTC | {c.Author}\n{c.Text}\n"));
            });
        }
        /// <summary>
        /// Passes false and reloads only the comments by calling the selection handler again. The
        /// handler reads Cases.SelectedItem and ignores the null event args.
        /// </summary>
        private void Comment_Click(object sender, RoutedEventArgs e) => Run(() => { _service.Comment(Selected().RequestId, Entry.Text, false); Entry.Clear(); Cases_SelectionChanged(this, null!); });
        /// <summary>
        /// Passes true instead of false and then refreshes the whole list rather than only the
        /// comments.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Run(() => { _service.Comment(Selected().RequestId, Entry.Text, true); Entry.Clear(); Refresh(); });
        private void Refresh_Click(object sender, RoutedEventArgs e) => Run(Refresh);
        /// <summary>
        /// Closes this window first and then invokes the legacy history callback, if one is set.
        /// </summary>
        private void Legacy_Click(object sender, RoutedEventArgs e) { Close(); OpenLegacyHistory?.Invoke(); }
        private void PrintCompensation_Click(object sender, RoutedEventArgs e) => Run(() =>
            new ReceiptPrintService().ImprimirCompensacion88Mm(Selected().RequestId, this));
        private void Exchange_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            var row = Selected();
            // Exchange is allowed only in cash mode, and only for rows whose status exactly
            // matches "Pendiente de caja".
            if (!_cashMode || row.Status != "Pendiente de caja")
                throw new InvalidOperationException("Seleccione una devolucion pendiente desde Caja.");
            (OpenExchange ?? throw new InvalidOperationException("Abra esta operacion desde Caja.")).Invoke(row.RequestId, this);
            Refresh();
        });
        private void Confirm_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            var row = Selected();
            // In correction mode the handler requires both the reason and the recovery evidence
            // and asks for confirmation before calling Compensate.
            if (CorrectionMode.IsChecked == true)
            {
                if (string.IsNullOrWhiteSpace(Entry.Text) || string.IsNullOrWhiteSpace(RecoveryEvidence.Text))
                    throw new InvalidOperationException("Indique el motivo y la constancia de la correccion.");
                if (!SelnoliaConfirmBox.Confirm("Compensar devolucion completa",
                    $"Factura #{row.SaleId}. Se corregira la devolucion COMPLETA por {row.Total:N2}. Confirme que la mercancia sale de la empresa y que se recupero el reembolso correspondiente; la deuda reducida se restablecera. El historial original se conserva.",
                    SelnoliaMessageType.Warning, this, "Si", "No", true)) return;
                // Disabling the button blocks a second click during the call, and the finally
                // block re-enables it even if the callback throws.
                Confirm.IsEnabled = false;
                try
                {
                    var result = (Compensate ?? throw new InvalidOperationException("Abra esta operacion desde Caja.")).Invoke(row.RequestId, Entry.Text, RecoveryEvidence.Text);
                    // Clears the inputs and reloads the list before showing the compensation
                    // result.
                    Entry.Clear(); RecoveryEvidence.Clear(); Refresh();
                    SelnoliaMessageBox.Show("Compensacion registrada", $"Comprobante {result.CompensationId}\nDeuda restablecida: {result.DebtRestored:N2}\nReembolso recuperado: {result.CashRecovered:N2}", SelnoliaMessageType.Success, this);
                    if (SelnoliaConfirmBox.Confirm("Comprobante", "Imprimir correccion de devolucion 88 mm?",
                        SelnoliaMessageType.Info, this, "Si", "No", true))
                        new ReceiptPrintService().ImprimirCompensacion88Mm(row.RequestId, this);
                }
                finally { Confirm.IsEnabled = true; }
                // Returning here keeps the normal confirmation path below from also running.
                return;
            }
            // The normal path needs only the resolution evidence, then asks for confirmation and
            // calls the confirm callback.
            if (string.IsNullOrWhiteSpace(Entry.Text))
                throw new InvalidOperationException("Indique la constancia de la resolucion. Para tarjeta, confirme primero la operacion del proveedor de pagos.");
            if (!SelnoliaConfirmBox.Confirm("Confirmar devolucion", $"Factura #{row.SaleId}. Total {row.Total:N2}. Confirme solo despues de revisar la mercancia y la resolucion del pago.", SelnoliaMessageType.Warning, this, "Si", "No", true)) return;
            Confirm.IsEnabled = false;
            try
            {
                // A missing callback throws inside the try block, so the button is still
                // re-enabled and Run shows the message.
                var result = (_confirm ?? throw new InvalidOperationException("Abra esta ventana desde Caja.")).Invoke(row.RequestId, Entry.Text);
                Entry.Clear(); Refresh();
                SelnoliaMessageBox.Show("Devolucion confirmada", $"Comprobante #{result.ReturnId}\nAjuste de deuda: {result.DebtReduction:N2}\nReembolso: {result.Refund:N2}",
                    SelnoliaMessageType.Success, this);
                if (SelnoliaConfirmBox.Confirm("Comprobante", "¿Imprimir comprobante de devolución?",
                    SelnoliaMessageType.Info, this, "Si", "No", true))
                    new ReceiptPrintService().ImprimirDevolucion88Mm(result.ReturnId, this);
            }
            finally {
                Confirm.IsEnabled = true; }
        });
        /// <summary>
        /// Argument, invalid-operation and unauthorized-access errors show their own message as a
        /// warning. Any other exception is wrapped with a generic message and thrown inside
        /// SafeActionService, keeping the original as the inner exception.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            { SelnoliaMessageBox.Show("Devoluciones", ex.Message, SelnoliaMessageType.Warning, this); }
            catch (Exception ex) { SafeActionService.Ejecutar(() => throw new InvalidOperationException("Fallo en el historial o resolucion de devoluciones.", ex), "Devoluciones", "No fue posible completar la operacion.", "Consulte el historial antes de reintentar.", this); }
        }
    }
}
