/*
 * Holds a read-back view of one cash register: its owner and branch, its opening and expected
 * cash, and its nullable closing figures.
 */
namespace SELNOLIA.Core.Accounting;

public sealed record CashRegisterSnapshot(
    long      CashId,
    int       UserId,
    int       BranchId,
    string    State,
    DateTime  OpenedAt,
    DateTime? ClosedAt,
    decimal   OpeningFloat,
    decimal   ExpectedCash,
    decimal?  CountedCash,
    decimal?  Difference,
    decimal?  RetainedFloat,
    decimal?  ToDeliver,
    decimal?  FloatShortage)
{
    /// <summary>
    /// Set through an object initializer rather than the constructor, so it can stay null.
    /// </summary>
    public CashClosingSummary? Report { get; init; }
}
