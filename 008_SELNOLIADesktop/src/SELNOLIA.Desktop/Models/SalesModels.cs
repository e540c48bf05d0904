/*
 * Rows for products, sale lines and headers, saved sale lines, quotations and their lines,
 * pre-sales at the till, cash registers, cash movements and per-customer prices. VentaItemModel is
 * the one type that computes a value: its line total. Saved sale lines hide that total with the
 * stored figure, while quotation lines keep the computed one.
 */
namespace SELNOLIA.Desktop.Models;

// Filas de ventas, cotizaciones, preventas y caja tal como las leen los servicios y las pantallas.

public class ProductModel
{
    public int ProductoId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoBarra { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public decimal Costo { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal ITBIS { get; set; }
    public decimal Existencia { get; set; }
    public decimal ExistenciaMinima { get; set; }
    /// <summary>
    /// ManejaLote and ManejaVencimiento are flags only; nothing here checks lots or dates.
    /// </summary>
    public bool ManejaLote { get; set; }
    public bool ManejaVencimiento { get; set; }
    public string ImagenRuta { get; set; } = "";
    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }
}

public class VentaItemModel
{
    public int ProductoId { get; set; }
    public string Producto { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal Precio { get; set; }
    public decimal Descuento { get; set; }
    public decimal Impuesto { get; set; }

    /// <summary>
    /// Descuento is subtracted as an amount and Impuesto added after it. For example, 2 × 100 − 10
    /// + 18 = 208. No rounding is applied.
    /// </summary>
    public decimal TotalLinea => Cantidad * Precio - Descuento + Impuesto;
}

public class VentaModel
{
    public long VentaId { get; set; }
    /// <summary>
    /// A null ClienteId means no customer id is linked; Cliente is a separate text value.
    /// </summary>
    public int? ClienteId { get; set; }
    public string Cliente { get; set; } = "";
    public int UsuarioId { get; set; }
    public int SucursalId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Impuesto { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    public string Estado { get; set; } = "";
}

// Línea guardada: el total es el registrado en VentaDetalles.
public class VentaDetalleModel : VentaItemModel
{
    public long VentaDetalleId { get; set; }
    public long VentaId { get; set; }
    /// <summary>
    /// Hides the computed total, so the same object typed as VentaItemModel reports Cantidad ×
    /// Precio − Descuento + Impuesto instead of this stored figure.
    /// </summary>
    public new decimal TotalLinea { get; set; }
}

public class CotizacionModel
{
    public long CotizacionId { get; set; }
    public string NumeroCotizacion { get; set; } = "";
    public int? ClienteId { get; set; }
    public string Cliente { get; set; } = "";
    public int UsuarioId { get; set; }
    public int SucursalId { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Both dates are required here; FechaVencimiento is not nullable.
    /// </summary>
    public DateTime FechaVencimiento { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Impuesto { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    public string Estado { get; set; } = "";
    /// <summary>
    /// Null while the quotation is not linked to a sale.
    /// </summary>
    public long? VentaId { get; set; }
    public string Observaciones { get; set; } = "";
}

/// <summary>
/// Does not hide TotalLinea, so a quotation line's total is always computed from its own fields.
/// </summary>
public class CotizacionDetalleModel : VentaItemModel
{
    public long CotizacionDetalleId { get; set; }
    public long CotizacionId { get; set; }
    public string CodigoProducto { get; set; } = "";
}

// Preventa de SELNOLIA.Core con los nombres que muestra la caja.
public class PreventaCajaModel : SELNOLIA.Core.Models.Preventa
{
    public string Cliente { get; set; } = "";
    public string Vendedor { get; set; } = "";
}

// La caja es la entidad Caja de SELNOLIA.Core.
public class CajaModel : SELNOLIA.Core.Models.Caja
{
}

public class CajaMovimientoModel
{
    /// <summary>
    /// CajaId ties the movement to a cash register, and Tipo and Concepto are free text.
    /// </summary>
    public long CajaMovimientoId { get; set; }
    public long CajaId { get; set; }
    public string Tipo { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal Monto { get; set; }
    public DateTime Fecha { get; set; }
    public string Referencia { get; set; } = "";
}

public class ClientePrecioModel
{
    public long ClientePrecioId { get; set; }
    public int ClienteId { get; set; }
    public int ProductoId { get; set; }
    public string Codigo { get; set; } = "";
    public string Producto { get; set; } = "";
    /// <summary>
    /// PrecioBase and PrecioCliente are both carried, so the grid can show the general price beside
    /// the customer's price.
    /// </summary>
    public decimal PrecioBase { get; set; }
    public decimal PrecioCliente { get; set; }
    public bool Activo { get; set; }
}
