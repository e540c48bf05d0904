/*
 * Keeps at most one inventory change command outstanding per workspace. ExecuteNewAsync validates
 * and records a new command, RetryPendingAsync resends the recorded one, and both go through
 * ExecuteAsync, which clears the record only after the result validates against the command and
 * branch. A single-permit semaphore rejects overlapping sends instead of queueing them. A lock
 * guards the flags and the generation token source. Calls must go SuspendAsync then RebindAsync:
 * suspension cancels the generation and waits out any send, and rebinding requires that drained
 * state before installing a fresh generation. Dispose cancels the generation and leaves the
 * instance suspended for good.
 */
using SELNOLIA.Core.Inventory;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

// Retains one request until an answer of the same branch and identifier arrives.
internal sealed class RemoteInventoryPendingChange : IRemoteWorkspaceParticipant, IDisposable
{
    private readonly object sync = new();
    /// <summary>
    /// One permit. ExecuteAsync tries it with a zero timeout, so a concurrent request throws, while
    /// SuspendAsync and RebindAsync wait for it.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    private readonly StationWorkspaceScope scope;
    private readonly Func<InventoryChangeCommand, CancellationToken, Task<InventoryChangeResult>> send;
    /// <summary>
    /// Written under the lock with Volatile so Pending can read it without locking. It stays set
    /// when a send fails or is cancelled, so it can be retried.
    /// </summary>
    private InventoryChangeCommand? pending;
    private bool suspended;
    /// <summary>
    /// Set only after SuspendAsync has taken the semaphore following suspension, proving no send is
    /// still running.
    /// </summary>
    private bool drained;
    private bool disposed;
    /// <summary>
    /// Cancelled on suspend and dispose to abort in-flight sends. RebindAsync replaces it, so
    /// tokens captured before a rebind stay cancelled.
    /// </summary>
    private CancellationTokenSource generation = new();

    /// <summary>
    /// binding.Current is resolved at each send, so a suspended binding makes the send throw
    /// instead of reaching an old session.
    /// </summary>
    internal RemoteInventoryPendingChange(RemoteWorkspaceSessionBinding binding) : this(
        binding.Scope,
        (command, cancellation) => binding.Current.ExecuteInventoryChangeAsync(command, cancellation))
    {
    }

    internal RemoteInventoryPendingChange(
        StationWorkspaceScope scope,
        Func<InventoryChangeCommand, CancellationToken, Task<InventoryChangeResult>> send)
    {
        this.scope = scope ?? throw new ArgumentNullException(nameof(scope));
        if (scope.BusinessScope is null)
            throw new UnauthorizedAccessException("Inventory workspace business binding unavailable.");
        this.send = send ?? throw new ArgumentNullException(nameof(send));
    }

    internal InventoryChangeCommand? Pending => Volatile.Read(ref pending);

    internal bool IsSuspended
    {
        get
        {
            lock (sync)
                return suspended || disposed;
        }
    }

    internal Task<InventoryChangeResult> ExecuteNewAsync(
        InventoryChangeCommand command,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Invalid input cannot alter the retained request.
        command.Validate();
        return ExecuteAsync(command, false, cancellation);
    }

    // Retries this workspace's unanswered request without accepting a replacement.
    internal Task<InventoryChangeResult> RetryPendingAsync(CancellationToken cancellation)
    {
        return ExecuteAsync(null, true, cancellation);
    }

    private async Task<InventoryChangeResult> ExecuteAsync(
        InventoryChangeCommand? command,
        bool retry,
        CancellationToken cancellation)
    {
        // Returns false at once if another operation holds the permit; an already-cancelled token
        // throws instead.
        if (!await operation.WaitAsync(0, cancellation))
            throw new InvalidOperationException("An inventory request is already in progress.");
        try
        {
            CancellationToken workspace;
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (suspended)
                    throw new UnauthorizedAccessException("Inventory workspace is suspended.");
                // A retry reuses the recorded command. A new command is refused while one is
                // recorded, so a request with an unknown outcome is never replaced.
                if (retry)
                    command = pending ?? throw new InvalidOperationException("No pending inventory request.");
                else if (pending is not null)
                    throw new InvalidOperationException("An inventory request still needs confirmation.");
                // Recorded before sending, so a send that throws or is cancelled leaves it
                // available to RetryPendingAsync.
                Volatile.Write(ref pending, command);
                workspace = generation.Token;
            }

            // Either caller cancellation or workspace suspension aborts the send.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, workspace);
            var result = await send(command!, linked.Token);
            // A send that completed despite cancellation is still treated as cancelled, keeping
            // the command pending.
            linked.Token.ThrowIfCancellationRequested();
            if (result is null)
                throw new InvalidDataException("Inventory confirmation unavailable.");
            // A result that fails validation against the command or this scope's branch throws and
            // leaves the command pending.
            result.Validate(command!, scope.Identity.BranchId);

            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // Suspension may outlive the server call and must reject this answer.
                if (suspended)
                    throw new UnauthorizedAccessException("Inventory workspace suspended before confirmation.");
                Volatile.Write(ref pending, null);
            }

            return result;
        }
        finally
        {
            operation.Release();
        }
    }

    public async Task SuspendAsync(CancellationToken cancellation)
    {
        CancellationTokenSource current;
        lock (sync)
        {
            // drained is reset because an earlier drain says nothing about sends started since the
            // last rebind.
            suspended = true;
            drained = false;
            current = generation;
        }

        current.Cancel();
        // Waits out a server call before declaring quiescence.
        await operation.WaitAsync(cancellation);
        try
        {
            lock (sync)
                drained = true;
        }
        finally
        {
            operation.Release();
        }
    }

    public async Task RebindAsync(StationDesktopSession session, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The scope and snapshot checks run before waiting on the semaphore, so a mismatched or
        // failing session changes nothing.
        scope.RequireMatch(session.Scope);
        _ = session.Snapshot;
        await operation.WaitAsync(cancellation);
        try
        {
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // Rebinding without a completed SuspendAsync, including a second rebind in a row,
                // throws.
                if (!suspended || !drained)
                    throw new InvalidOperationException("Inventory workspace must finish suspension before rebinding.");
                generation.Dispose();
                generation = new CancellationTokenSource();
                suspended = false;
                drained = false;
            }
        }
        finally
        {
            operation.Release();
        }
    }

    public void Dispose()
    {
        CancellationTokenSource current;
        lock (sync)
        {
            if (disposed)
                return;
            disposed = true;
            suspended = true;
            current = generation;
        }
        // The semaphore is not awaited here. An in-flight send ends through cancellation or the
        // disposed check after it returns.
        current.Cancel();
    }
}
