using SELNOLIA.Core.Accounting;
using Xunit;

namespace Selnolia.Tests.Core;

public class CashClosingSummaryTests
{
    // Opened with 500, entries 100, exits 40: expected 560; counted 450.
    static readonly CashRegisterSnapshot Closed = new(7, 3, 1, "Cerrada", new DateTime(2026, 3, 2, 8, 0, 0), new DateTime(2026, 3, 2, 18, 0, 0),
        500m, 560m, 450m, -110m, 450m, 0m, 50m);

    static CashClosingSummary Summary(decimal entries = 100m, IReadOnlyList<CashSalesTotal>? sales = null, byte[]? logo = null) =>
        new(1, "Colmado Ana", "101-00000-1", "Calle 1", "809-000-0000", "ana@example.com", "RD$", "RNC", "es-DO", "caja1", "Principal",
            entries, 40m, sales ?? [new("Directa", "Efectivo", 4, 1200m)], logo);

    [Fact]
    public void A_summary_matching_the_confirmed_closing_is_accepted() => Summary().Validate(Closed);

    [Fact]
    public void Totals_that_do_not_add_up_are_refused() =>
        Assert.Throws<InvalidDataException>(() => Summary(entries: 90m).Validate(Closed));

    [Fact]
    public void An_open_register_has_no_summary() =>
        Assert.Throws<InvalidDataException>(() => Summary().Validate(Closed with { State = "Abierta" }));

    [Fact]
    public void Duplicate_sale_totals_and_non_png_logos_are_refused()
    {
        Assert.Throws<InvalidDataException>(() => Summary(sales: [new("Directa", "Efectivo", 1, 1m), new("Directa", "Efectivo", 2, 2m)]).Validate(Closed));
        Assert.Throws<InvalidDataException>(() => Summary(logo: new byte[32]).Validate(Closed));
    }
}
