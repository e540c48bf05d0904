/*
 * Desktop-side static facade that passes each call unchanged to the core inventory lot rules. The
 * alias is needed because this class has the same name as the core class it forwards to.
 */
using InventoryLotRulesCore = SELNOLIA.Core.Inventory.InventoryLotRules;

namespace SELNOLIA.Desktop.Models;

public static class InventoryLotRules
{
    public static bool RequiresLot(bool tracksLot, bool tracksExpiry) => InventoryLotRulesCore.RequiresLot(tracksLot, tracksExpiry);

    public static decimal Available(decimal stock, decimal validLots, bool tracksLot, bool tracksExpiry) =>
        InventoryLotRulesCore.Available(stock, validLots, tracksLot, tracksExpiry);

    public static void ValidateReceipt(bool tracksLot, bool tracksExpiry, string lot, DateTime? expiry, DateTime businessDay) =>
        InventoryLotRulesCore.ValidateReceipt(tracksLot, tracksExpiry, lot, expiry, businessDay);
}
