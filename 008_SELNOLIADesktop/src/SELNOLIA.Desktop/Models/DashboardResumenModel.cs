/*
 * Holds a summary of dashboard figures as settable values: today's totals, alert counts and
 * period-over-period pairs. None of them is computed here.
 */
namespace SELNOLIA.Desktop.Models;

public class DashboardResumenModel
{
    public decimal VentasHoy { get; set; }
    public decimal ComprasHoy { get; set; }
    public decimal UtilidadEstimadaHoy { get; set; }
    public decimal CajaActual { get; set; }
    public decimal ExistenciaInventario { get; set; }
    public decimal CuentasPorCobrarPendientes { get; set; }
    public decimal CuentasPorPagarPendientes { get; set; }

    public int CantidadVentasHoy { get; set; }
    public int CantidadComprasHoy { get; set; }

    public int AlertasInventario { get; set; }
    public int AlertasCriticas { get; set; }
    public int AlertasNoLeidas { get; set; }

    public int NominasPendientes { get; set; }

    public int DiasLicenciaRestantes { get; set; }
    public int ComprobantesDisponibles { get; set; }

    /// <summary>
    /// Each month and week figure has a previous-period twin, so a comparison needs both set; the
    /// change between them is not computed here.
    /// </summary>
    public decimal VentasMes { get; set; }
    public decimal VentasMesAnterior { get; set; }

    /// <summary>
    /// Kept as decimal, so it can hold quantities that are not whole numbers.
    /// </summary>
    public decimal ProductosVendidosMes { get; set; }
    public decimal ProductosVendidosMesAnterior { get; set; }

    public decimal TicketPromedioMes { get; set; }
    public decimal TicketPromedioMesAnterior { get; set; }

    public decimal MargenEstimadoMes { get; set; }
    public decimal MargenEstimadoMesAnterior { get; set; }

    public decimal VentasSemanaActual { get; set; }
    public decimal VentasSemanaAnterior { get; set; }

    public int CuentasPorCobrarVencidas { get; set; }
    public int CuentasPorPagarVencidas { get; set; }

    public int CajasAbiertas { get; set; }

    /// <summary>
    /// Both start as a default pair, so a new instance shows the "Estable" status with its color
    /// until something else sets them. The color is held as hex text.
    /// </summary>
    public string EstadoGerencial { get; set; } = "Estable";
    public string EstadoGerencialColor { get; set; } = "#22C55E";
}
