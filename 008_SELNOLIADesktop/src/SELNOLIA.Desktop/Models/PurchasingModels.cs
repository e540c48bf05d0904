/*
 * Rows for purchases, saved purchase lines, suppliers and the product grid. A saved line reuses
 * the editable line shape but replaces its total with a stored one.
 */
namespace SELNOLIA.Desktop.Models;

public class CompraModel
{
    /// <summary>
    /// Subtotal, Impuesto and Total are stored values, with no relation enforced here.
    /// </summary>
    public long CompraId { get; set; }
    public int ProveedorId { get; set; }
    public string Proveedor { get; set; } = "";
    public int UsuarioId { get; set; }
    public int SucursalId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Impuesto { get; set; }
    public decimal Total { get; set; }
    public string Estado { get; set; } = "";
}

// Línea de compra ya guardada: el total es el registrado en CompraDetalles.
public class CompraDetalleModel : CompraItemModel
{
    public long CompraDetalleId { get; set; }
    public long CompraId { get; set; }
    /// <summary>
    /// The new modifier hides the base TotalLinea. Code typed as CompraDetalleModel reads this
    /// stored value, while the same object typed as CompraItemModel reads the base member.
    /// </summary>
    public new decimal TotalLinea { get; set; }
}

public class ProveedorModel
{
    public int ProveedorId { get; set; }
    public string Nombre { get; set; } = "";
    public string RNC { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Correo { get; set; } = "";
    public string Direccion { get; set; } = "";
    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }
}

public class ProductoGridModel
{
    public int ProductoId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoBarra { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Categoria { get; set; } = "";
    public decimal Existencia { get; set; }
    public decimal ExistenciaMinima { get; set; }
    public decimal Precio { get; set; }
    /// <summary>
    /// Null when the product has no expiry date.
    /// </summary>
    public DateTime? FechaVencimiento { get; set; }
}
