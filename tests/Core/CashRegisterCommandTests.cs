using SELNOLIA.Core.Accounting;
using Xunit;

namespace Selnolia.Tests.Core;

public class CashRegisterCommandTests
{
    static readonly Guid Request = Guid.NewGuid();

    public static TheoryData<CashRegisterCommand, bool> Commands => new()
    {
        { new("Read", Guid.Empty), true },
        { new("Read", Request), false },
        { new("Report", Guid.Empty, CashId: 7), true },
        { new("Report", Guid.Empty), false },
        { new("Open", Request, OpeningFloat: 500m), true },
        { new("Open", Guid.Empty, OpeningFloat: 500m), false },
        { new("Open", Request, CashId: 7, OpeningFloat: 500m), false },
        { new("Move", Request, CashId: 7, MovementType: "Salida", Amount: 20m, Concept: "Compra de hielo"), true },
        { new("Move", Request, CashId: 7, MovementType: "Ajuste", Amount: 20m, Concept: "Compra de hielo"), false },
        { new("Move", Request, CashId: 7, MovementType: "Entrada", Amount: 5m, Concept: "Sobrante en cierre de caja", Reference: "Sistema: 10 | Contado: 15"), false },
        { new("Close", Request, CashId: 7, CountedCash: 480m), true },
        { new("Close", Request, CashId: 7, CountedCash: 480m, Concept: "x"), false },
        { new("Close", Request, CountedCash: 480m), false },
        { new("Borrar", Request), false },
    };

    [Theory, MemberData(nameof(Commands))]
    public void Each_kind_accepts_only_its_own_fields(CashRegisterCommand command, bool valid)
    {
        var error = Record.Exception(command.Validate);
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<ArgumentException>(error);
    }

    [Theory]
    [InlineData("9999999999999999.99", true)]
    [InlineData("10000000000000000.00", false)]
    [InlineData("-0.01", false)]
    [InlineData("12.345", false)]
    public void Amounts_are_zero_to_limit_with_two_decimals(string amount, bool valid)
    {
        var command = new CashRegisterCommand("Open", Request, OpeningFloat: decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(valid, Record.Exception(command.Validate) is null);
    }
}
