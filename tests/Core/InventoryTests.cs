using SELNOLIA.Core.Inventory;
using Xunit;

namespace Selnolia.Tests.Core;

public class InventoryTests
{
    static readonly Guid Request = Guid.NewGuid();

    public static TheoryData<InventoryChangeCommand, bool> Commands => new()
    {
        { new("Receipt", Request, 4, 10m, "Factura 881", 25.50m, "L-01", new DateTime(2027, 1, 31)), true },
        { new("Receipt", Request, 4, 10m, "Factura 881"), false },
        { new("Receipt", Request, 4, 10m, "Factura 881", 25.50m, Expiry: new DateTime(2027, 1, 31, 10, 0, 0)), false },
        { new("Adjust", Request, 4, 0m, "Conteo fisico"), true },
        { new("Adjust", Request, 4, 3m, "Conteo fisico", LotNumber: "L-01"), false },
        { new("Adjust", Request, 4, 3.001m, "Conteo fisico"), false },
        { new("Adjust", Request, 4, 3m, " "), false },
        { new("Transfer", Request, 4, 3m, "Conteo fisico"), false },
    };

    [Theory, MemberData(nameof(Commands))]
    public void Change_command_validation(InventoryChangeCommand command, bool valid) =>
        Assert.Equal(valid, Record.Exception(command.Validate) is null);

    [Fact]
    public void Result_must_answer_the_request_in_the_session_branch()
    {
        var command = new InventoryChangeCommand("Adjust", Request, 4, 3m, "Conteo fisico");
        new InventoryChangeResult(Request, 4, 9, 2, 3m).Validate(command, 2);
        Assert.Throws<InvalidDataException>(() => new InventoryChangeResult(Request, 4, 9, 1, 3m).Validate(command, 2));
        Assert.Throws<InvalidDataException>(() => new InventoryChangeResult(Guid.NewGuid(), 4, 9, 2, 3m).Validate(command, 2));
        Assert.Throws<InvalidDataException>(() => new InventoryChangeResult(Request, 4, 9, 2, -1m).Validate(command, 2));
    }

    [Theory]
    [InlineData(false, false, 8)]
    [InlineData(true, false, 5)]
    [InlineData(false, true, 5)]
    public void Available_stock_is_capped_by_valid_lots_when_lots_apply(bool lot, bool expiry, int available) =>
        Assert.Equal(available, InventoryLotRules.Available(8m, 5m, lot, expiry));

    [Fact]
    public void Receipts_need_lot_and_expiry_and_refuse_expired_goods()
    {
        var today = new DateTime(2026, 6, 1);
        InventoryLotRules.ValidateReceipt(true, true, "L-01", today, today);
        Assert.Throws<ArgumentException>(() => InventoryLotRules.ValidateReceipt(true, false, " ", null, today));
        Assert.Throws<ArgumentException>(() => InventoryLotRules.ValidateReceipt(false, true, "L-01", null, today));
        Assert.Throws<ArgumentException>(() => InventoryLotRules.ValidateReceipt(false, false, null, today.AddDays(-1), today));
    }
}
