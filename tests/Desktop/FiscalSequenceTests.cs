using SELNOLIA.Desktop.Models;
using Xunit;

namespace Selnolia.Tests.Desktop;

public sealed class FiscalSequenceTests
{
    [Theory]
    [InlineData(true, 0, 10, 1, "Inactivo", 10)]
    [InlineData(false, -1, 10, 1, "Vencido", 10)]
    [InlineData(false, 30, 10, 10, "Disponible", 1)]
    [InlineData(false, 30, 10, 11, "Agotado", 0)]
    [InlineData(false, 0, 10, 1, "Disponible", 10)]
    public void Sequence_StateAndRemainingNumbers_FollowRangeExpiryAndActivation(
        bool inactive, int expiresInDays, long final, long current, string state, long remaining)
    {
        var sequence = new FiscalComprobanteOptionModel
        {
            ComprobanteId = 1,
            TipoComprobante = "Consumidor final",
            Serie = "B02",
            SecuenciaInicial = 1,
            SecuenciaActual = current,
            SecuenciaFinal = final,
            FechaVencimiento = DateTime.Today.AddDays(expiresInDays),
            Activo = !inactive
        };

        Assert.Equal(state, sequence.EstadoVisual);
        Assert.Equal(remaining, sequence.Disponibles);
    }

    [Fact]
    public void NoSequenceSelected_HasNothingAvailable()
    {
        var none = new FiscalComprobanteOptionModel { SecuenciaInicial = 1, SecuenciaActual = 1, SecuenciaFinal = 10 };

        Assert.Equal(0, none.Disponibles);
        Assert.Equal("Sin comprobante fiscal", none.NombreVisual);
    }
}
