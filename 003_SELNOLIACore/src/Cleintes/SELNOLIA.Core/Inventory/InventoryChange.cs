/*
 * Inventory change reply; Validate throws InvalidDataException unless it matches the sending
 * command and the expected branch.
 */
using System.IO;

namespace SELNOLIA.Core.Inventory;

public sealed record InventoryChangeResult(
    Guid RequestId,
    int InventoryId,
    int ProductId,
    int BranchId,
    decimal Stock)
{
    public void Validate(InventoryChangeCommand command, int branchId)
    {
        // Stock must be 0 to 9,999,999,999,999,999.99 with two decimals; 5.125 rounds to 5.12 and
        // fails.
        if (RequestId != command.RequestId || InventoryId != command.InventoryId
            || ProductId <= 0 || BranchId <= 0 || BranchId != branchId
            || Stock < 0 || Stock > 9_999_999_999_999_999.99m
            || decimal.Round(Stock, 2) != Stock)
            throw new InvalidDataException("Respuesta de inventario no valida.");
    }
}
