/*
 * Immutable record that carries the sale, return and new-sale ids and the money amounts of one
 * exchange.
 */
namespace SELNOLIA.Desktop.Models;

public sealed record ExchangeResult(Guid RequestId, long OriginalSaleId, long ReturnId, long NewSaleId, decimal DebtReduction, decimal NewDebt, decimal AppliedCredit, decimal Collect, decimal Refund);
