/*
 * Splits the cash counted at handover into the part kept as the opening float and the part to
 * deliver.
 */
namespace SELNOLIA.Desktop.Models;

public sealed record CashHandover
{
    public CashHandover(decimal openingFloat, decimal counted)
    {
        // Rejects negative amounts and amounts with more than two decimals: 10.005 rounds to
        // 10.00, which differs from the input, so the constructor throws.
        if (openingFloat < 0 || counted < 0 || decimal.Round(openingFloat, 2) != openingFloat || decimal.Round(counted, 2) != counted)
        {
            throw new ArgumentException("El fondo y el efectivo contado deben ser importes validos con hasta dos decimales.");
        }

        OpeningFloat = openingFloat;
        Counted = counted;
    }

    public decimal OpeningFloat { get; }
    public decimal Counted { get; }
    /// <summary>
    /// With a float of 500, counting 1,200 keeps 500 and delivers 700; counting 300 keeps 300,
    /// delivers 0 and leaves a float shortage of 200.
    /// </summary>
    public decimal Retained => Math.Min(OpeningFloat, Counted);
    public decimal ToDeliver => Counted - Retained;
    public decimal FloatShortage => OpeningFloat - Retained;
}

public sealed record CashSalesBreakdown(string SaleType, string PaymentMethod, int Sales, decimal Total);
