/*
 * Keeps a persistent, lock-guarded registry of terminal devices that pair with this server, using
 * a JSON file of records and an append-only JSON-lines audit log. A terminal calls Request and
 * gets a one-time claim secret for a Pending record. An administrator's Change approves it, which
 * creates a random token, stores its hash and keeps a DPAPI-sealed copy. The terminal then uses
 * Claim with its secret to fetch that token, and Confirm to drop the sealed copy. Verify checks
 * the token on later calls. Every mutation persists the whole dictionary and restores the
 * in-memory state if the write throws.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;

namespace SELNOLIA.AutoNet.Server;
public sealed class PairingRegistry
{
    private readonly string _storePath, _auditPath;
    private readonly byte[] _entropy;
    private readonly ILogger<PairingRegistry> _log;
    /// <summary>
    /// Guards _records and every file write or read, so persisted state and memory change together.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Record> _records = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Status holds only "Pending", "Approved" or "Revoked" (the constructor rejects others).
    /// Secrets are stored only as SHA-256 hex hashes. SealedPendingToken is non-null only between
    /// approval and confirmation.
    /// </summary>
    public sealed class Record { public string DeviceId { get; set; } = ""; public string DeviceName { get; set; } = ""; public string Status { get; set; } = "Pending"; public DateTimeOffset RequestedUtc { get; set; } public DateTimeOffset? LastSeenUtc { get; set; } public string ClaimHash { get; set; } = ""; public string? RecoveryHash { get; set; } public string? TokenHash { get; set; } public string? SealedPendingToken { get; set; } public Record Copy() => (Record)MemberwiseClone(); }
    public sealed record AuditEntry(DateTimeOffset TimestampUtc, string Action, string TerminalId, string Actor, string Reason);
    public enum ChangeResult { Updated, NotFound, Conflict }
    [SupportedOSPlatform("windows")]
    public PairingRegistry(AutoNetOptions opt, ILogger<PairingRegistry> log)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows DPAPI is required.");
        _log = log;
        // The entropy is bound to ServerId, so a sealed token only opens on the same machine with
        // the same ServerId.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Server:" + opt.ServerId));
        string root = string.IsNullOrWhiteSpace(opt.StorageDirectory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENTATRO", "SELNOLIA", "AutoNet", opt.ServerId) : Path.GetFullPath(opt.StorageDirectory);
        Directory.CreateDirectory(root); _storePath = Path.Combine(root, "authorized-devices.json"); _auditPath = Path.Combine(root, "audit.jsonl");
        if (!File.Exists(_storePath)) return;
        var list = JsonSerializer.Deserialize<List<Record>>(File.ReadAllText(_storePath)) ?? throw new InvalidDataException("The authorization file is empty.");
        foreach (var r in list)
        {
            // Ids are keyed by their canonical GUID form, so two spellings of one GUID count as
            // duplicates and stop startup.
            if (!Canonical(r.DeviceId, out var id) || string.IsNullOrWhiteSpace(r.DeviceName) || r.DeviceName.Length > 80 || r.Status is not ("Pending" or "Approved" or "Revoked") || !_records.TryAdd(id, r)) throw new InvalidDataException("Invalid or duplicate device in authorization file; refusing to start.");
            // An approved record without a token hash could never verify, so the file is treated
            // as corrupt.
            if (r.Status == "Approved" && string.IsNullOrWhiteSpace(r.TokenHash)) throw new InvalidDataException("Approved device has no token hash; refusing to start.");
        }
    }
    /// <summary>
    /// Rejects unparsable ids and the empty GUID, then normalises to lowercase hyphenated "D" form
    /// for consistent dictionary keys.
    /// </summary>
    private static bool Canonical(string id, out string normalized) { normalized = ""; if (!Guid.TryParse(id, out var g) || g == Guid.Empty) return false; normalized = g.ToString("D"); return true; }
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Returns false for a blank or non-hex stored hash. FixedTimeEquals compares without early
    /// exit and returns false on a length mismatch.
    /// </summary>
    private static bool EqualsHash(string? one, string other) { if (string.IsNullOrWhiteSpace(one)) return false; try { return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(one), Convert.FromHexString(other)); } catch (FormatException) { return false; } }
    private string Seal(string token) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), _entropy, DataProtectionScope.LocalMachine));
    private string Open(string sealedToken) => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedToken), _entropy, DataProtectionScope.LocalMachine));
    public PairResult Request(string id, string name)
    {
        if (!Canonical(id, out id) || string.IsNullOrWhiteSpace(name) || name.Length > 80) return new(id ?? "", "", "InvalidRequest");
        lock (_gate)
        {
            // A non-revoked record younger than 24 hours blocks a new request. For example, a
            // Pending request 30 hours old may be replaced.
            if (_records.TryGetValue(id, out var r) && r.Status != "Revoked" && DateTimeOffset.UtcNow - r.RequestedUtc <= TimeSpan.FromHours(24)) return new(id, "", "AlreadyRegistered");
            // An approved record is never replaced, however old.
            if (r is { Status: "Approved" }) return new(id, "", "AlreadyRegistered");
            string claim = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // The previous record is copied before replacement so a failed write can restore it.
            // The claim secret also seeds RecoveryHash.
            var next = new Record { DeviceId = id, DeviceName = name.Trim(), Status = "Pending", RequestedUtc = DateTimeOffset.UtcNow, ClaimHash = Hash(claim), RecoveryHash = Hash(claim) }; var previous = r?.Copy(); _records[id] = next;
            try { Persist(); } catch { if (previous is null) _records.Remove(id); else _records[id] = previous; throw; }
            Audit("Requested", id, "terminal", "New pairing request"); return new(id, claim, "Pending");
        }
    }
    public ClaimResult? Claim(string id, string claimSecret)
    {
        if (!Canonical(id, out id) || string.IsNullOrWhiteSpace(claimSecret) || claimSecret.Length > 512) return null;
        lock (_gate)
        {
            // Either the current claim secret or the recovery secret unlocks status. After
            // revocation ClaimHash is empty, so only the recovery hash can match.
            if (!_records.TryGetValue(id, out var r) || (!EqualsHash(r.ClaimHash, Hash(claimSecret)) && !EqualsHash(r.RecoveryHash, Hash(claimSecret)))) return null;
            if (r.Status == "Revoked") return new("Revoked", null);
            if (r.Status == "Pending" && DateTimeOffset.UtcNow - r.RequestedUtc > TimeSpan.FromHours(24)) return new("Expired", null);
            if (r.Status == "Pending") return new("Pending", null);
            // The token is returned only while the sealed copy exists. After Confirm clears it,
            // the token cannot be fetched again.
            return r.SealedPendingToken is null ? new("AlreadyClaimed", null) : new("Approved", Open(r.SealedPendingToken));
        }
    }
    public bool Confirm(string id, string token)
    {
        if (!Canonical(id, out id) || string.IsNullOrWhiteSpace(token) || token.Length > 512) return false;
        lock (_gate)
        {
            if (!_records.TryGetValue(id, out var r) || r.Status != "Approved" || !EqualsHash(r.TokenHash, Hash(token))) return false;
            // Repeated confirmation is idempotent and does not write or audit again.
            if (r.SealedPendingToken is null) return true;
            string previous = r.SealedPendingToken; r.SealedPendingToken = null;
            try { Persist(); } catch { r.SealedPendingToken = previous; throw; }
            Audit("Confirmed", id, "terminal", "Credential saved on terminal"); return true;
        }
    }
    public ChangeResult Change(string id, bool approve, string reason, string actor)
    {
        if (!Canonical(id, out id)) return ChangeResult.NotFound;
        lock (_gate)
        {
            if (!_records.TryGetValue(id, out var r)) return ChangeResult.NotFound;
            // Approval is allowed from Pending or Revoked, and revocation only from Approved.
            // Anything else is a conflict.
            if ((approve && r.Status is not ("Pending" or "Revoked")) || (!approve && r.Status != "Approved")) return ChangeResult.Conflict;
            var previous = r.Copy();
            // RecoveryHash is left as is, so a revoked device re-approved later can claim the new
            // token with its old recovery secret.
            if (approve) { string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)); r.TokenHash = Hash(token); r.SealedPendingToken = Seal(token); r.Status = "Approved"; }
            else { if (string.IsNullOrEmpty(r.RecoveryHash)) r.RecoveryHash = r.TokenHash; r.TokenHash = null; r.SealedPendingToken = null; r.ClaimHash = ""; r.Status = "Revoked"; }
            // The mutations above were in place, so swapping in the pre-change copy undoes them.
            try { Persist(); } catch { _records[id] = previous; throw; }
            Audit(approve ? "Approved" : "Revoked", id, actor, reason); return ChangeResult.Updated;
        }
    }
    public void PrepareLegacyRecovery(string id, string previousSqlPassword)
    {
        if (!Canonical(id, out id) || string.IsNullOrEmpty(previousSqlPassword)) throw new ArgumentException();
        lock (_gate)
        {
            // Only a revoked record without a recovery hash is changed. Otherwise the call does
            // nothing.
            if (!_records.TryGetValue(id, out var r) || r.Status != "Revoked" || !string.IsNullOrEmpty(r.RecoveryHash)) return;
            r.RecoveryHash = Hash(previousSqlPassword); try { Persist(); } catch { r.RecoveryHash = null; throw; }
        }
    }
    public bool Verify(string id, string token, bool heartbeat = false)
    {
        if (!Canonical(id, out id) || string.IsNullOrWhiteSpace(token) || token.Length > 512) return false;
        lock (_gate)
        {
            if (!_records.TryGetValue(id, out var r) || r.Status != "Approved" || !EqualsHash(r.TokenHash, Hash(token))) return false;
            // LastSeenUtc is written at most once per 60 seconds. Heartbeats at 0 s, 30 s and 61 s
            // cause writes only at 0 s and 61 s.
            if (heartbeat && (r.LastSeenUtc is null || DateTimeOffset.UtcNow - r.LastSeenUtc > TimeSpan.FromSeconds(60))) { var previous = r.LastSeenUtc; r.LastSeenUtc = DateTimeOffset.UtcNow; try { Persist(); } catch { r.LastSeenUtc = previous; throw; } }
            return true;
        }
    }
    public DeviceInfo[] List() { lock (_gate) return _records.Values.Select(r => new DeviceInfo(r.DeviceId, r.DeviceName, r.Status, r.RequestedUtc, r.LastSeenUtc)).OrderByDescending(r => r.RequestedUtc).ToArray(); }
    /// <summary>
    /// Returns at most the last 1000 entries, newest first. One malformed line makes the whole read
    /// throw.
    /// </summary>
    public IReadOnlyList<AuditEntry> ReadAudit() { lock (_gate) return File.Exists(_auditPath) ? File.ReadLines(_auditPath).TakeLast(1000).Select(line => JsonSerializer.Deserialize<AuditEntry>(line) ?? throw new InvalidDataException("Audit line is invalid.")).Reverse().ToArray() : []; }
    private void Persist()
    {
        // A unique temporary name with CreateNew avoids overwriting a leftover temp file.
        string temp = _storePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Records are sorted by id for stable output. Flush(true) and WriteThrough push data to
        // disk before the move replaces the store in one step.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough)) { JsonSerializer.Serialize(stream, _records.Values.OrderBy(x => x.DeviceId).ToArray(), Json); stream.Flush(true); } File.Move(temp, _storePath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Audit failures are only logged, so a state change already persisted is not reported as
    /// failed.
    /// </summary>
    private void Audit(string action, string id, string actor, string reason) { try { var entry = new AuditEntry(DateTimeOffset.UtcNow, action, id, actor, reason); File.AppendAllText(_auditPath, JsonSerializer.Serialize(entry) + Environment.NewLine); } catch (Exception ex) { _log.LogError(ex, "Could not append security audit for {DeviceId}", id); } }
}
