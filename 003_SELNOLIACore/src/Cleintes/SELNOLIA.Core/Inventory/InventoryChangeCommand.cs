/*
 * Inventory command of kind Receipt or Adjust, carrying a request id, target inventory id,
 * quantity and reference; Validate throws ArgumentException at the first broken rule. Receipts
 * need a positive quantity and a unit cost, and may carry a lot and a date-only expiry.
 * Adjustments must leave all three of those null.
 */
namespace SELNOLIA.Core.Inventory;

public sealed record InventoryChangeCommand(
    string Kind,
    Guid RequestId,
    int InventoryId,
    decimal Value,
    string Reference,
    decimal? UnitCost = null,
    string? LotNumber = null,
    DateTime? Expiry = null)
{
    /// <summary>
    /// Overrides the record's generated ToString so that only Kind appears.
    /// </summary>
    public override string ToString() => "InventoryChangeCommand { Kind = " + Kind + " }";

    public void Validate()
    {
        // The comparison is case-sensitive, so "receipt" is rejected.
        if (Kind is not ("Receipt" or "Adjust") || RequestId == Guid.Empty
            || InventoryId <= 0)
            throw new ArgumentException("Operacion de inventario no valida.");
        ValidateDecimal(Value);
        if (string.IsNullOrWhiteSpace(Reference) || Reference.Length > 120
            || Reference.Any(char.IsControl))
            throw new ArgumentException("La referencia debe tener entre 1 y 120 caracteres.");
        if (Kind == "Receipt")
        {
            // An Adjust may have Value zero, but a receipt of 0 fails here.
            if (Value <= 0 || !UnitCost.HasValue)
                throw new ArgumentException("La entrada requiere cantidad positiva y costo.");
            ValidateDecimal(UnitCost.Value);
            if (LotNumber is not null && (string.IsNullOrWhiteSpace(LotNumber)
                || LotNumber.Length > 80 || LotNumber.Any(char.IsControl)))
                throw new ArgumentException("Numero de lote no valido.");
            if (Expiry.HasValue && Expiry.Value.TimeOfDay != TimeSpan.Zero)
                throw new ArgumentException("El vencimiento debe indicar una fecha sin hora.");
            return;
        }
        if (UnitCost.HasValue || LotNumber is not null || Expiry.HasValue)
            throw new ArgumentException("Un ajuste no recibe costo, lote ni vencimiento de entrada.");
    }

    private static void ValidateDecimal(decimal value)
    {
        // Example: 1.005 fails, since decimal.Round gives 1.00 by banker's rounding; 1.01 passes.
        if (value < 0 || value > 9_999_999_999_999_999.99m || decimal.Round(value, 2) != value)
            throw new ArgumentException("El valor debe ser positivo o cero, con un maximo de dos decimales.");
    }
}
