/*
 * Talks to a local host over a pair of streams: each public call takes one lock, builds a
 * HostRequest, and Send writes it as a frame and blocks for one HostReply under a single deadline.
 * Login stores the session token that the other requests attach. Replies are checked for fields
 * that do not belong to their request kind. ConnectInstalledHost builds the Windows named-pipe
 * variant, which rechecks the host's identity through a delegate before each request.
 */
using System.IO.Pipes;
using System.Security.Principal;
using SELNOLIA.Core.Accounting;

namespace SELNOLIA.LocalClient;

public sealed class LocalInventoryClient : IInventoryReadClient, IDisposable
{
    /// <summary>
    /// Replies are read from hostOutput and requests are written to hostInput; the named-pipe
    /// client passes the same pipe for both.
    /// </summary>
    private readonly Stream hostOutput;
    private readonly Stream hostInput;
    private readonly TimeSpan timeout;
    /// <summary>
    /// Serializes all operations so one request and its reply finish before the next is written; C#
    /// locks are reentrant, so LoginCore can call Logout while holding it.
    /// </summary>
    private readonly object _sessionGate = new();
    /// <summary>
    /// Null for clients built with the public constructor, which therefore skip the peer check.
    /// </summary>
    private readonly Action? _verifyPeer;
    private string? _token;
    /// <summary>
    /// Never reset once set: every later Send throws IOException.
    /// </summary>
    private bool _unavailable;

    public LocalInventoryClient(Stream hostOutput, Stream hostInput, TimeSpan timeout)
        : this(hostOutput, hostInput, timeout, null) { }

    private LocalInventoryClient(
        Stream hostOutput,
        Stream hostInput,
        TimeSpan timeout,
        Action? verifyPeer
    )
    {
        this.hostOutput = hostOutput ?? throw new ArgumentNullException(nameof(hostOutput));
        this.hostInput = hostInput ?? throw new ArgumentNullException(nameof(hostInput));
        // The timeout must lie in (0, 2 minutes].
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        this.timeout = timeout;
        _verifyPeer = verifyPeer;
    }

