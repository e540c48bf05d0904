/*
 * Immutable records with value equality for quarantined returned items: an item row, an option
 * whose ToString yields only its Label, and an inspection result.
 */
using System;

namespace SELNOLIA.Desktop.Models;
public sealed record QuarantineItem(Guid RequestId, long DetailId, long SaleId, long ReturnId, int ProductId, string Product, decimal Received, decimal Available, string Reason, DateTime ReceivedUtc, bool Tracked);
public sealed record QuarantineOption(int Id, string Label)
{
    public override string ToString() => Label;
}
public sealed record QuarantineInspection(string Physical, string Seal, string Complete, bool TraceVerified, bool Resalable, string Reason);
