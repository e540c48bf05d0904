/*
 * Immutable records that carry sale-return data: the return terms for a sale, a chosen sale line
 * with its quantity, comments, case summaries, resolution amounts and legacy review entries.
 */
namespace SELNOLIA.Desktop.Models;

public sealed record SaleReturnTerms
{
    public bool AdministrativeReview { get; init; }
    public long PolicyId { get; init; }
    public bool Configured { get; init; }
    public bool Accept { get; init; }
    public int Days { get; init; }
    public bool Partial { get; init; }
    /// <summary>
    /// Unlike the other flags, this one defaults to true, so an initializer that omits it still
    /// yields true.
    /// </summary>
    public bool Authorization { get; init; } = true;
    public string Text { get; init; } = "";
    /// <summary>
    /// Both dictionaries start empty rather than null when an initializer omits them.
    /// </summary>
    public Dictionary<int, ReturnRule> Products { get; init; } = [];
    public Dictionary<int, string> PrintedExceptions { get; init; } = [];
}

public sealed record ReturnSelection(
    long SaleDetailId,
    decimal Quantity,
    string Destination);

public sealed record ReturnComment(
    DateTime CreatedUtc,
    string Author,
    string Text);

public sealed record ReturnCaseSummary(
    Guid RequestId,
    long SaleId,
    string Code,
    string Reason,
    decimal Total,
    DateTime CreatedUtc,
    string Status);

public sealed record ReturnResolution(
    long ReturnId,
    decimal DebtReduction,
    decimal Refund);

public sealed record LegacyReturnReview(
    int ActorId,
    DateTime CreatedUtc,
    string Reason);
