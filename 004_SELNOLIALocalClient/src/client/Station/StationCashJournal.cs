/*
 * Keeps at most one cash-register write request on disk for each server, station and account, so
 * that an interrupted request can be resent or its result recovered. StationCashWorkflow records
 * the command as Pending with Begin, sends it through the business client, and then stores the
 * server's snapshot as Confirmed with Confirm. Acknowledge deletes the file once a confirmed
 * result has been consumed. Each journal call holds an exclusive lock file, and the receipt is
 * encrypted with DPAPI for the current Windows user, using entropy bound to the same identity.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELNOLIA.Core.Accounting;
namespace SELNOLIA.LocalClient;

/// <summary>
/// Validate requires Schema 1, and requires State to be "Pending" with a null Result or "Confirmed"
/// with a non-null Result.
/// </summary>
public sealed record StationCashReceipt(int Schema, Guid ServerId,
    Guid StationId, RemoteSessionIdentity Identity, string State,
    CashRegisterCommand Command, CashRegisterSnapshot? Result)
{
    /// <summary>
    /// Only the state and request id are printed, so identity, command contents and result stay out
    /// of any text produced from a receipt.
    /// </summary>
    public override string ToString() =>
        $"StationCashReceipt {{ State = {State}, RequestId = {Command.RequestId} }}";
}

[SupportedOSPlatform("windows")]
public sealed class StationCashJournal
{
    /// <summary>
    /// Only WriteHeld uses these options here; with MaxDepth set, serialization throws if a receipt
    /// nests deeper than 8 levels.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        MaxDepth = 8, UnmappedMemberHandling =
            System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    private readonly Guid serverId, stationId;
    private readonly string path;
    /// <summary>
    /// SHA-256 of a label plus the server, station, company, branch and user ids, so a file
    /// protected under one scope fails to unprotect under another scope's entropy.
    /// </summary>
    private readonly byte[] entropy;

    public RemoteSessionIdentity Identity { get; }
    public Guid ServerId => serverId;
    public Guid StationId => stationId;

    /// <summary>
    /// The path is derived from the same ids as the entropy: for example, company 3, branch 7 and
    /// user 12 give cash-3-7-12.bin under folders named by the server and station ids in "N" form
    /// (32 hex digits, no hyphens).
    /// </summary>
    public StationCashJournal(Guid serverId, Guid stationId,
        RemoteSessionIdentity identity)
    {
        if (serverId == Guid.Empty || stationId == Guid.Empty)
            throw new ArgumentException("Station identity required.");
        if (identity is null || identity.UserId <= 0 ||
            identity.CompanyId <= 0 || identity.BranchId <= 0)
            throw new ArgumentException("Authenticated account scope required.");
        Identity = identity; this.serverId = serverId; this.stationId = stationId;
        path = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "RENTATRO",
            "SELNOLIA Station", serverId.ToString("N"), stationId.ToString("N"),
            $"cash-{identity.CompanyId}-{identity.BranchId}-{identity.UserId}.bin");
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
            "SELNOLIA.Station.Cash.v1:" + serverId.ToString("N") + ":" +
            stationId.ToString("N") + $":{identity.CompanyId}:{identity.BranchId}:{identity.UserId}"));
    }

    /// <summary>
    /// Returns null when no journal file exists; otherwise returns the decrypted and validated
    /// receipt, which may be pending or confirmed.
    /// </summary>
    public StationCashReceipt? Read()
    {
        using var _ = Lock();
        return ReadHeld();
    }

    public void Begin(CashRegisterCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        command.Validate();
        // Read and Report commands are refused here and again in Validate, so only write commands
        // are journaled.
        if (command.Kind is "Read" or "Report")
            throw new ArgumentException("A read is not a recoverable write.");
        using var _ = Lock();
        // The emptiness check and the write run under one lock, so two callers cannot both see an
        // empty journal and both begin.
        if (ReadHeld() is not null)
            throw new InvalidOperationException(
                "Resuelva o confirme la solicitud anterior antes de otra operacion.");
        WriteHeld(new StationCashReceipt(1, serverId, stationId, Identity,
            "Pending", command, null), replace: false);
    }

    /// <summary>
    /// The given command must compare equal to the stored one. If the request is already confirmed,
    /// the stored result is returned and the new result is ignored, so a repeated reply cannot
    /// overwrite it.
    /// </summary>
    public CashRegisterSnapshot Confirm(CashRegisterCommand command,
        CashRegisterSnapshot result)
    {
        ArgumentNullException.ThrowIfNull(command); ArgumentNullException.ThrowIfNull(result);
        using var _ = Lock();
        var pending = ReadHeld() ?? throw new InvalidDataException(
            "Missing pending cash request.");
        if (pending.Command != command) throw new UnauthorizedAccessException(
            "Cash confirmation belongs to a different request.");
        if (pending.State == "Confirmed") return pending.Result!;
        var confirmed = pending with { State = "Confirmed", Result = result };
        // Checks that the result's user and branch match this identity and, when the result has no
        // Report, that its cash id matches the command's cash id.
        Validate(confirmed);
        WriteHeld(confirmed, replace: true);
        return result;
    }

    /// <summary>
    /// Deletes the file only for a Confirmed receipt with the same request id; a Pending receipt
    /// stays, because the server outcome is still unknown.
    /// </summary>
    public void Acknowledge(Guid requestId)
    {
        using var _ = Lock();
        var confirmed = ReadHeld() ?? throw new InvalidDataException(
            "Missing confirmed cash receipt.");
        if (confirmed.State != "Confirmed" || confirmed.Command.RequestId != requestId)
            throw new UnauthorizedAccessException(
                "An uncertain cash request cannot be discarded as confirmed.");
        RequireNativePath(path); File.Delete(path);
    }

    /// <summary>
    /// Because the lock file is opened with FileShare.None, a second opener in any process gets an
    /// IOException instead of waiting. The caller releases the lock by disposing the returned
    /// stream.
    /// </summary>
    private FileStream Lock()
    {
        RequireNativePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Checked again after CreateDirectory, since folders that did not exist before were
        // skipped by the first walk and can only now be inspected.
        RequireNativePath(path); RequireNativePath(path + ".lock");
        return new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private StationCashReceipt? ReadHeld()
    {
        RequireNativePath(path);
        FileStream stream;
        try { stream = new(path, FileMode
                .Open, FileAccess.Read, FileShare.Read); }
        catch (FileNotFoundException) { return null; }
        using (stream) {
            // An empty file is rejected as invalid rather than treated as absent; 65,536 bytes
            // caps both the read and the decoded frame.
            if (stream.Length is < 1 or > 65_536)
                throw new InvalidDataException("Invalid cash journal size.");
            var encrypted = new byte[(int)stream.Length];
            stream.ReadExactly(encrypted);
            // Unprotect throws if the entropy or the Windows user differs from those used by
            // Protect.
            var packed = ProtectedData.Unprotect(encrypted, entropy,
                DataProtectionScope.CurrentUser);
            // The decrypted bytes are zeroed whether decoding and validation succeed or throw.
            try {
                var receipt = HostFrames.Decode<StationCashReceipt>(packed, 65_536); Validate(receipt); return receipt;
            }
            finally { CryptographicOperations.ZeroMemory(packed); }
        }
    }

    private void Validate(StationCashReceipt receipt)
    {
        if (receipt.Schema != 1 || receipt.ServerId != serverId ||
            receipt.StationId != stationId || receipt.Identity != Identity ||
            receipt.State is not ("Pending" or "Confirmed") || receipt.Command is null ||
            receipt.Command.Kind is "Read" or "Report")
            throw new InvalidDataException("Invalid cash recovery identity.");
        receipt.Command.Validate();
        // A pending receipt must carry no result, and a confirmed receipt must carry one.
        if (receipt.State == "Pending"
            ? receipt.Result is not null : receipt.Result is null)
            throw new InvalidDataException("Invalid cash recovery state.");
        if (receipt.Result is { } result && (result.CashId <= 0 ||
            result.UserId != Identity.UserId || result.BranchId != Identity.BranchId ||
            result.State is not ("Abierta" or "Cerrada") ||
            (result.Report is null && receipt.Command.CashId is { } cashId &&
                cashId != result.CashId)))
            throw new InvalidDataException("Cash receipt identity mismatch.");
    }

    /// <summary>
    /// Writes to a uniquely named temporary file with write-through and a flush to disk, then moves
    /// it into place. Replace swaps it over the existing file; otherwise File.Move with overwrite
    /// false fails if a file already exists. The finally block removes any temporary file that was
    /// left behind.
    /// </summary>
    private void WriteHeld(StationCashReceipt receipt, bool replace)
    {
        Validate(receipt);
        var json = JsonSerializer.SerializeToUtf8Bytes(receipt, Json);
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(json, entropy,
            DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(json); }
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try {
            using (var file = new FileStream(pending, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough)) {
                file.Write(encrypted); file.Flush(flushToDisk: true);
            }
            RequireNativePath(path);
            if (replace) File.Replace(pending, path, null); else File.Move(pending, path, false);
        } finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    /// <summary>
    /// Walks from the full path up to the root and throws if any existing component has the
    /// ReparsePoint attribute; components that do not exist are skipped.
    /// </summary>
    private static void RequireNativePath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
            try {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("Cash recovery path cannot contain links.");
            } catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
    }
}

/// <summary>
/// The semaphore lets this instance run one operation at a time across the whole network round
/// trip, whereas the file lock covers only each single journal call.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StationCashWorkflow
{
    private StationBusinessClient client; private StationCashJournal journal;
    private readonly SemaphoreSlim gate;
    public StationCashWorkflow(StationBusinessClient client, StationCashJournal journal)
        { this.client = client; this.journal = journal; gate = new(1, 1); }

    /// <summary>
    /// The journal is written before the request is sent. If sending fails, is cancelled or the
    /// process stops, a Pending receipt remains for ResumeAsync.
    /// </summary>
    public async Task<CashRegisterSnapshot> ExecuteNewAsync(CashRegisterCommand command,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(command); command.Validate();
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            RequireIdentity(); cancellation.ThrowIfCancellationRequested();
            journal.Begin(command); return await SendRetainedAsync(command, cancellation).ConfigureAwait(false);
        } finally { gate.Release(); }
    }

    /// <summary>
    /// A confirmed receipt returns its stored result without contacting the server; a pending one
    /// resends the same stored command.
    /// </summary>
    public async Task<CashRegisterSnapshot> ResumeAsync(CancellationToken cancellation)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            RequireIdentity(); var pending = journal.Read()
                ?? throw new InvalidOperationException("No hay una solicitud de caja pendiente.");
            if (pending.State == "Confirmed") return pending.Result!;
            cancellation.ThrowIfCancellationRequested();
            return await SendRetainedAsync(pending.Command, cancellation).ConfigureAwait(false);
        } finally { gate.Release(); }
    }

    private async Task<CashRegisterSnapshot> SendRetainedAsync(CashRegisterCommand command,
        CancellationToken cancellation)
    {
        // A null reply throws before Confirm, leaving the receipt Pending.
        var result = await client.ExecuteCashAsync(command, cancellation).ConfigureAwait(false)
            ?? throw new InvalidDataException("Falta la confirmacion del servidor.");
        return journal.Confirm(command, result);
    }

    /// <summary>
    /// The client must currently be connected with the same identity, server and station that the
    /// journal was created for.
    /// </summary>
    private void RequireIdentity()
    {
        if (client.Identity is null || !client.Identity.Equals(journal.Identity) ||
            client.ServerId != journal.ServerId || client.StationId != journal.StationId)
            throw new UnauthorizedAccessException(
                "Vuelva a conectarse al servidor desde la estacion, cuenta y sucursal de la solicitud pendiente.");
    }
}