    public static LocalInventoryClient ConnectInstalledHost(TimeSpan timeout)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        // The host identity is revalidated before every request below.
        WindowsHostIdentity.RequireService();
        var pipe = new NamedPipeClientStream(
            ".",
            "SELNOLIA.LocalHost.v1",
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            // Do not expose the interactive session token to SYSTEM.
            TokenImpersonationLevel.Identification
        );
        try
        {
            // Connect takes whole milliseconds, so the timeout is rounded up, for example 1.2 ms
            // becomes 2; the two-minute cap keeps the value within int.
            pipe.Connect(checked((int)Math.Ceiling(timeout.TotalMilliseconds)));
            WindowsHostIdentity.Require(pipe);
            return new LocalInventoryClient(
                pipe,
                pipe,
                timeout,
                () =>
                {
                    if (!OperatingSystem.IsWindows())
                        throw new PlatformNotSupportedException();
                    WindowsHostIdentity.Require(pipe);
                }
            );
        }
        catch
        {
            // Any failure to connect, verify or construct disposes the pipe and rethrows the
            // original exception.
            pipe.Dispose();
            throw;
        }
    }

    // If a round trip fails there may be unread bytes in the named pipe, so the
    // entire channel is retired rather than trusting a later request to
    // resynchronize it. Callers must create a new client to continue.
    public bool Login(string user, string password)
    {
        lock (_sessionGate)
            return LoginCore(user, password);
    }

    private bool LoginCore(string user, string password)
    {
        // Ends any current session first, so an earlier token is never left active on the host.
        Logout();
        _token = null;
        // Page 1 and size 100 only fill the paging fields that Inventory requests use.
        var response = Send(new HostRequest("Login", user, password, null, null, 1, 100));
        // A login reply carrying data throws as malformed, while a refusal (non-OK code or no
        // token) just returns false.
        if (response.Rows is not null || response.Cash is not null || response.Sales is not null)
            throw new InvalidDataException("Unexpected login payload.");
        if (response.Code != "OK" || response.Token is null)
            return false;
        _token = response.Token;
        return true;
    }

    public IReadOnlyList<InventoryRow> Read(string filter, int page, int pageSize)
    {
        lock (_sessionGate)
            return ReadCore(filter, page, pageSize);
    }

    private IReadOnlyList<InventoryRow> ReadCore(string filter, int page, int pageSize)
    {
        if (_token is null)
            throw new UnauthorizedAccessException("No local host session.");
        var response = Send(
            new HostRequest("Inventory", null, null, _token, filter, page, pageSize)
        );
        if (
            response.Code != "OK"
            || response.Rows is null
            || response.Token is not null
            || response.Cash is not null
            || response.Sales is not null
            || response.Identity is not null
        )
        {
            // A denial ends the session locally but, unlike a transport failure, leaves the
            // channel usable for a new Login.
            _token = null;
            throw new UnauthorizedAccessException("Local host denied inventory access.");
        }
        return response.Rows;
    }

    public CashRegisterSnapshot ExecuteCash(CashRegisterCommand command)
    {
        // Checked before locking, so malformed commands never reach the host.
        ArgumentNullException.ThrowIfNull(command);
        command.Validate();
        lock (_sessionGate)
        {
            if (_token is null)
                throw new UnauthorizedAccessException("No hay sesion del servidor.");
            var response = Send(
                new HostRequest("Cash", null, null, _token, null, 1, 100) { Cash = command }
            );
            // A Read command may get no snapshot back; every other kind needs one.
            if (
                response.Code != "OK"
                || response.Token is not null
                || response.Rows is not null
                || response.Sales is not null
                || response.Identity is not null
                || (command.Kind != "Read" && response.Cash is null)
            )
            {
                _token = null;
                throw new UnauthorizedAccessException("El servidor rechazo la operacion de caja.");
            }
            // Only Report commands may carry a closing receipt, which must be present and match
            // the returned snapshot.
            if (command.Kind == "Report")
            {
                var report =
                    response.Cash?.Report
                    ?? throw new InvalidDataException("Falta el comprobante del cierre.");
                report.Validate(response.Cash!);
            }
            else if (response.Cash?.Report is not null)
            {
                throw new InvalidDataException("Comprobante inesperado.");
            }
            return response.Cash!;
        }
    }

    public void Logout()
    {
        lock (_sessionGate)
        {
            // Clearing the token before sending means a failed Logout still leaves no session;
            // with no session nothing is sent, and the reply is not inspected.
            var token = _token;
            _token = null;
            if (token is not null)
                Send(new HostRequest("Logout", null, null, token, null, 1, 100));
        }
    }

    public SalesReadResult ReadSales(SalesReadQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        query.Validate();
        lock (_sessionGate)
        {
            if (_token is null)
                throw new UnauthorizedAccessException("No hay sesion del servidor.");
            try
            {
                var response = Send(
                    new HostRequest("SalesRead", null, null, _token, null, 1, 100)
                    {
                        Sales = query,
                    }
                );
                if (
                    response.Code != "OK"
                    || response.Sales is null
                    || response.Token is not null
                    || response.Rows is not null
                    || response.Cash is not null
                    || response.Identity is not null
                )
                    throw new UnauthorizedAccessException("El servidor rechazo la consulta de ventas.");
                response.Sales.Validate(query);
                return response.Sales;
            }
            catch
            {
                // Unlike Read and ExecuteCash, a rejection or a result failing validation here
                // also retires the channel.
                _token = null;
                _unavailable = true;
                throw;
            }
        }
    }

    private HostReply Send(HostRequest request)
    {
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        if (_unavailable)
            throw new IOException("Local host connection unavailable.");
        // One deadline covers the peer check, the write and the read together.
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            _verifyPeer?.Invoke();
            HostFrames.WriteAsync(hostInput, request, HostFrames.RequestLimit, cancellation.Token)
                .GetAwaiter()
                .GetResult();
            var reply = HostFrames
                .ReadAsync<HostReply>(hostOutput, HostFrames.ReplyLimit, cancellation.Token)
                .GetAwaiter()
                .GetResult();
            // This client only reads, so a reply reporting an inventory change is invalid.
            if (reply.InventoryChange is not null)
                throw new InvalidDataException("Unexpected inventory change response.");
            return reply;
        }
        catch
        {
            // Any exception, including a failed peer check, timeout, size or JSON error, lands
            // here.
            _token = null;
            _unavailable = true;
            throw;
        }
    }

    public void Dispose()
    {
        // Holding the lock makes Dispose wait for an in-flight request before the streams close.
        lock (_sessionGate)
        {
            _token = null;
            _unavailable = true;
            hostInput.Dispose();
            hostOutput.Dispose();
        }
    }
}
