/*
 * Holds the data for a sale-return screen: a compensation record, a sale view that carries its
 * lines, and a line view that tells a bound UI when it changes. Each line works out how much can
 * still be returned from its bought, returned and reserved amounts. Selecting a line fills its
 * return quantity with that amount, and clearing the selection sets the quantity to zero.
 */
using System.ComponentModel;

namespace SELNOLIA.Desktop.Models;

public sealed record ReturnCompensation(
    Guid CompensationId,
    Guid RequestId,
    long SaleId,
    long ReturnId,
    long CashId,
    string Actor,
    string Reason,
    string PaymentEvidence,
    decimal DebtRestored,
    decimal CashRecovered,
    DateTime CreatedUtc);

public sealed class ReturnSaleView
{
    public long SaleId { get; init; }
    public string Code { get; init; } = "";
    public DateTime Date { get; init; }
    public string Customer { get; init; } = "";
    public string Cashier { get; init; } = "";
    public string Status { get; init; } = "";
    public decimal Total { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    public SaleReturnTerms Terms { get; init; } = new();
    public LegacyReturnReview? LegacyReview { get; init; }
    public List<ReturnLineView> Lines { get; init; } = [];
}

public sealed class ReturnLineView : INotifyPropertyChanged
{
    private bool _selectedForReturn;
    public bool SelectedForReturn
    {
        get => _selectedForReturn;
        set
        {
            // Selection only holds when something is left to return. For example, Bought 5,
            // Returned 3 and Reserved 2 give Remaining 0, so setting the value to true stores
            // false and Quantity becomes 0.
            _selectedForReturn = value && Remaining > 0;
            Quantity = _selectedForReturn ? Remaining : 0;
            PropertyChanged?.Invoke(this, new(nameof(SelectedForReturn)));
            // Quantity has a plain setter that raises no event, so this setter raises the change
            // for it by hand.
            PropertyChanged?.Invoke(this, new(nameof(Quantity)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public long DetailId { get; init; }
    public int ProductId { get; init; }
    public string Product { get; init; } = "";
    public string Barcode { get; init; } = "";
    public decimal Bought { get; init; }
    public decimal Returned { get; init; }
    public decimal Reserved { get; init; }
    /// <summary>
    /// Remaining is worked out on every read and is floored at zero, so overlapping returns and
    /// reservations never give a negative value.
    /// </summary>
    public decimal Remaining => Math.Max(0, Bought - Returned - Reserved);
    public decimal Price { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    public decimal OriginalTotal { get; init; }
    public bool Tracked { get; init; }
    public bool Accepted { get; init; }
    public string Conditions { get; init; } = "";
    public DateTime Deadline { get; init; }
    public decimal Quantity { get; set; }
    public string Destination { get; set; } = "Cuarentena";
}
