/*
 * Turns raw sales workflow values into a record: Normalize swaps an unknown mode for "Directa" and
 * clamps the expiry minutes, while Validate rejects a record built directly with bad values.
 */
namespace SELNOLIA.Core;

/// <summary>
/// Normaliza la configuracion de modalidad comercial.
/// </summary>
public sealed record SalesWorkflowSettings(
    string Mode,
    bool PreSalesEnabled,
    bool ShowSellerOnInvoice,
    bool ReservePreSalesInventory,
    int ExpiryMinutes)
{
    /// <summary>
    /// Matching ignores case, so "mixta" passes; null fails.
    /// </summary>
    public static bool IsValidMode(string? mode) =>
        mode is not null &&
        (string.Equals(mode, "Directa", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(mode, "MostradorCaja", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(mode, "Mixta", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: expiry 5 becomes 15 and 2000 becomes 1440; a valid mode keeps the caller's casing.
    /// </summary>
    public static SalesWorkflowSettings Normalize(string? mode, bool enabled, bool showSeller,
        bool reserve, int expiryMinutes) => new(
        IsValidMode(mode) ? mode! : "Directa",
        enabled,
        showSeller,
        reserve,
        Math.Clamp(expiryMinutes, 15, 1440));

    public void Validate()
    {
        // Same 15–1440 range that Normalize clamps to.
        if (!IsValidMode(Mode) || ExpiryMinutes is < 15 or > 1440)
            throw new System.IO.InvalidDataException("Invalid sales workflow settings.");
    }
}
