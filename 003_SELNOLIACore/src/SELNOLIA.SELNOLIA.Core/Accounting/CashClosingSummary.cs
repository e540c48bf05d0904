/*
 * Defines a cashier's closing summary with its per-type, per-payment sales totals. Validate checks
 * the summary against a closed register snapshot before it is used. It first checks that the
 * register arithmetic agrees with this summary's entries and exits, then bounds the text fields,
 * culture, logo and sales list. It throws InvalidDataException at the first rule that fails.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SELNOLIA.Core.Accounting;
public sealed record CashSalesTotal(string SaleType, string PaymentMethod, int Sales, decimal Total);
public sealed record CashClosingSummary(int CompanyId, string CompanyName, string TaxId, string Address, string Phone, string Email, string CurrencySymbol, string TaxIdName, string Culture, string Cashier, string Branch, decimal Entries, decimal Exits, IReadOnlyList<CashSalesTotal> Sales, byte[]? Logo) {
    public void Validate(CashRegisterSnapshot cash) {
        // Example: opening 100, entries 50, exits 20 give expected 130; counted 120 then needs
        // difference -10, retained min(100,120)=100, to deliver 20 and shortage 0.
        if (cash.State != "Cerrada" || !cash.ClosedAt.HasValue || cash.CountedCash == null || cash.OpeningFloat < 0 || cash.CountedCash < 0 || cash.ClosedAt < cash.OpenedAt || CompanyId <= 0 || string.IsNullOrWhiteSpace(CompanyName) || Entries < 0 || Exits < 0 || cash.ExpectedCash != cash.OpeningFloat + Entries - Exits || cash.Difference != cash.CountedCash - cash.ExpectedCash || cash.RetainedFloat != Math.Min(cash.OpeningFloat, cash.CountedCash.Value) || cash.ToDeliver != cash.CountedCash - cash.RetainedFloat || cash.FloatShortage != cash.OpeningFloat - cash.RetainedFloat)
            throw new InvalidDataException("El resumen no coincide con el cierre confirmado.");
        if (new[] { CompanyName, TaxId, Address, Phone, Email, CurrencySymbol, TaxIdName, Culture, Cashier, Branch }.Any(x => x == null || x.Length > 500 || x.Any(char.IsControl)))
            throw new InvalidDataException("Datos de comprobante no validos.");
        // Nulls were already rejected above, so this check only catches empty or whitespace
        // values.
        if (string.IsNullOrWhiteSpace(Culture) || string.IsNullOrWhiteSpace(CurrencySymbol))
            throw new InvalidDataException("Falta el formato regional del comprobante.");
        // The culture name must be one the runtime can resolve.
        try { CultureInfo.GetCultureInfo(Culture); } catch (CultureNotFoundException ex) { throw new InvalidDataException("Cultura del comprobante no valida.", ex); }
        if (Logo?.Length > 262144 || Sales == null || Sales.Count > 32) throw new InvalidDataException("Comprobante fuera del limite permitido.");
        if (Logo != null) {
            ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
            // The logo needs at least 24 bytes so the width read at offset 16 and the height read
            // at offset 20 stay in range; each must be 1 to 4096.
            if (Logo.Length < 24 || !Logo.AsSpan(0, 8).SequenceEqual(signature) || !Logo.AsSpan(12, 4).SequenceEqual("IHDR"u8) || BinaryPrimitives.ReadInt32BigEndian(Logo.AsSpan(16, 4)) is < 1 or > 4096 || BinaryPrimitives.ReadInt32BigEndian(Logo.AsSpan(20, 4)) is < 1 or > 4096)
                throw new InvalidDataException("Logo del comprobante no valido.");
        }
        // A repeated (sale type, payment method) pair fails; the tuple comparison is
        // case-sensitive.
        var seen = new HashSet<(string, string)>();
        foreach (var sale in Sales)
            if (sale == null || sale.Sales <= 0 || sale.Total < 0 || string.IsNullOrWhiteSpace(sale.SaleType) || sale.SaleType.Length > 40 || sale.SaleType.Any(char.IsControl) || string.IsNullOrWhiteSpace(sale.PaymentMethod) || sale.PaymentMethod.Length > 80 || sale.PaymentMethod.Any(char.IsControl) || !seen.Add((sale.SaleType, sale.PaymentMethod))) throw new InvalidDataException("Totales de ventas no validos.");
    }
}
