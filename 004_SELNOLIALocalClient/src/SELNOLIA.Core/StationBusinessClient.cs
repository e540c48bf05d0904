/*
 * Keeps one authenticated session with a business server over a StationTlsClient and sends login,
 * profile, permission, inventory, cash, inventory-change, sales and logout requests. Each request
 * method holds a one-slot semaphore, so requests run one at a time and the token, Identity and
 * Permissions change only under it. Each reply must carry code "OK" and only the fields its
 * operation expects. An exception inside a request disposes the whole client, which clears session
 * state and disposes the transport and any owned certificate and identity. A successful LoginAsync
 * must come before the other requests, because they send the stored token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using SELNOLIA.Core;
using SELNOLIA.Core.Accounting;
using SELNOLIA.Core.Inventory;

namespace SELNOLIA.LocalClient;

public sealed class StationBusinessClient : IDisposable, IStationDesktopChannel, IStationInventoryChangeChannel
{
    /// <summary>
    /// Disposed by Dispose even when it was passed in through the public constructor.
    /// </summary>
    private readonly StationTlsClient transport;
    /// <summary>
    /// Only one request is in flight at a time; Dispose does not take this semaphore.
    /// </summary>
    private readonly SemaphoreSlim session = new(1, 1);
    /// <summary>
    /// After login this holds 64 uppercase hex characters; otherwise it is null.
    /// </summary>
    private string? token;
    /// <summary>
    /// 0 while live and 1 once disposed; Interlocked.Exchange in Dispose makes the switch happen
    /// once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Set only by ConnectInstalledAsync and disposed last in Dispose.
    /// </summary>
    private IDisposable? ownedIdentity;
    private X509Certificate2? ownedCertificate;
    public RemoteSessionIdentity? Identity { get; private set; }
    public IReadOnlyList<RemotePermissionGrant> Permissions { get; private set; } = [];
    public Guid? ServerId { get; private set; }
    public Guid? StationId { get; private set; }
    public StationBusinessClient(StationTlsClient transport) => this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static async Task<StationBusinessClient> ConnectInstalledAsync(ServerEndpoint endpoint, Guid serverId, Guid stationId, CancellationToken cancellation)
    {
        // Trust, identity, certificate and channel are created in order. On failure, whatever was
        // created is disposed in reverse order; on success the new client takes ownership of them.
        IntermediateServiceFeature.RequireEnabled();
        var trust = TrustedServerAuthority.LoadInstalled(serverId);
        var identity = StationPrivateIdentity.Open(serverId, stationId);
        X509Certificate2? certificate = null; StationTlsClient? channel = null;
        try
        {
            certificate = identity.OpenInstalledCertificate(trust);
            channel = await StationTlsClient.ConnectAsync(endpoint, trust, certificate, cancellation).ConfigureAwait(false);
            return new(channel) { ownedIdentity = identity, ownedCertificate = certificate, ServerId = serverId, StationId = stationId };
        }
        catch { channel?.Dispose(); certificate?.Dispose(); identity.Dispose(); throw; }
    }
    public async Task<bool> LoginAsync(string user, string password, CancellationToken cancellation)
    {
        // If cancelled while waiting here, the call throws before the try, so the client is not
        // disposed and the semaphore is not released.
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            // Session state is cleared before any network call, so a failed re-login leaves no
            // stale token or identity behind.
            string? previous = token; token = null; Identity = null; Permissions = [];
            // An existing session is logged out on the server before the new login.
            if (previous != null)
            {
                var logout = await transport.SendAsync(new HostRequest("Logout", Token: previous), cancellation).ConfigureAwait(false);
                if (logout.Code != "OK" || logout.DesktopTarget != null || logout.Profile != null || logout.Permissions != null || logout.Token != null ||
                    logout.Rows != null || logout.Cash != null || logout.Sales != null || logout.Identity != null) throw new InvalidDataException("Respuesta de cierre de sesion no valida.");
            }
            var reply = await transport.SendAsync(new HostRequest("Login", user, password), cancellation).ConfigureAwait(false);
            // Checked again after the await, because Dispose may have run on another thread while
            // the request was in flight.
            RequireAvailable();
            if (reply.DesktopTarget != null || reply.Profile != null || reply.Permissions != null || reply.Rows != null || reply.Cash != null || reply.Sales != null)
                throw new InvalidDataException("Respuesta de acceso no valida.");
            // Only a clean DENIED reply returns false and keeps the client usable; any other
            // rejected shape throws, and the catch disposes the client.
            if (reply.Code == "DENIED" && reply.Token is null && reply.Identity is null) return false;
            // The token must be exactly 64 characters from 0-9 and A-F; a token containing a
            // lowercase 'a' throws.
            if (reply.Code != "OK" || reply.Token is not { Length: 64 } || reply.Token.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
                throw new InvalidDataException("Sesion de servidor no valida.");
            token = reply.Token;
            var identity = reply.Identity;
            if (identity is null || identity.UserId <= 0 || identity.CompanyId <= 0 || identity.BranchId <= 0)
                throw new InvalidDataException("Falta la identidad de la sesion autenticada.");
            Identity = reply.Identity;
            // If Dispose ran meanwhile, the stored token is dropped and ObjectDisposedException is
            // thrown.
            if (Volatile.Read(ref disposed) != 0) { token = null; RequireAvailable(); }
            return true;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }
    /// <summary>
    /// Both profile operations share the same reply checks and differ only in the operation name.
    /// </summary>
    public Task<RemoteDesktopProfile> ReadOwnDesktopProfileAsync(CancellationToken cancellation) => ReadDesktopProfileAsync("OwnDesktopProfile", cancellation);
    public Task<RemoteDesktopProfile> InspectOwnDesktopProfileAsync(CancellationToken cancellation) => ReadDesktopProfileAsync("InspectOwnDesktopProfile", cancellation);
    private async Task<RemoteDesktopProfile> ReadDesktopProfileAsync(string operation, CancellationToken cancellation)
    {
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireSession();
            var reply = await transport.SendAsync(new HostRequest(operation, Token: token), cancellation).ConfigureAwait(false);
            RequireAvailable();
            if (reply.Code != "OK" || reply.DesktopTarget != null || reply.Profile is null || Identity is null || reply.Token != null ||
                reply.Identity != null || reply.Permissions != null || reply.Rows != null || reply.Cash != null || reply.Sales != null)
                throw new InvalidDataException("Invalid authenticated desktop profile reply.");
            // The profile is checked against the identity captured at login.
            reply.Profile.Validate(Identity);
            return reply.Profile;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }

    public async Task<IReadOnlyList<RemotePermissionGrant>> ReadOwnPermissionsAsync(CancellationToken cancellation)
    {
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireSession();
            var reply = await transport.SendAsync(new HostRequest("OwnPermissions", Token: token), cancellation).ConfigureAwait(false);
            RequireAvailable();
            // The list must be non-null with at most 2048 entries, and each Module and Action must
            // be non-blank and at most 100 characters.
            if (reply.Code != "OK" || reply.DesktopTarget != null || reply.Profile != null || reply.Permissions is not { Count: <= 2048 } ||
                reply.Token != null || reply.Identity != null || reply.Rows != null || reply.Cash != null || reply.Sales != null ||
                reply.Permissions.Any(p => p is null || string.IsNullOrWhiteSpace(p.Module) || p.Module.Length > 100 || string.IsNullOrWhiteSpace(p.Action) || p.Action.Length > 100))
                throw new InvalidDataException("Invalid own permission snapshot.");
            // The validated snapshot is also kept in Permissions.
            return Permissions = reply.Permissions;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }

    public async Task<IReadOnlyList<InventoryRow>> ReadInventoryAsync(string filter, int page, int pageSize, CancellationToken cancellation)
    {
        // Arguments are checked before the semaphore, so bad input throws ArgumentException
        // without disposing the client.
        if (filter is null || filter.Length > 150 || page < 1 || page > 1_000_000 || pageSize is < 1 or > 1_000)
            throw new ArgumentException("Consulta de inventario no valida.");
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireSession();
            // The user and password positions are null; the token, filter, page and page size
            // follow.
            var reply = await transport.SendAsync(new HostRequest("Inventory", null, null, token, filter, page, pageSize), cancellation).ConfigureAwait(false);
            RequireAvailable();
            if (reply.Code != "OK" || reply.DesktopTarget != null || reply.Profile != null || reply.Permissions != null || reply.Rows is null ||
                reply.Token != null || reply.Cash != null || reply.Sales != null || reply.Identity != null)
                throw new UnauthorizedAccessException("El servidor rechazo la consulta de inventario.");
            return reply.Rows;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }
    public async Task<CashRegisterSnapshot> ExecuteCashAsync(CashRegisterCommand command, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(command);
        command.Validate();
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireSession();
            var reply = await transport.SendAsync(new HostRequest("Cash", Token: token) { Cash = command }, cancellation).ConfigureAwait(false);
            RequireAvailable();
            // A "Read" command may return no snapshot; every other kind must return one.
            if (reply.Code != "OK" || reply.DesktopTarget != null || reply.Profile != null || reply.Permissions != null || reply.Token != null ||
                reply.Rows != null || reply.Sales != null || reply.Identity != null || (command.Kind != "Read" && reply.Cash is null))
                throw new UnauthorizedAccessException("El servidor rechazo la operacion de caja.");
            var cash = reply.Cash;
            // A returned snapshot must belong to the logged-in user and branch, match the
            // requested CashId when one was given, and be in state "Abierta" or "Cerrada".
            if (cash is not null &&
                (cash.CashId <= 0 || cash.UserId <= 0 || cash.BranchId <= 0 || Identity is null || cash.UserId != Identity.UserId ||
                 cash.BranchId != Identity.BranchId || (command.CashId is not null && command.CashId != cash.CashId) ||
                 cash.State is not ("Abierta" or "Cerrada")))
                throw new InvalidDataException("Respuesta de caja no valida.");
            // Only a "Report" command must carry a report, and it must be for the session's
            // company; any other kind carrying a report throws.
            if (command.Kind == "Report")
            {
                var report = reply.Cash?.Report; if (report is null || report.CompanyId != Identity?.CompanyId) throw new InvalidDataException("Falta el comprobante de la empresa autenticada.");
                report.Validate(reply.Cash!);
            }
            else if (reply.Cash?.Report != null) throw new InvalidDataException("Comprobante inesperado.");
            return reply.Cash!;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }
    public async Task<InventoryChangeResult> ExecuteInventoryChangeAsync(InventoryChangeCommand command, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(command);
        command.Validate();
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireSession();
            var reply = await transport.SendAsync(new HostRequest("InventoryChange", Token: token) { InventoryChange = command }, cancellation).ConfigureAwait(false);
            RequireAvailable();
            if (reply.Code != "OK" || reply.InventoryChange is null || reply.Token != null || reply.Rows != null || reply.Cash != null ||
                reply.Sales != null || reply.Identity != null || reply.Profile != null || reply.Permissions != null || reply.DesktopTarget != null || Identity is null)
                throw new UnauthorizedAccessException("El servidor no confirmo el cambio de inventario.");
            // The result is checked against the command sent and the session's branch.
            reply.InventoryChange.Validate(command, Identity.BranchId);
            return reply.InventoryChange;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }
    public async Task LogoutAsync(CancellationToken cancellation)
    {
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            // The token is forgotten before sending, so a failed logout still leaves no session,
            // and the catch then disposes the client.
            string? current = token; token = null; Identity = null; Permissions = [];
            // With no session, nothing is sent.
            if (current is null) return;
            var reply = await transport.SendAsync(new HostRequest("Logout", Token: current), cancellation).ConfigureAwait(false);
            if (reply.Code != "OK" || reply.DesktopTarget != null || reply.Profile != null || reply.Permissions != null || reply.Token != null ||
                reply.Rows != null || reply.Cash != null || reply.Sales != null || reply.Identity != null)
                throw new InvalidDataException("Respuesta de cierre de sesion no valida.");
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }
    public async Task<SalesReadResult> ReadSalesAsync(SalesReadQuery query, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(query);
        query.Validate();
        await session.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireSession();
            var reply = await transport.SendAsync(new HostRequest("SalesRead", Token: token) { Sales = query }, cancellation).ConfigureAwait(false);
            RequireAvailable();
            if (reply.Code != "OK" || reply.DesktopTarget != null || reply.Profile != null || reply.Permissions != null || reply.Sales is null || reply.Token != null ||
                reply.Rows != null || reply.Cash != null || reply.Identity != null)
                throw new UnauthorizedAccessException("El servidor rechazo la consulta de ventas.");
            reply.Sales.Validate(query);
            return reply.Sales;
        }
        catch { Dispose(); throw; }
        finally { session.Release(); }
    }
    /// <summary>
    /// Converts an offset into a 1-based page: pageSize 50 and offset 120 give 120/50+1 = 3. A
    /// pageSize of 0 or less gives page 0, which is passed on to SalesReadQuery.Validate.
    /// </summary>
    public Task<SalesReadResult> ReadSalesAsync(string filter, int pageSize, int offset, CancellationToken cancellation) =>
        ReadSalesAsync(new SalesReadQuery("Search", filter, pageSize > 0 ? offset / pageSize + 1 : 0, pageSize), cancellation);
    public async Task<StationSaleDetail> GetSaleAsync(long saleId, int page, int pageSize, CancellationToken cancellation)
    {
        // A "Detail" query uses an empty filter and carries the sale id; the returned lines are
        // wrapped together with the requested page number.
        var result = await ReadSalesAsync(new SalesReadQuery("Detail", "", page, pageSize, saleId), cancellation).ConfigureAwait(false);
        return new StationSaleDetail(true, new StationSaleLines(page, result.HasMore, result.Lines));
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Task<StationBusinessClient> CreateForActiveSessionAsync(StationConnectionSettings settings, CancellationToken cancellation)
    {
        IntermediateServiceFeature.RequireEnabled();
        ArgumentNullException.ThrowIfNull(settings);
        // Only the host is taken from the enrollment endpoint; the port is fixed at 41729.
        return ConnectInstalledAsync(new ServerEndpoint(ServerEndpoint.Parse(settings.EnrollmentEndpoint).Host, 41729), settings.ServerId, settings.StationId, cancellation);
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Task<StationBusinessClient> CreateFromInteractiveAuthenticationAsync(StationConnectionSettings settings, string protectedHandoff, CancellationToken cancellation)
    {
        // Once the feature check passes, this always throws.
        IntermediateServiceFeature.RequireEnabled();
        // No station authentication handoff is defined by this version of the host protocol.
        throw new ProtocolException("El inicio de sesion delegado de la estacion no esta disponible en esta version.");
    }
    private void RequireAvailable()
    {
        // Throws ObjectDisposedException once Dispose has set the flag.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
    }
    private void RequireSession()
    {
        RequireAvailable();
        // Inside a request's try block this throw also disposes the client.
        if (token is null) throw new UnauthorizedAccessException("Inicie sesion en el servidor del negocio.");
    }
    public void Dispose()
    {
        // Only the first call proceeds. Because no semaphore is taken, this can run during a
        // request, which is why each request checks availability after its send.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return; token = null; Identity = null; Permissions = [];
        // The nested finally blocks still dispose the certificate and then the identity even if
        // disposing the transport throws.
        try { transport.Dispose(); } finally { try { ownedCertificate?.Dispose(); } finally { ownedIdentity?.Dispose(); } }
    }
}
