/*
 * Immutable records carry device pairing and claim data, token checks, server license status and
 * SQL connection details, several of them serialized under JSON names that differ from their
 * property names.
 */
using System;

namespace Selnolia.AutoNet.Agent;

public sealed record PairResult(string DeviceId, string ClaimSecret, string Status);

public sealed record PairClaim(string DeviceId, string ClaimSecret);

public sealed record ClaimResult(string Status, string? Token);

public sealed record VerifyRequest(string DeviceId, string Token);

/// <summary>
/// With System.Text.Json, TerminalId reads and writes as "clientId" and ValidUntil as "expires".
/// </summary>
public sealed record ServerLicenseStatus(
    Guid ServerId,
    [property: System.Text.Json.Serialization.JsonPropertyName("clientId")] Guid TerminalId,
    int MaxClients,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires")] DateTimeOffset ValidUntil,
    DateTimeOffset ValidFrom,
    DateTimeOffset ServerTime);

public sealed record SelnoliaSqlConnectionDescriptor(
    string ServerId,
    string Host,
    string Instance,
    string Database,
    string Transport,
    int SchemaVersion);

public sealed record TerminalSqlConnection(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] int SchemaVersion,
    Guid ServerId,
    Guid TerminalId,
    [property: System.Text.Json.Serialization.JsonPropertyName("server")] string DataSource,
    string Database,
    string Login,
    string Password)
{
    /// <summary>
    /// Replaces the record's generated member listing, so Login and Password never appear when the
    /// record is formatted or logged.
    /// </summary>
    public override string ToString()
    {
        return "Authorized SQL terminal connection [redacted]";
    }
}
