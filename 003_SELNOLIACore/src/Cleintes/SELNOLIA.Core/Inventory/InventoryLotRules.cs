/*
 * Lot and expiry decisions: a product that tracks either one needs a lot, its available quantity
 * is capped by stock in valid lots, and receipts are checked against a business day.
 */
namespace SELNOLIA.Core.Inventory;

/// <summary>
/// Reglas puras de lote/vencimiento: cero cuando aplican pero no hay lote valido.
/// </summary>
public static class InventoryLotRules
{
    public static bool RequiresLot(bool tracksLot, bool tracksExpiry)
        => tracksLot || tracksExpiry;

    /// <summary>
    /// Example: stock 10 and valid lots 4 give 4 when tracked, and 10 when untracked.
    /// </summary>
    public static decimal Available(decimal stock, decimal validLots, bool tracksLot, bool tracksExpiry)
        => RequiresLot(tracksLot, tracksExpiry) ? Math.Min(stock, validLots) : stock;

    public static void ValidateReceipt(
        bool tracksLot,
        bool tracksExpiry,
        string? lot,
        DateTime? expiry,
        DateTime businessDay)
    {
        if (RequiresLot(tracksLot, tracksExpiry) && string.IsNullOrWhiteSpace(lot))
            throw new ArgumentException("El producto requiere identificar el lote recibido.");
        if (tracksExpiry && !expiry.HasValue)
            throw new ArgumentException("El producto requiere su fecha real de vencimiento.");
        // Only dates are compared, so an expiry equal to the business day is accepted.
        if (expiry.HasValue && expiry.Value.Date < businessDay.Date)
            throw new ArgumentException("No puede recibir mercancia ya vencida.");
    }
}
