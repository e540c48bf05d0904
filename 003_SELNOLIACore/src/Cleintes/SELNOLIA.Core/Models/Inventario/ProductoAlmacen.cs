namespace SELNOLIA.Core.Models;

/// <summary>
/// Representa la existencia de un producto en un almacen especifico.
/// </summary>
public class ProductoAlmacen
{
    public int ProductoAlmacenId { get; set; }
    public int ProductoId { get; set; }
    public int AlmacenId { get; set; }
    public decimal Existencia { get; set; }
    public decimal ExistenciaMinima { get; set; }
}
