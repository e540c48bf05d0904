/*
 * Pre-invoice made by a seller, holding customer, branch, amounts, lifecycle dates and a string
 * Estado that starts as EnviadaCaja. VentaId, CajaUsuarioId and the send, charge and cancel dates
 * are nullable.
 */
using System;

namespace SELNOLIA.Core.Models;

/// <summary>
/// Representa una preventa (pre-factura) creada por el vendedor.
/// </summary>
public class Preventa
{
    public long PreventaId { get; set; }
    public string NumeroPreventa { get; set; } = string.Empty;
    public int? ClienteId { get; set; }
    public string ClienteNombre { get; set; } = string.Empty;
    public int VendedorUsuarioId { get; set; }
    public int? VendedorEmpleadoId { get; set; }
    public int? CajaUsuarioId { get; set; }
    public int? SucursalId { get; set; }
    /// <summary>
    /// Links to the resulting sale; nullable, so a pre-invoice can exist without one.
    /// </summary>
    public long? VentaId { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Impuesto { get; set; }
    public decimal Total { get; set; }
    public string Estado { get; set; } = "EnviadaCaja";
    public string Observaciones { get; set; } = string.Empty;
    /// <summary>
    /// Has no default, unlike Estado, so an unset value stays DateTime.MinValue.
    /// </summary>
    public DateTime FechaCreacion { get; set; }
    public DateTime? FechaEnvioCaja { get; set; }
    public DateTime? FechaCobro { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    public int CreadoPorUsuarioId { get; set; }
    public int? ActualizadoPorUsuarioId { get; set; }
}
