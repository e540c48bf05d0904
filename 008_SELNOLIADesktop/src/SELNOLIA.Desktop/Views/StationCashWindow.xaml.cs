/*
 * Drives a cash register through opening, movements, closing and report printing against the
 * server, using a StationCashJournal to hold any request that still needs recovery. Every load and
 * button action goes through RunAsync. It allows one operation at a time, cancels it after 40
 * seconds and shows expected failures in OperationState. Afterwards it rereads the journal and
 * recomputes which controls are enabled. While a journal entry exists, the command panel stays
 * disabled until the entry is resumed or acknowledged. CaptureDraft and the constructor's draft
 * parameter carry the typed values and the last snapshot into a new window for the same workspace
 * scope.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using SELNOLIA.Core.Accounting;
using SELNOLIA.Desktop.Services;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Views;

/// <summary>Opens, records movements for and closes a cash register and prints its committed report.</summary>
public partial class StationCashWindow : Window
{
    private readonly StationBusinessClient client;
    private readonly StationCashJournal journal;
    private readonly StationCashWorkflow workflow;
    private readonly StationWorkspaceScope workspaceScope;
    /// <summary>
    /// Last known register snapshot; its State strings "Abierta" and "Cerrada" decide which actions
    /// are offered.
    /// </summary>
    private CashRegisterSnapshot? cash;
    /// <summary>
    /// Journal entry for an unfinished or unreviewed request; while non-null, the command panel and
    /// refresh are disabled.
    /// </summary>
    private StationCashReceipt? receipt;
    /// <summary>
    /// Non-null while RunAsync is running; it serves as the busy flag and is cancelled when the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool closed;
    /// <summary>
    /// False after the journal could not be read, which keeps the window from ever counting as
    /// idle.
    /// </summary>
    private bool journalAvailable;
    /// <summary>
    /// Completed when the current RunAsync ends; exposed through PendingOperation.
    /// </summary>
    private TaskCompletionSource? operationFinished;

    public StationCashWindow(StationBusinessClient client, StationCashDraft? draft = null)
    {
        this.client = client;
        workspaceScope = StationWorkspaceScope.Capture(client);
        // The check runs before InitializeComponent, so the journal is always bound to a concrete
        // server, station and identity.
        if (client.Identity is null || client.ServerId is not { } serverId || client.StationId is not { } stationId)
            throw new UnauthorizedAccessException("Inicie sesion desde una estacion autorizada.");
        journal = new(serverId, stationId, client.Identity);
        workflow = new(client, journal);
        InitializeComponent();
        OpeningAmount.Text = 0M.ToString("F2", CultureInfo.CurrentCulture);
        if (draft is not null)
        {
            // The draft is checked against the current scope before any of its values are copied
            // into the fields.
            draft.Scope.RequireMatch(StationWorkspaceScope.Capture(client));
            OpeningAmount.Text = draft.Opening; MovementAmount.Text = draft.Amount;
            MovementReason.Text = draft.Reason; CountedAmount.Text = draft.Counted;
            EntryOption.IsChecked = draft.Entry; ExitOption.IsChecked = !draft.Entry; cash = draft.LastCash;
        }
        DialogViewportService.FitToWorkArea(this);
        AccountScope.Text = $"Usuario #{client.Identity.UserId} | Empresa #{client.Identity.CompanyId} | Sucursal #{client.Identity.BranchId}";
        // Loading goes through RunAsync like the buttons, so it shares the busy flag, timeout and
        // error display.
        Loaded += async (_, _) => await RunAsync(LoadAsync);
        // Later completions check the closed flag and skip UI updates; cancelling stops the
        // running call.
        Closed += (_, _) => { closed = true; operation?.Cancel(); };
    }

    public StationCashDraft CaptureDraft() => new(workspaceScope, OpeningAmount.Text, MovementAmount.Text,
        MovementReason.Text, CountedAmount.Text, EntryOption.IsChecked == true, cash);
    public Task PendingOperation => operationFinished?.Task ?? Task.CompletedTask;

    /// <summary>
    /// A stored journal entry takes precedence over the server: its result becomes the shown cash
    /// and no read is sent.
    /// </summary>
    private Task LoadAsync(CancellationToken cancellation)
    {
        receipt = journal.Read();
        journalAvailable = true;
        if (receipt is not null)
        {
            cash = receipt.Result;
            return Task.CompletedTask;
        }
        return ReadCashAsync(cancellation);
    }

    private async Task ReadCashAsync(CancellationToken cancellation)
    {
        var loaded = await client.ExecuteCashAsync(new CashRegisterCommand("Read", Guid.Empty,
            null, null, null, null, null, null, null), cancellation);
        // When the read returns null, an already shown closed register is kept so it can still be
        // printed, but an open one is dropped.
        cash = loaded ?? (cash?.State == "Cerrada" ? cash : null);
        OperationState.Text = loaded is null ? "No hay una caja abierta para esta cuenta." : "Consulta actualizada.";
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Clicks during a running operation or after close are ignored, not queued.
        if (operation is not null || closed) return;
        // The timeout covers the whole action, including time spent in confirmation dialogs.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        operation = cancellation;
        UpdateControls();
        // Asynchronous continuations keep awaiters of PendingOperation from running inline inside
        // this finally block.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        operationFinished = finished;
        try { await action(cancellation.Token); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                   or InvalidOperationException or SocketException
                                   or System.Security.Authentication.AuthenticationException
                                   or System.Security.Cryptography.CryptographicException
                                   or OperationCanceledException or System.Text.Json.JsonException)
        {
            // Only ArgumentException text is shown verbatim, since it carries the validation and
            // state messages raised here; the other listed exceptions get a generic recovery hint.
            if (!closed)
                OperationState.Text = ex is ArgumentException ? ex.Message
                    : "No se pudo confirmar la operacion. Conserve la solicitud y vuelva a iniciar sesion si se perdio la conexion.";
        }
        finally
        {
            operation = null;
            if (!closed)
            {
                // The journal is reread after every outcome, success or failure, so the recovery
                // panel reflects what the workflow recorded.
                try { receipt = journal.Read(); journalAvailable = true; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.Security.Cryptography.CryptographicException
                                           or ArgumentException or System.Text.Json.JsonException)
                {
                    journalAvailable = false;
                    OperationState.Text = "No se puede leer el registro de recuperacion. No se enviaran nuevas operaciones; solicite revision administrativa.";
                }
                UpdateControls();
            }
            finished.TrySetResult();
            operationFinished = null;
        }
    }

    private void UpdateControls()
    {
        // Idle also requires the client's identity to equal the journal's, so a changed session
        // cannot send under the old journal.
        var idle = operation is null && journalAvailable && client.Identity == journal.Identity;
        var isOpen = cash?.State == "Abierta";
        CommandsPanel.IsEnabled = idle && receipt is null; OpenButton.IsEnabled = !isOpen;
        MoveButton.IsEnabled = CloseCashButton.IsEnabled = isOpen;
        RefreshButton.IsEnabled = idle && receipt is null;
        // Printing requires a closed register and no pending request.
        PrintButton.IsEnabled = idle && cash?.State == "Cerrada" && receipt?.State != "Pending";
        RecoveryPanel.Visibility = receipt is null ? Visibility.Collapsed : Visibility.Visible;
        ResumeButton.IsEnabled = idle && receipt?.State == "Pending";
        AcknowledgeButton.IsEnabled = idle && receipt?.State == "Confirmed";
        // The amount shown is the first non-null of opening float, movement amount and counted
        // cash, the field each command kind fills.
        if (receipt is not null)
            RecoverySummary.Text =
              $"{receipt.Command.Kind switch { "Open" => "Apertura", "Move" => "Movimiento", "Close" => "Cierre", _ => "Caja" }} | " +
              $"Solicitud {receipt.Command.RequestId}\nImporte: {Money(receipt.Command.OpeningFloat ?? receipt.Command.Amount ?? receipt.Command.CountedCash)}" +
              $"{(receipt.Command.Concept is null ? "" : " | " + receipt.Command.Concept)}\n" +
              (receipt.State == "Confirmed" ? "Confirmada por el servidor. Revise el resultado antes de continuar."
                  : "Sin confirmacion definitiva. Recupere esta misma solicitud antes de otra operacion.");
        // Closing figures appear only once the register state is "Cerrada".
        CashSummary.Text = cash is null ? "Sin caja consultada." :
            $"Caja #{cash.CashId} | {cash.State}\n" +
            $"Fondo inicial: {Money(cash.OpeningFloat)} | Efectivo esperado: {Money(cash.ExpectedCash)}" +
            (cash.State == "Cerrada"
                ? $"\nContado: {Money(cash.CountedCash)} | Diferencia: {Money(cash.Difference)}" +
                  $"\nFondo que permanece: {Money(cash.RetainedFloat)} | Efectivo a entregar: {Money(cash.ToDeliver)}" +
                  $"\nFondo sin completar: {Money(cash.FloatShortage)}"
                : "");
    }

    private static string Money(decimal? value)
        => value?.ToString("N2", CultureInfo.CurrentCulture) ?? "-";

    /// <summary>
    /// Accepts only ASCII digits and the culture's decimal separator, so signs, spaces and
    /// thousands separators fail. With "," as separator, "12,50" gives 12.50, "1.234,5" fails on
    /// '.', and "1,005" fails the two-decimal rounding check.
    /// </summary>
    private static decimal ParseMoney(string text)
    {
        var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        var normalized = text.Trim();
        if (normalized.Length == 0 || normalized.Any(c => !char.IsAsciiDigit(c) && !separator.Contains(c))
            || !decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var amount)
            || amount < 0 || amount > 9999999999999999.99M || decimal.Round(amount, 2) != amount)
            throw new ArgumentException("Escriba un importe valido, sin separadores de miles y con hasta dos decimales.");
        return amount;
    }

    private async Task SendAsync(CashRegisterCommand command, CancellationToken cancellation)
    {
        // The workflow's result replaces the shown snapshot.
        cash = await workflow.ExecuteNewAsync(command, cancellation);
        OperationState.Text = "Operacion confirmada por el servidor.";
    }

    /// <summary>
    /// Each new command gets a fresh Guid as its request id; declining the confirmation returns
    /// without sending anything.
    /// </summary>
    private async void Open_Click(object sender, RoutedEventArgs e) => await RunAsync(async cancellation =>
    {
        var amount = ParseMoney(OpeningAmount.Text);
        if (!SelnoliaConfirmBox.Confirm("Apertura de caja", $"Fondo inicial: {Money(amount)}\nAbrir esta caja?",
            SelnoliaMessageType.Info, this, "Si", "No", true)) return;
        await SendAsync(new("Open", Guid.NewGuid(), null, amount, null, null, null, null,
            null), cancellation);
    });

    private async void Move_Click(object sender, RoutedEventArgs e) => await RunAsync(async cancellation =>
    {
        // A thrown ArgumentException here ends up as the status message through RunAsync.
        if (cash?.State != "Abierta") throw new ArgumentException("Consulte una caja abierta.");
        var kind = EntryOption.IsChecked == true ? "Entrada" : "Salida";
        var command = new CashRegisterCommand("Move", Guid.NewGuid(), cash.CashId, null, null, kind,
            ParseMoney(MovementAmount.Text), MovementReason.Text.Trim(), null);
        // Validate is called before the confirmation dialog, so the dialog shows an already
        // checked command.
        command.Validate();
        if (!SelnoliaConfirmBox.Confirm("Movimiento de caja", $"{kind}: {Money(command.Amount)}\n{command.Concept}\nRegistrar movimiento?",
            SelnoliaMessageType.Info, this, "Si", "No", true)) return;
        await SendAsync(command, cancellation);
    });

    private async void CloseCash_Click(object sender, RoutedEventArgs e) => await RunAsync(async cancellation =>
    {
        if (cash?.State != "Abierta") throw new ArgumentException("Consulte una caja abierta.");
        var amount = ParseMoney(CountedAmount.Text);
        if (!SelnoliaConfirmBox.Confirm("Cierre de caja", $"Efectivo contado, incluido el fondo: {Money(amount)}\nCerrar esta caja?",
            SelnoliaMessageType.Warning, this, "Si", "No", true)) return;
        // Closing sends the counted cash for the current register id; the confirmation text
        // reminds that the opening float is included.
        await SendAsync(new("Close", Guid.NewGuid(), cash.CashId, null, amount, null, null,
            null, null), cancellation);
    });

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadAsync);

    private async void Print_Click(object sender, RoutedEventArgs e) => await RunAsync(async cancellation =>
    {
        if (cash?.State != "Cerrada") throw new ArgumentException("Seleccione un cierre confirmado.");
        // Report, like Read, uses Guid.Empty as its request id.
        var report = await client.ExecuteCashAsync(new CashRegisterCommand("Report", Guid.Empty, cash.CashId, null, null, null,
            null, null, null), cancellation) ?? throw new InvalidDataException("Falta el comprobante del cierre.");
        // Skips printing if the window was closed while the report was being fetched.
        if (!closed) StationCashReceiptService.Print(report);
    });

    private async void Resume_Click(object sender, RoutedEventArgs e) => await RunAsync(async cancellation =>
    {
        // Resumes the journal's pending request through the workflow instead of creating a new
        // one.
        cash = await workflow.ResumeAsync(cancellation);
        OperationState.Text = "Solicitud recuperada y confirmada por el servidor.";
    });

    private async void Acknowledge_Click(object sender, RoutedEventArgs e) => await RunAsync(async cancellation =>
    {
        if (receipt?.State != "Confirmed") throw new InvalidOperationException("Falta la confirmacion.");
        // Removes the entry by its request id, clears it locally and then reads the current
        // register from the server.
        journal.Acknowledge(receipt.Command.RequestId); receipt = null;
        OperationState.Text = "Confirmacion revisada. El historial permanece en el servidor.";
        await ReadCashAsync(cancellation);
    });
}
