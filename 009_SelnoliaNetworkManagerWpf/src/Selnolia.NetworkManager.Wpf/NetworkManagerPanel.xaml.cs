/*
 * A WPF panel through which a host application finds administration servers on the network,
 * connects to one with an administrative credential, watches it through a connection monitor, and
 * approves or revokes terminals. Every action first asks the host-bound authorization callback, so
 * nothing runs until BindHostAuthorization supplies one that returns true. Discovery and
 * connection share a gate, and approve/revoke hold a separate lock. An authorization epoch and a
 * connection generation counter are captured before each await and compared after it, so results
 * from a superseded session, server or monitor are dropped. Unloading suspends the panel and tears
 * down the connection, and DisposePanel ends it for good.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selnolia.AutoNet.Client;
using Selnolia.NetworkManager.AdminClient;

namespace Selnolia.NetworkManager.Wpf;

public partial class NetworkManagerPanel : UserControl
{
    /// <summary>
    /// ChangeAsync refuses to write unless the last published snapshot is younger than this window,
    /// checked both before and after taking the mutation lock.
    /// </summary>
    static readonly TimeSpan SnapshotFreshness = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Bound only through BindHostSqlConnection and revoked on every suspension, authorization
    /// rebind, authorization loss and disposal.
    /// </summary>
    readonly SelnoliaHostSqlBridge _selnoliaSql = new();
    /// <summary>
    /// _mutation is held for the whole approve/revoke round trip, and monitor snapshots that arrive
    /// while it is held are dropped so they cannot overwrite the post-change refresh.
    /// _connectionGate is always taken with a zero timeout, so a second click during discovery or
    /// connection is ignored rather than queued.
    /// </summary>
    readonly SemaphoreSlim _mutation = new(1, 1), _connectionGate = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposePanel and linked into every discovery, health check, monitor and
    /// request token.
    /// </summary>
    readonly CancellationTokenSource _lifetimeStop = new();
    /// <summary>
    /// BindHostAuthorization and SuspendPanel cancel and then replace this source.
    /// NotifyHostAuthorizationChanged cancels it without replacing it, so tokens linked to it
    /// afterwards start out cancelled until one of those two runs.
    /// </summary>
    CancellationTokenSource _authorizationStop = new();
    /// <summary>
    /// When unbound, the null-conditional call in ChangeAsync yields null, which is not true, so no
    /// approve or revoke is ever sent.
    /// </summary>
    Func<string, bool>? confirmAdministrativeAction;
    Func<Task>? configureLocalServer;
    /// <summary>
    /// RefreshAsync calls this only when the credential box is empty and the local profile from
    /// UseLocalAdministration is still selected.
    /// </summary>
    Func<string>? reloadLocalCredential;
    /// <summary>
    /// Replaced through DisposeClientAfterMonitor so a client still used by a running monitor is
    /// disposed only after that monitor ends.
    /// </summary>
    NetworkAdminClient? _client;
    /// <summary>
    /// Also makes the configuration button visible. It must run on the panel thread.
    /// </summary>
    public void BindHostServerConfiguration(Func<Task> configure) { Dispatcher.VerifyAccess(); configureLocalServer = configure ?? throw new ArgumentNullException(nameof(configure)); ConfigureLocalServer.Visibility = Visibility.Visible; }
    /// <summary>
    /// The button stays disabled while the host callback runs, so a second click cannot start a
    /// parallel configuration. A failure only updates the status text.
    /// </summary>
    private async void ConfigureLocalServerClick(object sender, RoutedEventArgs e)
    {
        if (!HasPermission() || configureLocalServer is null || !ConfigureLocalServer.IsEnabled) return;
        ConfigureLocalServer.IsEnabled = false;
        try { await configureLocalServer(); }
        catch { if (!_closing) Status.Text = "No se completo la configuracion local del servidor. No se cambio su estado a disponible."; }
        finally { if (!_closing) ConfigureLocalServer.IsEnabled = true; }
    }
    /// <summary>
    /// Prepares a "Local" server candidate. Because of it, SearchServersClick keeps the current
    /// connection, and RefreshAsync uses the local health check and may reload the key.
    /// </summary>
    public void UseLocalAdministration(string serverId, string origin, string key, Func<string>? reload = null)
    {
        Dispatcher.VerifyAccess();
        if (!HasPermission() || !Guid.TryParse(serverId, out var parsed) || parsed == Guid.Empty || origin != "https://localhost:48372/" || key.Length < 32)
            throw new UnauthorizedAccessException("Perfil administrativo local no valido.");
        _selectedServer = new(serverId, "Servidor local", origin, null, "Local");
        reloadLocalCredential = reload; Endpoint.Text = origin; Credential.Password = key;
        Status.Text = "Administracion local preparada. Pulse Conectar y actualizar.";
    }
    public void BindHostConfirmation(Func<string, bool> confirmation)
    {
        // Rebinding after DisposePanel throws rather than silently storing a callback that could
        // never be used.
        Dispatcher.VerifyAccess(); if (_closing) throw new ObjectDisposedException(nameof(NetworkManagerPanel));
        confirmAdministrativeAction = confirmation ?? throw new ArgumentNullException(nameof(confirmation));
    }
    /// <summary>
    /// Associates the host-owned SQL connection factory without exposing the connection.
    /// Call on the panel thread after the panel has been loaded.
    /// </summary>
    public void BindHostSqlConnection(Func<DbConnection> connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        Dispatcher.VerifyAccess();
        if (_closing) throw new ObjectDisposedException(nameof(NetworkManagerPanel));
        // SQL can be bound only while the panel is loaded and the current session is authorized.
        // The panel's own permission check is handed to the bridge together with the factory.
        if (_suspended || !HasPermission()) throw new InvalidOperationException("SELNOLIA debe abrir una sesión administrativa vigente antes de asociar SQL.");
        _selnoliaSql.Bind(connectionFactory, HasPermission);
    }
    /// <summary>Host verifies SQL reachability during the current SELNOLIA session without claiming network approval.</summary>
    public Task<SqlConnectivityResult> CheckHostSqlConnectivityAsync(CancellationToken cancellationToken = default) => _selnoliaSql.ProbeAsync(cancellationToken);
    /// <summary>Preserve in-memory draft state while the SELNOLIA host hides the control. Call on the panel UI thread.</summary>
    public void SuspendHostWorkspace()
    {
        Dispatcher.VerifyAccess();
        // The list, selection and reason are captured before NotifyHostAuthorizationChanged runs,
        // because that call clears them when permission has already been lost.
        _retainedItems = Terminals.ItemsSource;
        _retainedSelection = Terminals.SelectedItem;
        _retainedReason = Reason.Text;
        // While permission still holds, this returns early and leaves the list on screen. When the
        // panel is suspended with no client, it only revokes the SQL binding.
        NotifyHostAuthorizationChanged();
    }
    /// <summary>Restore the suspended workspace only when the host revalidates its current session. Call on the panel UI thread.</summary>
    public void ResumeHostWorkspace()
    {
        Dispatcher.VerifyAccess();
        // Restoring requires the host to grant permission again, so a workspace retained under one
        // session is not shown without that check.
        if (!HasPermission()) throw new UnauthorizedAccessException("Host session is not authorized.");
        Terminals.ItemsSource = _retainedItems;
        Terminals.SelectedItem = _retainedSelection;
        Reason.Text = _retainedReason ?? "";
        _retainedItems = null;
        _retainedSelection = null;
        _retainedReason = null;
        // The restored list is display-only: with _connected false and no snapshot time,
        // ChangeAsync refuses to act until a reconnect publishes a fresh snapshot.
        _connected = false;
        _lastSnapshotUtc = null;
    }
    /// <summary>Atomically revoke queued panel work and in-memory administrative state. Call on the panel UI thread.</summary>
    public void NotifyHostAuthorizationChanged()
    {
        if (_closing) return;
        // Calls from another thread are re-posted to the dispatcher and return immediately, so the
        // revocation below always runs on the panel thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(NotifyHostAuthorizationChanged); return; }
        // SuspendPanel already cleared the connection state, so only the SQL binding is left to
        // revoke.
        if (_suspended && _client is null) { _selnoliaSql.Revoke(); return; }
        if (HasPermission()) return;
        _selnoliaSql.Revoke();
        // Raising the epoch and the generation makes pending discovery results, refresh
        // continuations and queued monitor callbacks discard themselves, because each compares the
        // value it captured.
        _authorizationEpoch++;
        reloadLocalCredential = null;
        _connectionGeneration++;
        _authorizationStop.Cancel();
        _discoveryStop?.Cancel();
        _monitorStop?.Cancel();
        Reason.Clear();
        var client = _client; _client = null;
        // The monitor was only cancelled, so the client is disposed once the monitor task
        // finishes.
        DisposeClientAfterMonitor(client, _monitorTask);
        Credential.Clear();
        ClearSnapshot("Permiso revocado por SELNOLIA. Vuelve a iniciar sesión con autorización.");
    }
    /// <summary>
    /// Returns false when the panel is closing or suspended, when no callback is bound, or when the
    /// callback throws.
    /// </summary>
    bool HasPermission() { try { return !_closing && !_suspended && _canAdminister?.Invoke() == true; } catch { return false; } }
    /// <summary>Bind host executable permission before enabling controls.</summary>
    public void BindHostAuthorization(Func<bool> canAdminister)
    {
        ArgumentNullException.ThrowIfNull(canAdminister);
        // The SQL binding from the previous session is revoked before the new callback is stored.
        Dispatcher.VerifyAccess(); if (_closing) throw new ObjectDisposedException(nameof(NetworkManagerPanel)); _selnoliaSql.Revoke(); _canAdminister = canAdminister;
        _authorizationEpoch++;
        _authorizationStop.Cancel();
        _discoveryStop?.Cancel();
        // A fresh source is created after the old one is cancelled, so operations started under
        // the new callback get a live token while older linked tokens stay cancelled.
        _authorizationStop = new();
        _connectionGeneration++; _monitorStop?.Cancel();
        var client = _client; _client = null; DisposeClientAfterMonitor(client, _monitorTask); Credential.Clear();
        ClearSnapshot("Sesión de SELNOLIA actualizada. Conecta nuevamente.");
        // If the new callback already denies access, this runs the full revocation and overwrites
        // the status set just above.
        NotifyHostAuthorizationChanged();
    }
    /// <summary>
    /// _connectionGeneration rises whenever the client or monitor is replaced or stopped, and
    /// _authorizationEpoch rises on every authorization change or suspension.
    /// </summary>
    bool _closing, _suspended, _connected; CancellationTokenSource? _monitorStop; Task? _monitorTask; int _connectionGeneration; long _authorizationEpoch;
    /// <summary>
    /// _discoveryStop is non-null only while a search runs, which also blocks a second concurrent
    /// search.
    /// </summary>
    CancellationTokenSource? _discoveryStop; ServerCandidate? _selectedServer;
    IEnumerable? _retainedItems; object? _retainedSelection; string? _retainedReason; DateTimeOffset? _lastSnapshotUtc;
    Func<bool>? _canAdminister;
    /// <summary>
    /// Loaded only clears the suspended flag. It does not reconnect, so the user must connect again
    /// after the control is shown.
    /// </summary>
    public NetworkManagerPanel() { InitializeComponent(); Unloaded += (_, _) => SuspendPanel(); Loaded += (_, _) => { if (_closing) return; _suspended = false; Status.Text = "Conecta nuevamente para administrar la red."; }; }
    /// <summary>
    /// Resetting _connected and _lastSnapshotUtc makes ChangeAsync refuse until the next
    /// PublishSnapshot.
    /// </summary>
    void ClearSnapshot(string status) { _connected = false; _lastSnapshotUtc = null; Terminals.SelectedItem = null; Terminals.ItemsSource = null; Audit.ItemsSource = null; Totals.Text = "Equipos: —  |  En línea: —  |  Pendientes: —"; Status.Text = status; }
    async void SearchServersClick(object sender, RoutedEventArgs e)
    {
        if (!HasPermission()) return;
        // A zero-timeout wait returns false immediately if a connection or another search holds
        // the gate.
        if (!await _connectionGate.WaitAsync(0)) return;
        if (_discoveryStop is not null) { _connectionGate.Release(); return; }
        // The token is cancelled by disposal or by an authorization change, and the epoch is
        // captured to detect a session change across the await.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeStop.Token, _authorizationStop.Token); _discoveryStop = stop; var discoveryEpoch = _authorizationEpoch;
        // With a prepared local profile, the current connection, credential and selection are
        // kept, and discovery only fills the server list.
        bool local = _selectedServer?.Source == "Local"; SearchServers.IsEnabled = false;
        try
        {
            try
            {
                if (!local)
                {
                    await StopMonitorAsync();
                    if (_client is not null) { _client.Dispose(); _client = null; }
                    Credential.Clear();
                    ClearSnapshot("Buscando servidores SELNOLIA en la red...");
                    _selectedServer = null;
                }
                // Discovery listens for three seconds.
                var candidates = await AutoNetDiscovery.FindAsync(TimeSpan.FromSeconds(3), stop.Token);
                // Results are dropped if permission was lost or the session changed while
                // discovery ran.
                if (!HasPermission() || discoveryEpoch != _authorizationEpoch) return;
                DiscoveredServers.ItemsSource = candidates; Status.Text = candidates.Count == 0 ? "No se encontraron servidores. Puede indicar la direccion manualmente." : "Seleccione el servidor; su identidad se comprobara antes de conectar.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException or TimeoutException or InvalidOperationException or FormatException)
            { if (HasPermission() && discoveryEpoch == _authorizationEpoch) Status.Text = "La busqueda no esta disponible. Puede indicar la direccion manualmente."; }
        }
        finally
        {
            // Cleared before the gate is released, so a search started right after this sees no
            // running discovery.
            _discoveryStop = null; if (!_closing) SearchServers.IsEnabled = true;
            _connectionGate.Release();
        }
    }
    void DiscoveredServerSelected(object sender, SelectionChangedEventArgs e)
    {
        // Any selection change, including a reselection, drops the current connection.
        if (HasPermission() is false || DiscoveredServers.SelectedItem is not ServerCandidate server) return;
        // The generation bump makes the old monitor's queued callbacks ignore themselves, and the
        // old client is disposed once its monitor finishes.
        _connectionGeneration++; _monitorStop?.Cancel(); var old = _client; _client = null; DisposeClientAfterMonitor(old, _monitorTask);
        // The credential is cleared, so the user must enter one for the chosen server and then
        // refresh.
        _selectedServer = server; Endpoint.Text = server.HttpsOrigin; Credential.Clear(); ClearSnapshot("Servidor seleccionado. Pendiente de verificar identidad y acceso.");
    }
    public Task ConnectLocalAdministrationAsync()
    {
        Dispatcher.VerifyAccess();
        // The endpoint box must still hold the local origin, so a host connect after the user
        // edited the address throws.
        if (_selectedServer?.Source != "Local" || Endpoint.Text.Trim() != "https://localhost:48372/")
            throw new InvalidOperationException("No hay un perfil administrativo local preparado.");
        return RefreshAsync();
    }
    async void RefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();
    async Task RefreshAsync()
    {
        if (_closing) return;
        if (!HasPermission()) { NotifyHostAuthorizationChanged(); return; }
        // Returns at once if discovery or another connection attempt holds the gate.
        if (!await _connectionGate.WaitAsync(0)) return;
        var authorizationEpoch = _authorizationEpoch;
        // The credential is copied and the box is cleared at once, so the secret does not stay in
        // the control while the connection is attempted.
        var endpointText = Endpoint.Text.Trim(); var administrativeCredential = Credential.Password; var selectedServer = _selectedServer;
        Credential.Clear();
        try
        {
            // An empty credential is replaced by the reloaded local key only for the local profile
            // at its exact origin. A null from the reload becomes an empty string.
            if (administrativeCredential.Length == 0 && endpointText == "https://localhost:48372/" && selectedServer?.Source == "Local" && reloadLocalCredential is not null)
                administrativeCredential = reloadLocalCredential() ?? "";
            // Any previous monitor is stopped and awaited before the permission and epoch are
            // checked again, because either may have changed during the await.
            await StopMonitorAsync();
            if (_closing || _suspended || !HasPermission() || authorizationEpoch != _authorizationEpoch) return;
            ClearSnapshot("Estableciendo conexión segura…");
            if (!HasPermission()) { NotifyHostAuthorizationChanged(); return; }
            // An unparsable address throws into the catch below, which shows the generic failure
            // message.
            if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var root)) throw new ArgumentException("La dirección HTTPS no es válida.");
            if (selectedServer is not null && string.Equals(endpointText.TrimEnd('/'), selectedServer.HttpsOrigin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                using var verification = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeStop.Token, _authorizationStop.Token);
                if (selectedServer.Source == "Local") await AutoNetDiscovery.CheckLocalHealthAsync(selectedServer.HttpsOrigin, selectedServer.ServerId, verification.Token);
                else await AutoNetDiscovery.CheckHealthAsync(selectedServer.HttpsOrigin, selectedServer.ServerId, verification.Token);
            }
            // If the user changed the address or selection during the health check, this attempt
            // is abandoned silently.
            if (endpointText != Endpoint.Text.Trim() || !ReferenceEquals(selectedServer, _selectedServer)) return;
            if (_closing || _suspended || !HasPermission() || authorizationEpoch != _authorizationEpoch) return;
            // StopMonitorAsync already nulled _monitorTask, so oldTask is normally null and the
            // previous client is disposed immediately.
            var client = new NetworkAdminClient(root, administrativeCredential); var old = _client; var oldTask = _monitorTask;
            _client = client; DisposeClientAfterMonitor(old, oldTask);
            Credential.Clear();
            // Kept in _monitorStop so that StopMonitorAsync, SuspendPanel or DisposePanel can
            // cancel and dispose it.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeStop.Token, _authorizationStop.Token);
            _monitorStop = stop;
            // Each monitor captures its own generation, and handlers from an older monitor see a
            // mismatch and return.
            var generation = ++_connectionGeneration;
            var monitor = new ConnectionMonitor(client);
            // An authentication failure tears down the client and monitor. Any other non-online
            // state clears the data but keeps the connection, and an online update only changes
            // the status text.
            monitor.Updated += update => Dispatcher.InvokeAsync(() =>
            {
                if (_closing || generation != _connectionGeneration) return;
                if (!HasPermission()) { NotifyHostAuthorizationChanged(); return; }
                // A terminal denied by policy must not retain old administrative data that can be marked, approved, or revoked.
                if (update.State == ConnectionState.AuthenticationFailed) { _monitorStop?.Cancel(); var revoked = _client; _client = null; DisposeClientAfterMonitor(revoked, _monitorTask); ClearSnapshot(update.Detail); }
                else if (update.State != ConnectionState.Online) ClearSnapshot(update.Detail);
                else Status.Text = update.Detail;
            });
            monitor.SnapshotReceived += snapshot => Dispatcher.InvokeAsync(() =>
            {
                if (_closing || generation != _connectionGeneration) return;
                // A current count of zero means a change is in flight, and its own refresh
                // publishes the result.
                if (_mutation.CurrentCount == 0) return;
                if (!HasPermission()) { NotifyHostAuthorizationChanged(); return; }
                PublishSnapshot(snapshot);
            });
            // ChangeAsync requires this task to still be running, so a stopped or faulted monitor
            // blocks all changes.
            _monitorTask = monitor.RunAsync(stop.Token);
        }
        catch (Exception)
        {
            // Any failure, including the health checks and client construction, leaves an empty
            // snapshot unless the panel is closing or suspended.
            if (!_closing && !_suspended) ClearSnapshot("No se pudo establecer la conexión administrativa segura.");
            Credential.Clear();
        }
        finally { _connectionGate.Release(); }
    }
    /// <summary>
    /// With no monitor, or one already finished, the client is disposed immediately. Otherwise
    /// disposal is chained to the task, which runs whether the monitor completes, faults or is
    /// cancelled.
    /// </summary>
    static void DisposeClientAfterMonitor(NetworkAdminClient? client, Task? task)
    {
        if (client is null) return;
        if (task is null || task.IsCompleted) client.Dispose();
        else _ = task.ContinueWith(_ => client.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    async Task StopMonitorAsync()
    {
        // The fields are detached and the generation is raised before awaiting, so callbacks the
        // old monitor has already queued discard themselves.
        var stop = _monitorStop; var task = _monitorTask; _monitorStop = null; _monitorTask = null; _connectionGeneration++;
        if (stop is null) return;
        // Monitor exceptions are swallowed here because the caller only needs it stopped. The
        // client is not disposed by this method.
        stop.Cancel(); try { if (task is not null) await task; } catch (OperationCanceledException) { } catch (Exception) { } finally { stop.Dispose(); }
    }
    async void ApproveClick(object sender, RoutedEventArgs e) => await ChangeAsync(true);
    async void RevokeClick(object sender, RoutedEventArgs e) => await ChangeAsync(false);
    async Task ChangeAsync(bool approve)
    {
        if (!HasPermission()) { NotifyHostAuthorizationChanged(); return; }
        // A change needs a live client, a published snapshot, a running monitor and a snapshot
        // younger than 45 seconds.
        if (_client is null || !_connected || _monitorTask is not { IsCompleted: false } || _lastSnapshotUtc is not { } snapshotUtc || !TerminalAccessPolicy.IsSnapshotFresh(snapshotUtc, DateTimeOffset.UtcNow, SnapshotFreshness))
        {
            Status.Text = "La información del servidor no está vigente. Actualiza la conexión antes de administrar terminales."; return;
        }
        if (Terminals.SelectedItem is not TerminalRecord terminal) { Status.Text = "Selecciona una terminal."; return; }
        // The terminal's eligibility, id format and reason length are checked on the client side
        // before any prompt is shown.
        if (approve && !TerminalAccessPolicy.CanApprove(terminal)) { Status.Text = "Seleccione una terminal pendiente o revocada para habilitarla."; return; }
        if (!approve && !TerminalAccessPolicy.CanRevoke(terminal)) { Status.Text = "Solo se pueden revocar terminales aprobadas."; return; }
        if (!TerminalAccessPolicy.ValidId(terminal.Id)) { Status.Text = "Identificador de terminal no válido."; return; }
        if (!TerminalAccessPolicy.ValidReason(Reason.Text)) { Status.Text = "El motivo debe tener entre 1 y 400 caracteres."; return; }
        // Only an explicit true from the host confirmation proceeds. A false, or no bound
        // callback, returns without a message.
        if (confirmAdministrativeAction?.Invoke($"¿Confirmas {(approve ? "aprobar" : "revocar")} '{terminal.MachineName}'?") != true) return;
        // Only disposal cancels this wait. The state captured below is rechecked because it may
        // have changed while waiting.
        try { await _mutation.WaitAsync(_lifetimeStop.Token); }
        catch (OperationCanceledException) { return; }
        var client = _client;
        var connectionGeneration = _connectionGeneration;
        var reason = Reason.Text.Trim();
        try
        {
            if (client is null || !ReferenceEquals(client, _client) || !_connected || !HasPermission()) return;
            // The snapshot can expire while waiting for the lock, and then the change is dropped
            // without a message.
            if (_lastSnapshotUtc is not { } mutationSnapshotUtc || !TerminalAccessPolicy.IsSnapshotFresh(mutationSnapshotUtc, DateTimeOffset.UtcNow, SnapshotFreshness)) return;
            // Revalidate the visible selection under the same mutation lock used for the write.
            if (Terminals.ItemsSource is not IEnumerable<TerminalRecord> visibleTerminals || !visibleTerminals.Any(t => t.Id == terminal.Id && t.Status == terminal.Status))
            { Status.Text = "La terminal cambió; actualiza la lista."; return; }
            // The monitor's token is linked in, so reconnecting, suspending or losing
            // authorization cancels the request.
            using var requestStop = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeStop.Token, _authorizationStop.Token, _monitorStop?.Token ?? CancellationToken.None);
            await client.ChangeAccessAsync(terminal.Id, approve, reason, requestStop.Token);
            if (_closing || !HasPermission() || connectionGeneration != _connectionGeneration || !ReferenceEquals(client, _client)) return;
            // The list is cleared before the refresh so the old statuses cannot be acted on. This
            // also sets _connected false, which lets a later cancellation be swallowed silently.
            if (connectionGeneration == _connectionGeneration && ReferenceEquals(client, _client)) ClearSnapshot("Cambio aplicado. Actualizando estado del servidor…");
            var terminals = await client.GetTerminalsAsync(requestStop.Token);
            var audit = await client.GetAuditAsync(requestStop.Token);
            if (connectionGeneration == _connectionGeneration && ReferenceEquals(client, _client) && !_closing && HasPermission())
            {
                PublishSnapshot(new AdminSnapshot(terminals, audit));
                // ClearSnapshot removed the selection, so the changed terminal is reselected by id
                // from the fresh list.
                Terminals.SelectedItem = terminals.FirstOrDefault(t => t.Id == terminal.Id);
            }
            if (connectionGeneration == _connectionGeneration && ReferenceEquals(client, _client) && !_closing && HasPermission()) Status.Text = "Cambio registrado; el panel actualizará automáticamente.";
        }
        catch (OperationCanceledException) when (_closing || !_connected || !HasPermission()) { }
        catch (ClientSeatLimitException) { if (!_closing && HasPermission()) Status.Text = "Se alcanzo el limite de Clientes de la licencia del Servidor. Revoque otro equipo o amplie el plan."; }
        catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.PaymentRequired) { if (!_closing && HasPermission()) Status.Text = "El Servidor necesita una licencia vigente antes de aprobar Clientes."; }
        catch (Exception) { if (!_closing && HasPermission()) Status.Text = "No se pudo aplicar el cambio. Consulta el registro administrativo del servidor."; }
        finally { _mutation.Release(); }
    }
    void PublishSnapshot(AdminSnapshot snapshot) {
        if (_closing || !HasPermission()) return;
        // Publishing marks the panel connected and restarts the freshness window that ChangeAsync
        // checks.
        _connected = true; _lastSnapshotUtc = DateTimeOffset.UtcNow;
        var selected = (Terminals.SelectedItem as TerminalRecord)?.Id;
        Terminals.ItemsSource = snapshot.Terminals; Audit.ItemsSource = snapshot.Audit; Terminals.SelectedItem = snapshot.Terminals.FirstOrDefault(t => t.Id == selected);
        // Online means approved and last seen less than two minutes ago, and not in the future.
        // Seen 90 seconds ago counts, 3 minutes ago does not, and a timestamp ahead of the clock
        // does not.
        var online = snapshot.Terminals.Count(t => t.Status == "approved" && t.LastSeenUtc is { } seen && seen <= DateTimeOffset.UtcNow && DateTimeOffset.UtcNow - seen < TimeSpan.FromMinutes(2));
        var pending = snapshot.Terminals.Count(t => t.Status == "pending");
        Totals.Text = $"Equipos: {snapshot.Terminals.Count}  |  En línea: {online}  |  Pendientes: {pending}  |  Eventos: {snapshot.Audit.Count}";
    }
    void SuspendPanel()
    {
        // Runs once per unload. Loaded clears the flag again.
        if (_closing || _suspended) return;
        _suspended = true;
        _discoveryStop?.Cancel();
        _authorizationEpoch++;
        _selnoliaSql.Revoke();
        _connectionGeneration++;
        _monitorStop?.Cancel();
        // The running monitor is cancelled before the client is detached, so its disposal can
        // safely wait for the monitor task.
        _authorizationStop.Cancel();
        var client = _client;
        _client = null;
        Credential.Clear();
        Reason.Clear();
        ClearSnapshot("Vista suspendida. Conecta de nuevo para continuar.");
        var task = _monitorTask;
        _monitorTask = null;
        var stop = _monitorStop;
        _monitorStop = null;
        // The client and the monitor's token source are disposed together, after the monitor ends
        // if one was running.
        if (task is null) { client?.Dispose(); stop?.Dispose(); }
        else _ = task.ContinueWith(_ => { client?.Dispose(); stop?.Dispose(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // A fresh source lets operations work again after Loaded clears the suspended flag.
        _authorizationStop = new();
    }
    /// <summary>
    /// Setting _closing first makes every later HasPermission call false, so queued callbacks and
    /// awaiting operations stop. The lifetime source is cancelled and the client and monitor token
    /// source are disposed, after the monitor ends if one is running.
    /// </summary>
    public void DisposePanel() { if (_closing) return; _closing = true; _discoveryStop?.Cancel(); _selnoliaSql.Revoke(); _lifetimeStop.Cancel(); _authorizationStop.Cancel(); _connected = false; _lastSnapshotUtc = null; _canAdminister = null; Credential.Clear(); Terminals.SelectedItem = null; Terminals.ItemsSource = null; Audit.ItemsSource = null; Reason.Clear(); _connectionGeneration++; _monitorStop?.Cancel(); var client = _client; _client = null; var stop = _monitorStop; _monitorStop = null; var task = _monitorTask; _monitorTask = null; if (task is not null) _ = task.ContinueWith(_ => { client?.Dispose(); stop?.Dispose(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default); else { client?.Dispose(); stop?.Dispose(); } }
}
