/*
 * Validates a station's enrollment request and the server's reply, both sent as JSON records whose
 * optional reply fields are omitted when null. Validate checks the metadata, then decodes the
 * base64 signing request and returns its bytes. ValidateReply checks the identity fields first,
 * then only the fields each result code allows, recomputing the request digest through Validate
 * for a pending reply. Any rejected value raises InvalidDataException.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text.Json.Serialization;

namespace SELNOLIA.LocalClient;

public sealed record StationEnrollmentRequest(
    int Schema,
    string Operation,
    Guid ServerId,
    Guid StationId,
    string StationName,
    string SigningRequest,
    string Password)
{
    /// <summary>
    /// The string form shows only Operation and StationId, so the password and signing request
    /// never appear in it.
    /// </summary>
    public override string ToString()=>$"StationEnrollmentRequest {{ Operation = {Operation}, StationId = {StationId} }}";
}

public sealed record StationEnrollmentReply(
    int Schema,
    string Code,
    Guid ServerId,
    Guid StationId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? RequestId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RequestSha256 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Certificate = null);

public static class StationEnrollmentProtocol
{
    public const int FrameLimit = 24576, Port = 41730;
    public const string ApplicationProtocol = "selnolia-enrollment/1";

    public static byte[] Validate(StationEnrollmentRequest request)
    {
        ValidateMetadata(request);
        // 10924 is the base64 length of 8192 bytes: ceil(8192 / 3) * 4 = 2731 * 4, so longer text
        // could never decode within the byte limit checked below.
        if (request.SigningRequest is not { Length: > 0 and <= 10924 })
            throw new InvalidDataException("Invalid station signing request bounds.");
        byte[] signingRequest;
        try { signingRequest = Convert.FromBase64String(request.SigningRequest); }
        catch (FormatException error)
        { throw new InvalidDataException("Invalid station signing request encoding.", error); }
        // Re-encoding and comparing rejects text the decoder accepts but would not produce itself,
        // such as embedded whitespace, so each signing request has exactly one accepted spelling.
        if (signingRequest.Length is < 1 or > 8192 || Convert.ToBase64String(signingRequest)!=request.SigningRequest) throw new InvalidDataException("Invalid station signing request size or encoding.");
        return signingRequest;
    }

    public static void ValidateMetadata(StationEnrollmentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Names must be trimmed, at most 80 chars and free of control and format characters;
        // passwords must be 16 to 128 chars with no control characters or surrogate halves, which
        // limits them to the Basic Multilingual Plane.
        if (request.Schema!=1 || request.Operation is not ("Submit" or "Recover") || request.ServerId==Guid.Empty || request.StationId==Guid.Empty || string.IsNullOrWhiteSpace(request.StationName) || request.StationName.Length>80 || request.StationName!=request.StationName.Trim() || request.StationName.Any(c=>char.IsControl(c)||char.GetUnicodeCategory(c)==UnicodeCategory.Format) || request.Password is not { Length: >= 16 and <= 128 } || request.Password.Any(c=>char.IsControl(c)||char.IsSurrogate(c)))
            throw new InvalidDataException("Invalid station enrollment request.");
    }

    public static void ValidateReply(StationEnrollmentReply reply,StationEnrollmentRequest request)
    {
        // Identity is checked before the code, so a reply for another server or station fails even
        // if its code is well formed.
        if (reply.Schema!=1||reply.ServerId!=request.ServerId||reply.StationId!=request.StationId) throw new InvalidDataException("Station enrollment reply identity mismatch.");
        string requestSha256;
        switch (reply.Code)
        {
            case "PENDING":
                // A pending reply only answers Submit; for Recover the break falls through to the
                // unexpected-result throw below.
                if (request.Operation!="Submit") break;
                // Convert.ToHexString yields uppercase hex, so the server's digest must match in
                // case as well as value.
                requestSha256=Convert.ToHexString(SHA256.HashData(Validate(request)));
                if (reply.RequestId is null || reply.RequestId==Guid.Empty || reply.RequestSha256!=requestSha256 || reply.Certificate is not null) throw new InvalidDataException("Invalid pending station enrollment reply.");
                return;
            case "APPROVED":
                // An approval carrying a certificate is only valid as the answer to Recover, and
                // it must not echo request fields.
                if (request.Operation!="Recover") break;
                if (reply.RequestId is not null || reply.RequestSha256 is not null || reply.Certificate is not { Length: > 0 and <= 21848 }) throw new InvalidDataException("Invalid approved station enrollment reply.");
                return;
            // Denials carry only the identity fields; any extra payload is rejected.
            case "DENIED": case "STATE_BLOCKED":
                if (reply.RequestId is not null || reply.RequestSha256 is not null || reply.Certificate is not null) throw new InvalidDataException("Unexpected enrollment denial payload.");
                return;
        }
        throw new InvalidDataException("Unexpected station enrollment result.");
    }
}
