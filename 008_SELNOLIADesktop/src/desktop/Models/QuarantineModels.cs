/*
 * Immutable quarantine data: a decision to apply to a request detail with its inspection and
 * optional lot, supplier and evidence, and an event recording who acted, when, and the outcome.
 */
namespace SELNOLIA.Desktop.Models;

public sealed record QuarantineDecision(
    Guid OperationId,
    Guid RequestId,
    long DetailId,
    decimal Quantity,
    string Action,
    QuarantineInspection Inspection,
    int? LotId = null,
    int? SupplierId = null,
    string Evidence = "");

public sealed record QuarantineEvent(
    Guid OperationId,
    DateTime CreatedUtc,
    string Actor,
    string Action,
    decimal Quantity,
    string Reason,
    string Physical,
    string Seal,
    string Complete,
    bool TraceVerified,
    bool Resalable,
    string Lot,
    string Supplier,
    string Evidence);

public sealed class QuarantineRuleException : InvalidOperationException
{
    /// <summary>
    /// Key is also passed as the exception message, so Message and Key hold the same text.
    /// </summary>
    public QuarantineRuleException(string key) : base(key)
        => Key = key;

    public string Key { get; }
}
