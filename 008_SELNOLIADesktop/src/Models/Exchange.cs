/*
 * Immutable records carry a product exchange: chosen products with quantities, product entries
 * that show as text, priced lines, and a quote of return value, credit, new total, amounts to
 * collect or refund, and a fingerprint.
 */
using System;
using System.Collections.Generic;

namespace SELNOLIA.Desktop.Models;

public sealed record ExchangeSelection(int ProductId, decimal Quantity);

public sealed record ExchangeProduct(int ProductId, string Code, string Product, bool Exact = false)
{
    /// <summary>
    /// The text form joins code and product name with a middle dot, for example "A12 · Soap".
    /// </summary>
    public override string ToString() => $"{Code} · {Product}";
}

public sealed record ExchangeLine(int ProductId, string Product, decimal Quantity, decimal Price, decimal Tax, decimal Total);

public sealed record ExchangeQuote(Guid RequestId, long CashId, long OriginalSaleId, int? CustomerId, string NewSaleType, decimal ReturnTotal, decimal DebtReduction, decimal AvailableCredit, decimal NewTotal, decimal AppliedCredit, decimal Collect, decimal Refund, string Fingerprint, IReadOnlyList<ExchangeLine> Lines);
