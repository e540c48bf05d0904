/*
 * Checks whether a host-supplied database connection can be opened and can answer SELECT 1, and
 * reports the outcome as a result record with a Spanish message. Bind installs a connection
 * factory and an authorization callback together as one binding, and Revoke clears it. Both change
 * a version counter under a lock, then revoke the replaced binding outside that lock. ProbeAsync
 * snapshots the binding and version, registers as a user of that binding, and rechecks both after
 * the query, so a probe that overlaps a rebind or revoke reports a changed session.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Selnolia.NetworkManager.Wpf;

/// <summary>Comprobación simple y read-only de una política SQL ya tutelada por SELNOLIA.</summary>
public sealed class SelnoliaHostSqlBridge
{
    private readonly object _sync = new();
    private HostBinding? _binding;
    private int _version;

    /// <summary>
    /// Registra una fábrica de conexiones y una autorización. No se aceptan cadenas de conexión;
    /// la fábrica debe devolver una conexión cerrada.
    /// </summary>
    public void Bind(Func<DbConnection> createConnection, Func<bool> canAccess)
    {
        ArgumentNullException.ThrowIfNull(createConnection);
        ArgumentNullException.ThrowIfNull(canAccess);

        HostBinding? previous;
        lock (_sync)
        {
            previous = _binding;
            _binding = new HostBinding(createConnection, canAccess);
            // Each Bind or Revoke changes the version, so any probe that started before it fails
            // its check after the query.
            _version++;
        }

        // Cancelling outside the lock means that cancellation callbacks registered on the old
        // token do not run while _sync is held.
        previous?.Revoke();
    }

    public void Revoke()
    {
        HostBinding? previous;
        lock (_sync)
        {
            previous = _binding;
            _binding = null;
            _version++;
        }

        previous?.Revoke();
    }

    public async Task<SqlConnectivityResult> ProbeAsync(CancellationToken cancellationToken = default)
    {
        HostBinding? binding;
        int version;
        lock (_sync)
        {
            binding = _binding;
            version = _version;
            // The probe registers as a user in the same lock as the snapshot, so a later revoke of
            // this binding sees a nonzero count and leaves Stop undisposed while the probe still
            // needs it.
            binding?.AddUser();
        }
        if (binding is null)
        {
            return new SqlConnectivityResult(false, "SELNOLIA no ha autorizado el acceso SQL.", null);
        }

        // In the catch blocks, cancellation by the caller is rethrown, while revoke, timeout and
        // any other exception each become a failed result.
        try
        {
            if (!SafeAuthorized(binding.CanAccess)) { return new SqlConnectivityResult(false, "SELNOLIA no ha autorizado el acceso SQL.", null); }
            // The linked token ends the probe on caller cancellation, on revoke of this binding,
            // or after 8 seconds, whichever comes first.
            using var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, binding.Stop.Token);
            scope.CancelAfter(TimeSpan.FromSeconds(8));
            var token = scope.Token;
            token.ThrowIfCancellationRequested();
            DbConnection? connection = null;
            try
            {
                connection = binding.CreateConnection() ?? throw new InvalidOperationException("SELNOLIA no proporcionó conexión SQL.");
                // An already open connection is refused because the finally block disposes
                // whatever the factory returned.
                if (connection.State != ConnectionState.Closed) { throw new InvalidOperationException("El proveedor debe crear una conexión cerrada."); }
                await connection.OpenAsync(token).ConfigureAwait(false);
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT 1";
                command.CommandTimeout = 5;
                var scalar = await command.ExecuteScalarAsync(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                if (version != Volatile.Read(ref _version) || !ReferenceEquals(binding, Volatile.Read(ref _binding)) || !SafeAuthorized(binding.CanAccess))
                {
                    return new SqlConnectivityResult(false, "La sesión de SELNOLIA cambió durante la comprobación.", null);
                }
                // A provider's numeric 1, for example a long, converts to 1. A null scalar
                // converts to 0 and reports a bad response, while a value that cannot be converted
                // throws into the generic catch.
                return Convert.ToInt32(scalar) == 1
                    ? new SqlConnectivityResult(true, "Conexión SQL de SELNOLIA comprobada (solo lectura).", null)
                    : new SqlConnectivityResult(false, "El servidor SQL no respondió correctamente.", null);
            }
            finally
            {
                if (connection is not null)
                {
                    await connection.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (binding.Stop.IsCancellationRequested) { return new SqlConnectivityResult(false, "Sesión de SELNOLIA revocada durante la comprobación SQL.", null); }
        catch (OperationCanceledException) { return new SqlConnectivityResult(false, "Tiempo agotado al comprobar la conexión SQL de SELNOLIA.", null); }
        catch (Exception) { return new SqlConnectivityResult(false, "No se pudo comprobar la conexión SQL existente de SELNOLIA.", null); }
        finally
        {
            // This release runs on every path after AddUser, including the early unauthorized
            // return.
            binding.ReleaseUser();
        }
    }

    private static bool SafeAuthorized(Func<bool> authorize)
    {
        // A callback that throws counts as denial.
        try { return authorize(); } catch { return false; }
    }

    private sealed class HostBinding(Func<DbConnection> factory, Func<bool> permitted)
    {
        private int _users;
        private int _revoked;
        public CancellationTokenSource Stop { get; } = new();
        public Func<DbConnection> CreateConnection { get; } = factory;
        public Func<bool> CanAccess { get; } = permitted;
        public void AddUser() => Interlocked.Increment(ref _users);
        public void ReleaseUser()
        {
            // Disposal happens here only if Revoke already ran while users remained.
            if (Interlocked.Decrement(ref _users) == 0x0 && Volatile.Read(ref _revoked) != 0x0)
            {
                Stop.Dispose();
            }
        }
        public void Revoke()
        {
            // The exchange makes revoking idempotent, so only the first call cancels Stop and
            // possibly disposes it.
            if (Interlocked.Exchange(ref _revoked, 1) != 0x0) { return; }
            Stop.Cancel();
            if (Volatile.Read(ref _users) == 0x0) { Stop.Dispose(); }
        }
    }
}

/// <summary>Resultado de la comprobación de conectividad SQL.</summary>
public sealed record SqlConnectivityResult(bool Connected, string Message, string? Database);
