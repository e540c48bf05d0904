/*
 * Enforces the JSON contract for local-host preparation requests and replies, throwing
 * InvalidDataException on the violations it detects. DecodeRequest and DecodeReply first pin the
 * exact set of JSON property names, using ordinal matching and rejecting duplicates. They then
 * deserialize and pass the object to Validate or ValidateReply. DecodeReply also checks that the
 * reply code answers the requested operation. DecodeExportedTrust turns the base64 trust payload
 * into a ServerTrustBundle, both inside reply validation and for the final business-name
 * comparison.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using SELNOLIA.Core;
namespace SELNOLIA.LocalClient;
public sealed record StationEnrollmentStatus(int Port, IReadOnlyList<PendingStationView> Pending, IReadOnlyList<RegisteredStationView> Registered);
/// <summary>
/// TrustBundle and Enrollment are left out of the JSON when null, while a null Status is still
/// written; this is why DecodeReply's exact field sets include those two names only for trust
/// export and enrollment inspection.
/// </summary>
public sealed record ServerPreparationReply(int Schema, string Code, Guid ServerId, string? PublicKeySha256 = null, ServerPreparationStatus? Status = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? TrustBundle = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] StationEnrollmentStatus? Enrollment = null);
public static class ServerPreparationProtocol
{
    public const string PipeName = "SELNOLIA.LocalHost.Preparation.v1";
    public const int FrameLimit = 2 * 1024;
    /// <summary>
    /// The 21848-character trust payload cap in DecodeExportedTrust stays below this 24,576 limit.
    /// </summary>
    public const int ReplyFrameLimit = 24 * 1024;
    public const byte ReceiptAcknowledgement = 6;
    /// <summary>
    /// Validates a request's content, and is also reused by DecodeReply and by the INSPECTED status
    /// check. For pairing, a 16-character password made only of "ab" repeated has 2 distinct
    /// characters and fails the rule of at least 8 distinct characters; surrogates are refused, so
    /// only BMP characters pass.
    /// </summary>
    public static void Validate(ServerPreparationRequest request)
    {
        // DisplayName must already be trimmed, so " Shop" fails, and control or Unicode format
        // characters are refused even when the length is within 80.
        if (request.Schema != 1
            || request.Operation is not ("PrepareServer" or "RecoverServer" or "RevokeStation" or "CheckPreparation" or "InspectPreparation" or "PreparePairing" or "RecoverPairing" or "StopEnrollment" or "ApproveStation" or "PrepareNetworkCertificates" or "RecoverNetworkCertificates" or "ExportPublicTrust" or "InspectEnrollment" or "StartEnrollment")
            || request.ServerId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.DisplayName)
            || request.DisplayName.Length > 80
            || request.DisplayName != request.DisplayName.Trim()
            || request.DisplayName.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
            throw new InvalidDataException("Invalid server preparation request.");
        // A pairing password is mandatory for pairing preparation and is forbidden elsewhere.
        if ((request.Operation is "PreparePairing" or "RecoverPairing")
            ? request.PairingPassword is not { Length: >= 16 and <= 128 } || request.PairingPassword.Any(c => char.IsControl(c) || char.IsSurrogate(c)) || request.PairingPassword.Distinct().Count() < 8
            : request.PairingPassword is not null)
            throw new InvalidDataException("Invalid pairing preparation credential.");
        // Station must be present exactly for ApproveStation and RevokeStation; && binds tighter
        // than ||, so the Id and hash checks run only when Station is non-null. Approve needs 64
        // uppercase hex characters (a lowercase "a" fails), and Revoke needs a null hash.
        if ((request.Operation is "ApproveStation" or "RevokeStation") != (request.Station is not null)
            || request.Station is { Id: var stationId, RequestSha256: var requestSha }
            && (stationId == Guid.Empty
                || (request.Operation == "ApproveStation"
                    ? requestSha?.Length != 64 || request.Station.RequestSha256!.Any(c => c is not (>= '0' and <= '9' or >= 'A' and <= 'F'))
                    : requestSha is not null)))
            throw new InvalidDataException("Invalid station administration command.");
    }
    // Decode the exact bounded request.
    public static ServerPreparationRequest DecodeRequest(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid preparation frame.");
        var fields = new HashSet<string>(StringComparer.Ordinal);
        // Only the six known names are allowed, and a repeated name is rejected here before
        // deserialization sees it.
        foreach (var field in element.EnumerateObject())
            if (field.Name is not ("Schema" or "Operation" or "ServerId" or "DisplayName" or "PairingPassword" or "Station") || !fields.Add(field.Name)) throw new InvalidDataException("Unknown or duplicate preparation field.");
        var request = element.Deserialize<ServerPreparationRequest>() ?? throw new InvalidDataException("Missing preparation request.");
        // Validate runs before the field count, so content errors surface with their own message.
        Validate(request);
        bool pairing = request.Operation is "PreparePairing" or "RecoverPairing";
        bool station = request.Operation is "ApproveStation" or "RevokeStation";
        // Four base fields are always required, plus one per optional part. PreparePairing needs
        // 4+1=5 fields including PairingPassword. An explicit "PairingPassword": null on another
        // operation passes Validate but fails here because the name was present.
        if (fields.Count != 4 + (pairing ? 1 : 0) + (station ? 1 : 0) || fields.Contains("PairingPassword") != pairing || fields.Contains("Station") != station) throw new InvalidDataException("Missing or unexpected preparation field.");
        // The Station object must carry both names, so RevokeStation has to send "RequestSha256":
        // null explicitly.
        if (station) RequireFields(element.GetProperty("Station"), "Id", "RequestSha256");
        return request;
    }
    public static void ValidateReply(ServerPreparationReply reply, Guid requestedId)
    {
        // A public key hash appears only with PREPARED, as 64 uppercase hex characters; every
        // other code must carry null.
        if (reply.Schema != 1 || reply.ServerId != requestedId || reply.Code is not ("PREPARED" or "DENIED" or "STATE_BLOCKED" or "AVAILABLE" or "INSPECTED" or "PAIRING_PREPARED" or "NETWORK_PREPARED" or "STATION_APPROVED" or "TRUST_EXPORTED" or "ENROLLMENT_STARTED" or "ENROLLMENT_STOPPED" or "ENROLLMENT_INSPECTED" or "STATION_REVOKED")
            || (reply.Code == "PREPARED" ? reply.PublicKeySha256 is not { Length: 64 } || reply.PublicKeySha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) : reply.PublicKeySha256 is not null))
            throw new InvalidDataException("Invalid server preparation reply.");
        // The enrollment block is allowed only with ENROLLMENT_INSPECTED. It needs port 41730 and
        // at most 8 entries per list. Pending entries need unique RequestIds and registered
        // entries unique StationIds.
        if (reply.Code == "ENROLLMENT_INSPECTED")
        {
            // Pending and approved results are both bounded; duplicate IDs would make state display ambiguous.
            if (reply.Enrollment is not { Port: 41730, Pending: { Count: <= 8 } pending, Registered: { Count: <= 8 } registered }
                || pending.Any(item => item is null || item.RequestId == Guid.Empty || item.StationId == Guid.Empty
                    || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 80 || item.Name.Any(char.IsControl)
                    || item.RequestSha256 is not { Length: 64 } || item.RequestSha256.Any(character => character is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
                || pending.Select(item => item.RequestId).Distinct().Count() != pending.Count
                || registered.Any(item => item is null || item.StationId == Guid.Empty || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 80 || item.Name.Any(char.IsControl) || item.State is not ("Approve" or "Revoke"))
                || registered.Select(item => item.StationId).Distinct().Count() != registered.Count)
                throw new InvalidDataException("Invalid pending station list.");
        }
        else if (reply.Enrollment is not null) throw new InvalidDataException("Unexpected enrollment status.");
        if (reply.Code == "TRUST_EXPORTED")
        {
            // Decoding the bundle here also enforces the payload size and base64 rules for every
            // TRUST_EXPORTED reply.
            if (DecodeExportedTrust(reply).ServerId != requestedId) throw new InvalidDataException("Exported trust belongs to another server.");
        }
        else if (reply.TrustBundle is not null) throw new InvalidDataException("Unexpected public trust payload.");
        // Status is allowed only on INSPECTED; every other code returns here once Status is
        // confirmed null.
        if (reply.Code != "INSPECTED")
        {
            if (reply.Status is not null) throw new InvalidDataException("Unexpected preparation status.");
            return;
        }
        var status = reply.Status ?? throw new InvalidDataException("Missing preparation status.");
        // An Empty state must carry no server data at all.
        if (status.State == "Empty")
        {
            if (status.ServerId is not null || status.DisplayName is not null || status.PublicKeySha256 is not null) throw new InvalidDataException("Invalid empty preparation.");
            return;
        }
        if (status.State is not ("Pending" or "Prepared") || status.ServerId is null)
            throw new InvalidDataException("Invalid preparation state.");
        // A synthetic PrepareServer request reuses Validate to apply the DisplayName rules and the
        // non-empty ServerId check to the reported status.
        Validate(new ServerPreparationRequest(1,"PrepareServer",status.ServerId.Value,status.DisplayName,null,null));
        // The recursive call checks only the key rule: Prepared maps to PREPARED, which needs a
        // 64-hex key, and Pending maps to AVAILABLE, which needs null. The reply carries
        // requestedId and no Status, so the recursion ends after one level.
        ValidateReply(new ServerPreparationReply(1,status.State == "Prepared" ? "PREPARED" : "AVAILABLE",requestedId,status.PublicKeySha256),requestedId);
    }
    public static ServerPreparationReply DecodeReply(JsonElement element, ServerPreparationRequest request)
    {
        // The request is revalidated because its Operation and ServerId steer every check that
        // follows.
        Validate(request);
        bool stateQuery = request.Operation is "PrepareServer" or "RecoverServer" or "CheckPreparation";
        // State queries may omit Status entirely and then must have exactly four fields; if they
        // include Status, the final else branch requires five.
        if (stateQuery && element.ValueKind == JsonValueKind.Object && !element.TryGetProperty("Status", out _)) RequireFields(element,"Schema","Code","ServerId","PublicKeySha256");
        else if (request.Operation == "ExportPublicTrust" && element.TryGetProperty("Code", out var code) && code.ValueKind == JsonValueKind.String && code.GetString() == "TRUST_EXPORTED") RequireFields(element,"Schema","Code","ServerId","PublicKeySha256","Status","TrustBundle");
        else if (request.Operation == "InspectEnrollment" && element.TryGetProperty("Code", out code) && code.ValueKind == JsonValueKind.String && code.GetString() == "ENROLLMENT_INSPECTED")
        {
            // A denied export or inspection falls to the final branch, so TrustBundle and
            // Enrollment are only accepted together with their success code.
            RequireFields(element,"Schema","Code","ServerId","PublicKeySha256","Status","Enrollment");
            var enrollment=element.GetProperty("Enrollment");
            RequireFields(enrollment,"Port","Pending","Registered");
            if(enrollment.GetProperty("Pending").ValueKind!=JsonValueKind.Array)throw new InvalidDataException("Invalid pending stations.");
            // Each pending and registered entry must carry exactly its own field set before
            // deserialization.
            foreach(var item in enrollment.GetProperty("Pending").EnumerateArray())RequireFields(item,"RequestId","StationId","Name","RequestSha256");
            if(enrollment.GetProperty("Registered").ValueKind!=JsonValueKind.Array)throw new InvalidDataException("Invalid registered stations.");
            foreach(var item in enrollment.GetProperty("Registered").EnumerateArray())RequireFields(item,"StationId","Name","State");
        }
        else RequireFields(element,"Schema","Code","ServerId","PublicKeySha256","Status");
        // A non-null Status object must list all four of its fields, even when they are null as
        // for the Empty state.
        if (element.TryGetProperty("Status", out var status) && status.ValueKind != JsonValueKind.Null)
            RequireFields(status, "State", "ServerId", "DisplayName", "PublicKeySha256");
        var reply = element.Deserialize<ServerPreparationReply>() ?? throw new InvalidDataException("Missing preparation reply.");
        // ValidateReply checks the reply's ServerId against the request's ServerId.
        ValidateReply(reply, request.ServerId);
        // A controller-denied request is its own protocol result for every
        // accepted operation. It must remain distinguishable from a successful
        // operation.
        if (reply.Code is "DENIED" or "STATE_BLOCKED") return reply;
        // PrepareServer and RecoverServer fall to the default and expect PREPARED;
        // CheckPreparation accepts only AVAILABLE, not PREPARED.
        string expected = request.Operation switch
        {
            "CheckPreparation" => "AVAILABLE",
            "InspectPreparation" => "INSPECTED",
            "PreparePairing" or "RecoverPairing" => "PAIRING_PREPARED",
            "PrepareNetworkCertificates" or "RecoverNetworkCertificates" => "NETWORK_PREPARED",
            "ExportPublicTrust" => "TRUST_EXPORTED",
            "StartEnrollment" => "ENROLLMENT_STARTED",
            "StopEnrollment" => "ENROLLMENT_STOPPED",
            "InspectEnrollment" => "ENROLLMENT_INSPECTED",
            "ApproveStation" => "STATION_APPROVED",
            "RevokeStation" => "STATION_REVOKED",
            _ => "PREPARED"
        };
        if (reply.Code != expected) throw new InvalidDataException("Preparation reply operation mismatch.");
        // The bundle is decoded a second time here; its BusinessName must match the request's
        // DisplayName exactly, compared ordinally.
        if (reply.Code == "TRUST_EXPORTED" && DecodeExportedTrust(reply).BusinessName != request.DisplayName)
            throw new InvalidDataException("Exported trust business mismatch.");
        return reply;
    }
    // The reply is frame-bounded; its opaque payload still needs its own closed limit.
    public static ServerTrustBundle DecodeExportedTrust(ServerPreparationReply reply)
    {
        // The payload must be 1 to 21848 characters, and the code must be TRUST_EXPORTED even when
        // called directly.
        if (reply.Code != "TRUST_EXPORTED" || reply.TrustBundle is not { Length: > 0 and <= 21848 })
            throw new InvalidDataException("Missing or oversized public trust payload.");
        // Base64 format errors are rewrapped so callers see the same exception type as other
        // contract failures.
        try { return ServerTrustBundle.Decode(Convert.FromBase64String(reply.TrustBundle)); }
        catch (FormatException exception) { throw new InvalidDataException("Invalid public trust payload encoding.", exception); }
    }
    /// <summary>
    /// Requires the object to have exactly the listed names: no unknown or duplicate name, and,
    /// through the count check, none missing.
    /// </summary>
    private static void RequireFields(JsonElement element, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid preparation object.");
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in element.EnumerateObject())
            if (!allowed.Contains(field.Name, StringComparer.Ordinal) || !fields.Add(field.Name)) throw new InvalidDataException("Unknown or duplicate preparation reply field.");
        // With duplicates already rejected, an equal count means every allowed name appeared,
        // possibly with a null value.
        if (fields.Count != allowed.Length) throw new InvalidDataException("Missing preparation reply field.");
    }
}
