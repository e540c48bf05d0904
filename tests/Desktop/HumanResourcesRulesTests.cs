using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using Xunit;

namespace Selnolia.Tests.Desktop;

public sealed class HumanResourcesRulesTests
{
    [Theory]
    [InlineData(0, 0, "Debe seleccionar un empleado.")]
    [InlineData(5, -1, "La fecha final no puede ser anterior a la inicial.")]
    public void Vacation_WithoutEmployeeOrEndingBeforeStart_IsRefusedBeforeSaving(int employee, int endOffset, string message)
    {
        var start = new DateTime(2026, 7, 10);
        var vacation = new VacacionModel { EmpleadoId = employee, FechaInicio = start, FechaFin = start.AddDays(endOffset), Estado = "Pendiente" };

        var error = Assert.Throws<InvalidOperationException>(() => new VacacionService().Crear(vacation));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void Payroll_PeriodStartingAfterItsEnd_IsRefused()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            new NominaService().CrearNominaBasica(new DateTime(2026, 7, 16), new DateTime(2026, 7, 15)));

        Assert.Contains("fecha inicio", error.Message);
    }
}
