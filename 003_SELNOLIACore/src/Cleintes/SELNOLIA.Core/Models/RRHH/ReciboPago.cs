using System;

namespace SELNOLIA.Core.Models;

/// <summary>
/// Representa un recibo de pago generado para un colaborador.
/// </summary>
public class ReciboPago
{
    public long ReciboPagoId { get; set; }
    public long NominaDetalleId { get; set; }
    public string NumeroRecibo { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    public string RutaPDF { get; set; } = string.Empty;
}
